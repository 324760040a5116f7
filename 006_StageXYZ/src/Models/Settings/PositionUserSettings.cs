/*
 * Holds one named stage position as a user settings item: the X, Y and Z coordinates, a flag to
 * skip the position, and optional range data for XY and Z. Every property reads and writes its
 * backing field through the inherited GetProperty and SetProperty helpers. The XY range and both Z
 * range markers accept null or a list of exactly two values, and throw otherwise. Clone builds a
 * new instance with the same name and copies each property and ModifiedVersion while holding
 * ObjectLock. ValidateName adds file-name and underscore rules on top of the base name check.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Utilities;

namespace StageXYZ.Models.Settings;

public class PositionUserSettings : UserSettingsItem
{
    #region Private Fields

    private double _positionX;
    private double _positionY;
    private double _positionZ;
    private IImmutableList<double>? _rangeXY;
    private IImmutableList<RangeXYMarker>? _rangeXYMarkers;
    private double? _rangeZ;
    private IImmutableList<double>? _minRangeZMarker;
    private IImmutableList<double>? _maxRangeZMarker;
    private bool _skipPosition;

    #endregion // Private Fields

    #region Constructors

    /// <summary>
    /// Used as the JSON constructor, it sets every required member itself, which
    /// SetsRequiredMembers declares so callers may construct with only a name; the range properties
    /// are left null.
    /// </summary>
    [JsonConstructor]
    [SetsRequiredMembers]
    public PositionUserSettings(string name) :
        base(name)
    {
        PositionX = 0.0;
        PositionY = 0.0;
        PositionZ = 0.0;

        SkipPosition = false;
    }

    #endregion // Constructors

    #region Public Properties

    public required double PositionX
    {
        get => GetProperty(ref _positionX);
        set => SetProperty(ref _positionX, value);
    }

    public required double PositionY
    {
        get => GetProperty(ref _positionY);
        set => SetProperty(ref _positionY, value);
    }

    public required double PositionZ
    {
        get => GetProperty(ref _positionZ);
        set => SetProperty(ref _positionZ, value);
    }

    [System.ComponentModel.DefaultValue(null)]
    public IImmutableList<double>? RangeXY
    {
        get => GetProperty(ref _rangeXY);
        set
        {
            // A null list is accepted and clears the range; a list of 1 or 3 values throws
            // ArgumentException before SetProperty runs, so the old value stays.
            if (value is not null && value.Count != 2)
            {
                throw new ArgumentException("The range XY must contain exactly 2 values.");
            }
            SetProperty(ref _rangeXY, value);
        }
    }

    [System.ComponentModel.DefaultValue(null)]
    public IImmutableList<RangeXYMarker>? RangeXYMarkers
    {
        get => GetProperty(ref _rangeXYMarkers);
        set => SetProperty(ref _rangeXYMarkers, value);
    }

    [System.ComponentModel.DefaultValue(null)]
    public double? RangeZ
    {
        get => GetProperty(ref _rangeZ);
        set => SetProperty(ref _rangeZ, value);
    }

    [System.ComponentModel.DefaultValue(null)]
    public IImmutableList<double>? MinRangeZMarker
    {
        get => GetProperty(ref _minRangeZMarker);
        set
        {
            // Same two-value rule as RangeXY, checked before the field is touched.
            if (value is not null && value.Count != 2)
            {
                throw new ArgumentException("The range Z marker must contain exactly 2 values.");
            }
            SetProperty(ref _minRangeZMarker, value);
        }
    }

    [System.ComponentModel.DefaultValue(null)]
    public IImmutableList<double>? MaxRangeZMarker
    {
        get => GetProperty(ref _maxRangeZMarker);
        set
        {
            // Checked the same way as MinRangeZMarker, with the same message.
            if (value is not null && value.Count != 2)
            {
                throw new ArgumentException("The range Z marker must contain exactly 2 values.");
            }
            SetProperty(ref _maxRangeZMarker, value);
        }
    }

    public required bool SkipPosition
    {
        get => GetProperty(ref _skipPosition);
        set => SetProperty(ref _skipPosition, value);
    }

    #endregion // Public Properties

    public override object Clone()
    {
        lock (ObjectLock)
        {
            // Name goes through the constructor, then the initializer overwrites the constructor
            // defaults with the current values, so the clone also carries the same
            // ModifiedVersion.
            var clone = new PositionUserSettings(Name)
            {
                PositionX = PositionX,
                PositionY = PositionY,
                PositionZ = PositionZ,
                RangeXY = RangeXY,
                RangeXYMarkers = RangeXYMarkers,
                RangeZ = RangeZ,
                MinRangeZMarker = MinRangeZMarker,
                MaxRangeZMarker = MaxRangeZMarker,
                SkipPosition = SkipPosition,
                ModifiedVersion = ModifiedVersion
            };
            return clone;
        }
    }

    /// <summary>
    /// Validates a new name for the position settings.
    /// </summary>
    /// <param name="nameList"> The list of existing names. </param>
    /// <param name="oldName"> The old name of the position settings. </param>
    /// <param name="newName"> The new name to validate. </param>
    /// <returns> An error message if the name is invalid; otherwise, null. </returns>
    public static string? ValidateName(
        IImmutableList<string> nameList,
        string oldName,
        string newName)
    {
        // Validate the name using the base class validation
        var result = UserSettingsItem.ValidateName(nameList, oldName, newName);
        // Any error from the base check is returned unchanged, and the file-name and underscore
        // rules are not tested.
        if (result is not null)
        {
            return result;
        }

        // Check if the name is a valid file name
        if (!Validation.IsValidFileName(newName))
        {
            return "Name cannot contain characters not allowed in file names.";
        }

        // Check if the name contains underscores
        if (newName.Contains('_'))
        {
            return "Name cannot contain '_' character.";
        }

        // Null signals that the new name passed every rule.
        return null;
    }
}
