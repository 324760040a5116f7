using System.Collections.Immutable;

using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;

using TimeLapseController.Models.Settings;

namespace TimeLapseController;

/// <summary>
/// Hosts the time-lapse controller, which works with all the other components. The controller
/// exists once LoadDependencies has run.
/// </summary>
public class TimeLapseControllerComponent : BaseComponent
{
    public TimeLapseController TimeLapseController { get; private set; } = null!;

    private TimeLapseControllerComponentSettings _settings = null!;

    public override string? Initialize(string name, string label, MicroscopeAppServices services)
    {
        var error = base.Initialize(name, label, services);
        if (error != null)
        {
            return error;
        }

        error = services.SettingsManager.LoadComponentSettings(name, out _settings);
        if (error != null)
        {
            return $"Settings are not valid. {error}";
        }

        return null;
    }

    public override string? LoadDependencies(IImmutableList<IComponent> components)
    {
        var error = base.LoadDependencies(components);
        if (error != null)
        {
            return error;
        }

        TimeLapseController = new TimeLapseController(components);

        return null;
    }
}
