/*
 * Stores the user's exposure choices as a settings item whose ten properties all read and write
 * through the base GetProperty and SetProperty helpers on private backing fields. The constructor
 * assigns every property a default. Clone builds a fresh instance from the current values while
 * holding ObjectLock.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using SoftwareCommon.Models.Settings.UserSettings;

namespace AcquisitionController.Models.Settings;

public class ExposureUserSettings : UserSettingsItem
{
    private bool _pivoting;

    private bool _isRangeFullFOV;

    private bool _illumination1;

    private bool _illumination2;

    private int _exposureTime;

    private int _scans;

    private int _range;

    private int _offset1;

    private int _offset2;

    private bool _mls;

    /// <summary>
    /// SetsRequiredMembers lets callers write new ExposureUserSettings(name) without an object
    /// initializer. That holds only because the body below assigns every required property; a new
    /// required property must be defaulted here too.
    /// </summary>
    [SetsRequiredMembers]
    public ExposureUserSettings(string name) : base(name)
    {
        ExposureTime = 10;
        Pivoting = false;
        Scans = 1;
        IsRangeFullFOV = true;
        Range = 0;
        Illumination1 = true;
        Illumination2 = true;
        // The offsets start mirrored, at 3 and -3.
        Offset1 = 3;
        Offset2 = -3;
        MLS = false;
    }

    public required int ExposureTime
    {
        get => GetProperty(ref _exposureTime);
        set => SetProperty(ref _exposureTime, value);
    }

    [DefaultValue(false)]
    public bool Pivoting
    {
        get => GetProperty(ref _pivoting);
        set => SetProperty(ref _pivoting, value);
    }
    
    public required int Scans
    {
        get => GetProperty(ref _scans);
        set => SetProperty(ref _scans, value);
    }

    [DefaultValue(true)]
    public bool IsRangeFullFOV
    {
        get => GetProperty(ref _isRangeFullFOV);
        set => SetProperty(ref _isRangeFullFOV, value);
    }
    
    public required int Range
    {
        get => GetProperty(ref _range);
        set => SetProperty(ref _range, value);
    }
    
    public required bool Illumination1
    {
        get => GetProperty(ref _illumination1);
        set => SetProperty(ref _illumination1, value);
    }

    public required bool Illumination2
    {
        get => GetProperty(ref _illumination2);
        set => SetProperty(ref _illumination2, value);
    }

    public required int Offset1
    {
        get => GetProperty(ref _offset1);
        set => SetProperty(ref _offset1, value);
    }

    public required int Offset2
    {
        get => GetProperty(ref _offset2);
        set => SetProperty(ref _offset2, value);
    }

    public required bool MLS
    {
        get => GetProperty(ref _mls);
        set => SetProperty(ref _mls, value);
    }

    public override object Clone()
    {
        lock (ObjectLock)
        {
            // The initializer runs after the constructor, so the defaults are set first and then
            // overwritten with this instance's values. A property missing from this list would
            // silently keep its constructor default in the clone. ModifiedVersion is copied too,
            // so the clone reports the same version as its source.
            return new ExposureUserSettings(Name)
            {
                ExposureTime = ExposureTime,
                Pivoting = Pivoting,
                Scans = Scans,
                IsRangeFullFOV = IsRangeFullFOV,
                Range = Range,
                Illumination1 = Illumination1,
                Illumination2 = Illumination2,
                Offset1 = Offset1,
                Offset2 = Offset2,
                MLS = MLS,

                ModifiedVersion = ModifiedVersion
            };
        }
    }
}
