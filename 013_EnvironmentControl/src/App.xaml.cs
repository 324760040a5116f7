/*
 * Start runs each step in order and returns the first failure as a message instead of throwing;
 * OnStartup logs that message, shows it and shuts down. The learned-integral objects are shared:
 * Start hands the same instances to the regulators, which update them while running, and OnExit
 * writes those same instances back. Fields stay null when Start stops early, and OnExit, which
 * also runs after a failed start, checks each one before use.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using EnvironmentControl.Models.Settings;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController;
using EnvironmentControl.Services.SettingsConverter;
using EnvironmentControl.Services.SettingsManager;
using EnvironmentControl.UI;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsConverter;

namespace EnvironmentControl;

/// <summary>
/// The application: loads the settings (converting older ones), starts the environment controller with
/// its two regulators and shows the main window; on exit stops the drivers and saves the learned flows.
/// </summary>
public partial class App : Application
{
    private const string ApplicationName = "Environment Control";
    private const string ApplicationDirectoryName = "EnvironmentControl";
    /// <summary>
    /// Main window refresh period, twice as often as the controller's 500 ms reading cycle.
    /// </summary>
    private const int UIUpdateIntervalMS = 250;

    // Regulator tuning (Kp in ml/min per %, Ki in ml/min per %·s, Kd in ml/min per %/s, full flow in
    // ml/min, integration delay in s); not part of the settings.
    private const double KpCO2 = 10, KiCO2 = 0.01, KdCO2 = 0, FlowFullCO2 = 50, IntegrationDelayCO2 = 300;
    private const double KpO2 = 50, KiO2 = 0.05, KdO2 = 0, FlowFullN2 = 500, IntegrationDelayO2 = 300;

    /// <summary>
    /// Start checks and applies these converters before any settings file is read, so the loaders
    /// always see the current layout.
    /// </summary>
    private static readonly SettingsConversionManager SettingsConversionManager
        = new(ImmutableList.Create<ISettingsConverter>(new SettingsConverterV2_2_0_0()));

    private static readonly IPathManager PathManager
        = new PathManager(ApplicationDirectoryName, Assembly.GetExecutingAssembly().GetName().Version);

    /// <summary>
    /// Static fields initialize in textual order, so PathManager already exists here; moving this
    /// line above it would leave PathManager null when this runs.
    /// </summary>
    private static readonly FileEnvironmentSettingsManager SettingsManager = new(PathManager.AppSettingsDirectory);

    public static readonly IPromptService PromptService = new DialogPromptService(ApplicationName);

    private static readonly ILogManager LogManager
        = new NLogManager(Path.Combine(PathManager.AppLogsDirectory, "EnvironmentControl"));

    /// <summary>
    /// Set only once both learned-integral files have loaded, so a start that fails earlier saves
    /// nothing on exit.
    /// </summary>
    private PIDEIntegrals? _eIntegralsCO2;
    private PIDEIntegrals? _eIntegralsO2;
    private EnvironmentController? _environmentController;
    private DispatcherTimer? _updateTimer;

    private string? Start()
    {
        if (!Directory.Exists(PathManager.AppSettingsDirectory))
        {
            return "Could not find directory with application settings " + PathManager.AppSettingsDirectory + ".";
        }

        if (SettingsConversionManager.NeedConversion(PathManager.AppSettingsDirectory))
        {
            PromptService.ShowInfo("Settings appear to be from an older version. Attempting conversion.");
            var conversionError = SettingsConversionManager.Convert(PathManager.AppSettingsDirectory, LogManager);
            if (conversionError is not null) return "Could not convert application settings. " + conversionError;
        }

        var error = SettingsManager.LoadApplicationSettings(out var applicationSettings);
        if (error is not null) return "Could not read the application settings. " + error;
        error = SettingsManager.LoadGasSettings(out var gasSettings);
        if (error is not null) return "Could not read the gas settings. " + error;
        error = SettingsManager.LoadEIntegrals("CO2", out var eIntegralsCO2);
        if (error is not null) return "Could not read the learned CO2 flows. " + error;
        error = SettingsManager.LoadEIntegrals("O2", out var eIntegralsO2);
        if (error is not null) return "Could not read the learned O2 flows. " + error;
        // Saved on exit from here on.
        (_eIntegralsCO2, _eIntegralsO2) = (eIntegralsCO2, eIntegralsO2);

        // CO2 is not reversed, so the error is set − reading: a set value of 5 % with a reading of
        // 0 % gives P = 10 · 5 = 50 ml/min, which alone reaches FlowFullCO2, 100 % of the valve.
        var co2PIDController = new PIDController(KpCO2, KiCO2, KdCO2, FlowFullCO2, IntegrationDelayCO2, false, gasSettings.SetValueCO2, eIntegralsCO2);
        // Reversed because N2 lowers O2: a set value of 5 % with a reading of 20.9 % gives E =
        // 15.9 and P = 50 · 15.9 = 795 ml/min, clamped to 500, so 100 %.
        var o2PIDController = new PIDController(KpO2, KiO2, KdO2, FlowFullN2, IntegrationDelayO2, true, gasSettings.SetValueO2, eIntegralsO2);
        _environmentController = new EnvironmentController(co2PIDController, o2PIDController);
        error = _environmentController.Initialize(applicationSettings);
        if (error is not null) return "Could not start the environment controller. " + error;

        var viewModel = new EnvironmentControlViewModel(_environmentController,
            new GasStatusViewModel(_environmentController, co2PIDController, o2PIDController),
            new PIDControllerViewModel(co2PIDController), new PIDControllerViewModel(o2PIDController), PromptService);
        MainWindow = new EnvironmentControlWindow(viewModel);
        // This constructor starts the timer at once; Update runs on the UI thread at Background
        // priority.
        _updateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(UIUpdateIntervalMS), DispatcherPriority.Background,
            (_, _) => viewModel.Update(), Dispatcher);
        MainWindow.Show();
        return null;
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // The sensor drivers parse readings such as "20.90" on their own threads.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var error = Start();
        if (error is null) return;
        // Shutdown still raises Exit, so OnExit runs with whatever fields Start managed to set.
        LogManager.Fatal(error);
        PromptService.ShowError("Application cannot be started. " + error);
        Shutdown();
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        // The timer stops first so no refresh runs against a controller that is being disposed.
        _updateTimer?.Stop();
        _environmentController?.Dispose();
        foreach (var (gas, eIntegrals) in new[] { ("CO2", _eIntegralsCO2), ("O2", _eIntegralsO2) })
        {
            // Each gas is saved on its own and a failure is only logged, so the other file is
            // still written.
            var error = eIntegrals is null ? null : SettingsManager.SaveEIntegrals(gas, eIntegrals);
            if (error is not null) LogManager.Error("Could not save the learned flows. " + error);
        }
    }
}
