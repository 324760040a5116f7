/*
 * Stores a named z-stack configuration as a user settings item: a step size, a plane count and a
 * flag for taking planes from a position. Its properties go through the inherited GetProperty and
 * SetProperty helpers, and Clone copies them while holding ObjectLock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

namespace StageXYZ.Models.Settings;

/// <summary>
/// A user setting to maintain the z-stack settings.
/// </summary>
public class ZStackUserSettings : UserSettingsItem
{
    #region Private Fields

    private double _step;
    private int _planes;
    private bool _planesFromPosition;

    #endregion // Private Fields

    #region Constructors

    [SetsRequiredMembers]
    public ZStackUserSettings(string name) :
        base(name)
    {
        // A new item starts with a step of 1 and 6 planes; PlanesFromPosition keeps its false
        // default.
        Step = 1;
        Planes = 6;
    }

    #endregion // Constructors

    #region Public Properties

    public required double Step
    {
        get => GetProperty(ref _step);
        set => SetProperty(ref _step, value);
    }

    public required int Planes
    {
        get => GetProperty(ref _planes);
        set => SetProperty(ref _planes, value);
    }

    [System.ComponentModel.DefaultValue(false)]
    public bool PlanesFromPosition
    {
        get => GetProperty(ref _planesFromPosition);
        set => SetProperty(ref _planesFromPosition, value);
    }

    #endregion // Public Properties

    public override object Clone()
    {
        lock (ObjectLock)
        {
            // ModifiedVersion is copied along with the three values.
            var clone = new ZStackUserSettings(Name)
            {
                Step = Step,
                Planes = Planes,
                PlanesFromPosition = PlanesFromPosition,
                ModifiedVersion = ModifiedVersion
            };
            return clone;
        }
    }
}
