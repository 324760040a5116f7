/*
 * Plugs the time-lapse controller into the component lifecycle: Initialize loads this component's
 * settings, LoadDependencies builds the controller and the panel's view model from the other
 * components, and GetUI and UpdateUI hand that view model to the panel and refresh it. GetUI and
 * UpdateUI read ViewModel, so they need LoadDependencies to have succeeded first.
 */
using System.Collections.Immutable;

using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;

using AcquisitionController;

using TimeLapseController.Models.Settings;
using TimeLapseController.Services;
using TimeLapseController.UI;

namespace TimeLapseController;

/// <summary>
/// Hosts the time-lapse controller, which works with all the other components. The controller
/// exists once LoadDependencies has run.
/// </summary>
public class TimeLapseControllerComponent : BaseComponent
{
    public TimeLapseController TimeLapseController { get; private set; } = null!;

    public TimeLapseControllerViewModel ViewModel { get; private set; } = null!;

    private TimeLapseControllerComponentSettings _settings = null!;

    public override string? Initialize(string name, string label, MicroscopeAppServices services)
    {
        var error = base.Initialize(name, label, services);
        if (error != null)
        {
            return error;
        }

        // The loaded settings name the acquisition controller to pair with, and LoadDependencies
        // reads them, so a failure here stops setup before that step.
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

        // A missing component, or one of another type, yields null; the view model then has no
        // acquisition panel and reports that presets must be selected.
        var acquisitionController = components.FirstOrDefault(c => c.Name == _settings.AcquisitionControllerName) as AcquisitionControllerComponent;
        ViewModel = new TimeLapseControllerViewModel(new AcquisitionRunner(_settings, components), acquisitionController?.ViewModel, Services);

        return null;
    }

    public override ComponentUIBundle GetUI()
    {
        return base.GetUI().AddPanels([new PanelInfo(new TimeLapseControllerPanel(ViewModel), PanelLocation.TimeLapseControllerSection)]);
    }

    public override void UpdateUI()
    {
        base.UpdateUI();

        ViewModel.Update();
    }
}
