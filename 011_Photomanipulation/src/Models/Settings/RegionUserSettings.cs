/*
 * Stores one named region definition as user settings: shape type, width, height, step size,
 * rotation, exposure time and repetition count. Each property reads and writes its backing field
 * through the base item's GetProperty and SetProperty. Clone copies all of them under ObjectLock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Settings.UserSettings;

namespace Photomanipulation.Models.Settings;

public class RegionUserSettings : UserSettingsItem
{
    /// <summary>
    /// SetsRequiredMembers lets callers write new RegionUserSettings(name) without setting the
    /// required Type, because this constructor assigns it; the values set here match the
    /// DefaultValue attributes below.
    /// </summary>
    [SetsRequiredMembers]
    public RegionUserSettings(string name) : base(name)
    {
        Type = RegionType.Line;
        Width = 10.0;
        Height = 0.0;
        StepSize = 1.0;
        Rotation = 0.0;
        ExposureTime = 20;
        Repetitions = 10;

        return;
    }   /* RegionUserSettings() */


    /// <summary>
    /// Saved to JSON as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof (JsonStringEnumConverter))]
    public required RegionType Type { 
        get => GetProperty(ref _type);
        set => SetProperty(ref _type, value);
    }   /* Type */
    private RegionType _type;


    [System.ComponentModel.DefaultValue(10.0)]
    public double Width { 
        get => GetProperty(ref _width);
        set => SetProperty(ref _width, value);
    }   /* Width */
    private double _width;


    [System.ComponentModel.DefaultValue(0.0)]
    public double Height { 
        get => GetProperty(ref _height);
        set => SetProperty(ref _height, value);
    }   /* Height */
    private double _height;


    [System.ComponentModel.DefaultValue(1.0)]
    public double StepSize { 
        get => GetProperty(ref _stepSize);
        set => SetProperty(ref _stepSize, value);
    }   /* StepSize */
    private double _stepSize;


    [System.ComponentModel.DefaultValue(0.0)]
    public double Rotation { 
        get => GetProperty(ref _rotation);
        set => SetProperty(ref _rotation, value);
    }   /* Rotation */
    private double _rotation;


    [System.ComponentModel.DefaultValue(20)]
    public int ExposureTime { 
        get => GetProperty(ref _exposureTime);
        set => SetProperty(ref _exposureTime, value);
    }   /* ExposureTime */
    private int _exposureTime;


    [System.ComponentModel.DefaultValue(10)]
    public int Repetitions { 
        get => GetProperty(ref _repetitions);
        set => SetProperty(ref _repetitions, value);
    }   /* Repetitions */
    private int _repetitions;


    /// <summary>
    /// Holds ObjectLock while reading, so the copy reflects one state of this item rather than a
    /// mix of values from before and after a concurrent write under the same lock.
    /// </summary>
    public override object Clone()
    {
        lock (ObjectLock) {
            // ModifiedVersion is assigned last in the initializer, so the clone ends with the
            // copied version whatever the setters before it do.
            return new RegionUserSettings(Name) {
                Type = Type,
                Width = Width,
                Height = Height,
                StepSize = StepSize,
                Rotation = Rotation,
                ExposureTime = ExposureTime,
                Repetitions = Repetitions,
                ModifiedVersion = ModifiedVersion
            };
        }
    }   /* Clone() */
}   /* class RegionUserSettings */
