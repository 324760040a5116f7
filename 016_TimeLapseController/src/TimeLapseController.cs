using System.Collections.Immutable;

using MicroscopeCommon.Services.Components;

using SoftwareCommon.Models.Settings.UserSettings;

namespace TimeLapseController;

/// <summary>
/// Does the jobs that involve all components at once.
/// </summary>
public class TimeLapseController
{
    private readonly IImmutableList<IComponent> _components;

    public TimeLapseController(IImmutableList<IComponent> components)
    {
        _components = components;
    }

    /// <summary>
    /// Saves the user settings of every component that has some (a device component's are its
    /// device's) into directory. Returns null when all were saved, otherwise a warning naming the
    /// components whose settings were not saved; the others are saved anyway.
    /// </summary>
    public string? SaveAllSettings(string directory)
    {
        var errors = new List<string>();

        foreach (var component in _components)
        {
            var owner = component as IUserSettingsOwner ?? (component as IDeviceComponent)?.Device;
            string? error;
            try
            {
                error = owner?.SaveUserSettings(directory);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (error != null)
            {
                errors.Add($"{component.Name}: {error}");
            }
        }

        return errors.Count == 0 ? null : $"Some settings were not saved. {string.Join(" ", errors)}";
    }
}
