/*
 * Holds the user settings for one named immersion medium: its refractive index, plus optional
 * shading correction factors and the day they were measured. All reads and writes of these values
 * go through the base class's GetProperty and SetProperty.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Models.Math;

namespace ObjectiveBlock.Models.Settings;

public class ImmersionMediumUserSettings : UserSettingsItem
{
    private double _refractiveIndex;
    private IImmutableList<Quad2D> _shadingCorrectionFactors;
    private DateOnly? _shadingMeasurementDay;

    /// <summary>
    /// SetsRequiredMembers lets callers write new(name) without an initializer for the required
    /// RefractiveIndex, which this constructor defaults to 1.333.
    /// </summary>
    [SetsRequiredMembers]
    public ImmersionMediumUserSettings(string name) : base(name)
    {
        RefractiveIndex = 1.333;
    }

    public required double RefractiveIndex
    {
        get => GetProperty(ref _refractiveIndex);
        set => SetProperty(ref _refractiveIndex, value);
    }
    
    [DefaultValue(null)]
    public IImmutableList<Quad2D>? ShadingCorrectionFactors
    {
        get => GetProperty(ref _shadingCorrectionFactors);
        set => SetProperty(ref _shadingCorrectionFactors, value);
    }
    
    [DefaultValue(null)]
    public DateOnly? ShadingMeasurementDay
    {
        get => GetProperty(ref _shadingMeasurementDay);
        set => SetProperty(ref _shadingMeasurementDay, value);
    }

    /// <summary>
    /// Copies under ObjectLock so all four values come from one state. The same shading list
    /// instance is shared rather than copied, and ModifiedVersion is carried over.
    /// </summary>
    public override object Clone()
    {
        lock (ObjectLock)
        {
            return new ImmersionMediumUserSettings(Name)
            {
                RefractiveIndex = RefractiveIndex,
                ShadingCorrectionFactors = ShadingCorrectionFactors,
                ShadingMeasurementDay = ShadingMeasurementDay,
                ModifiedVersion = ModifiedVersion
            };
        }
    }
}
