/*
 * Starts the WPF microscope control application and builds its hardware components from the
 * settings on disk. OnStartup sets the exception handlers and culture, keeps a second instance
 * from running, requires EULA acceptance, offers service mode when Shift is held, then imports,
 * converts and loads the settings and shows a startup window listing the available settings
 * folders. When the user asks to start, Start is handed to SystemTaskUtils.Run, so it reaches the
 * startup view model and windows only through Dispatcher.Invoke. Start creates each configured
 * component and takes the list through three passes in turn: initialize, load dependencies, start.
 * It then gathers each component's UI into the main window and its own windows, and runs a 25 ms
 * timer that refreshes them. Any startup error goes through Crash, and OnExit disposes whatever
 * was created.
 */
#nullable disable
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JsonCommandServer;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.SettingsManager;
using MicroscopeCommon.UI.ComponentUIBundle;
using MicroscopeControl.Services.SettingsConverters;
using MicroscopeControl.Services.SettingsImporter;
using MicroscopeControl.UI;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.TaskOrchestrator;
using SoftwareCommon.UI.AboutWindow;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Utilities;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.EULAPopup;
using PyMCSLauncher;
using AcquisitionController;
using Camera;
using FilterWheel;
using IlluminationModule;
using ImageViewer;
using ObjectiveBlock;
using Photomanipulation;
using StageXYZ;
using TimeLapseController;
using SoftwareCommon.Services.LogManager;
using System;

namespace MicroscopeControl
{
    /// <summary>
    ///     The application class.
    /// </summary>
    public partial class App : Application
    {
        // Constants.
        private const string ApplicationName = "Microscope Control Software";
        /// <summary>
        /// Folder name given to the path manager and to SettingsImporter when it searches for
        /// settings left by older versions.
        /// </summary>
        private const string ApplicationDirectoryName = "Cyvonex MCS";
        /// <summary>
        /// A 25 ms interval gives at most about 40 ticks per second of UpdateTimerOnTick.
        /// </summary>
        private const int UIUpdateIntervalMS = 25;

        /// <summary>
        /// The only types a settings entry can name. The list order also sets the order of
        /// _components, and so the order of dependency loading, starting, UI gathering, updating
        /// and disposal. For example, if the settings list a camera and then a stage, the sort puts
        /// the stage (index 4) before the camera (index 7).
        /// </summary>
        public static readonly IImmutableList<Type> ComponentTypes = ImmutableList.Create<Type>(
                typeof(IlluminationModuleComponent),
                typeof(PhotomanipulationComponent),
                typeof(FilterWheelComponent),
                typeof(AcquisitionControllerComponent),
                typeof(StageXYZComponent),
                typeof(ObjectiveBlockComponent),
                typeof(ImageViewerComponent),
                typeof(CameraComponent),
                typeof(TimeLapseControllerComponent),
                typeof(JsonCommandServerComponent),
                typeof(PyMCSLauncherComponent));

        /// <summary>
        /// CheckAndLoadSettings uses this manager to ask whether the settings directory needs
        /// conversion and, if it does, to convert it with these converters.
        /// </summary>
        private static readonly SettingsConversionManager SettingsConversionManager
            = new SettingsConversionManager(ImmutableList.Create<ISettingsConverter>(
                    new SettingsConverterV2_2_0_0(),
                    new SettingsConverterV2_2_1_0(),
                    new SettingsConverterV3_0_0(),
                    new SettingsConverterV3_1_0(),
                    new SettingsConverterV3_1_1()));

        /// <summary>
        /// Built from the folder name and the executing assembly's version. Static initializers run
        /// in textual order, and the fields below read PathManager, so it must stay declared above
        /// them.
        /// </summary>
        private static readonly IPathManager PathManager
            = new PathManager(ApplicationDirectoryName, Assembly.GetExecutingAssembly().GetName().Version);

        /// <summary>
        /// Rooted at the settings directory. Its microscope, objective, driver and user directories
        /// are assigned only in Start, once the user has chosen a settings set.
        /// </summary>
        private static readonly FileMicroscopeSettingsManager SettingsManager
            = new FileMicroscopeSettingsManager(PathManager.AppSettingsDirectory);

        /// <summary>
        /// A single prompt service serves every question and error, including those shown before
        /// any window exists.
        /// </summary>
        public static readonly IPromptService PromptService = new DialogPromptService(ApplicationName);

        /// <summary>
        /// Log files go to a "Microscope" subfolder of the path manager's logs directory.
        /// </summary>
        private static readonly ILogManager LogManager
            = new NLogManager(Path.Combine(PathManager.AppLogsDirectory, "Microscope"));

        /// <summary>
        /// Each of these four folders holds one subfolder per named settings set. The subfolder
        /// names are the keys offered in the startup window.
        /// </summary>
        private static readonly string MicroscopeDirectory = Path.Combine(PathManager.AppSettingsDirectory, "Microscope");
        private static readonly string ObjectiveDirectory = Path.Combine(PathManager.AppSettingsDirectory, "Objective");
        private static readonly string DriversDirectory = Path.Combine(PathManager.AppSettingsDirectory, "Drivers");
        private static readonly string UserDirectory = Path.Combine(PathManager.AppSettingsDirectory, "User");

        // State.
        private IPermissionManager _permissionManager;
        /// <summary>
        /// Created in Start and disposed in OnExit. It stays null if startup fails before Start,
        /// which is why OnExit uses ?. on it.
        /// </summary>
        private MemoryManager _memoryManager;
        private TaskOrchestrator _taskOrchestrator;
        private MicroscopeApplicationSettings _applicationSettings;
        /// <summary>
        /// Assigned in a finally block, so it also holds the components created before a failure,
        /// and OnExit can dispose them.
        /// </summary>
        private IImmutableList<IComponent> _components;
        /// <summary>
        /// Holds at most one command server. It stays null when the settings define none, and it is
        /// passed to the main view model as it is.
        /// </summary>
        private JsonCommandServerComponent _jsonCommandServerComponent;
        /// <summary>
        /// Both startup fields are set back to null once the main window is shown.
        /// </summary>
        private StartupViewModel _startupViewModel;
        private StartupWindow _startupWindow;
        private MicroscopeControlViewModel _microscopeControlViewModel;
        private MicroscopeControlWindow _microscopeControlWindow;
        private AboutWindow _aboutWindow;
        private DispatcherTimer _updateTimer;
        /// <summary>
        /// Starts empty, so it is never null before Start has gathered the component windows.
        /// </summary>
        private IImmutableList<Window> _componentWindows = ImmutableArray<Window>.Empty;
        /// <summary>
        /// Lets only one thread at a time handle an unhandled exception.
        /// </summary>
        private readonly object _objectLock = new();
        /// <summary>
        /// OnStartup reads IsFirstInstance, and AppMutex is handed to MicroscopeAppServices in
        /// Start.
        /// </summary>
        public bool IsFirstInstance { get; set; }
        public Mutex AppMutex { get; set; }

        //Check End User License Agreement
        private bool CheckEULA()
        {
            //Directly return in case EULA is already accepted.
            if (EULAUtils.IsEULAAccepted())
            {
                // Acceptance stored earlier skips the dialog altogether.
                return true;
            }

            //Display EULA popup to the user.
            var eulaPopup = new EULAPopup();
            // ShowDialog blocks until the popup closes, so HasAccepted is final when read below.
            eulaPopup.ShowDialog();

            //Return value depends on whether user accepted the EULA.
            if (eulaPopup.HasAccepted)
            {
                // Acceptance is stored only when the user also ticks "do not show again".
                // Otherwise the popup appears at every launch.
                if (eulaPopup.DoNotShowAgain)
                {
                    EULAUtils.RememberEULAAccepted();
                }
                return true;
            }
            // Declining or closing the popup returns false, and OnStartup then shuts down.
            return false;
        }

        private void LoadPermissions(bool isShiftPressedAtStartup)
        {
            var serviceMode = false;
            // Holding Shift is not enough on its own: the user must also confirm. Because &&
            // short-circuits, no question is asked when Shift was not held.
            if (isShiftPressedAtStartup && PromptService.AskYesNoQuestion("Do you want to open application in service mode?"))
            {
                serviceMode = true;
            }

            // The mode is fixed for the whole run. The startup view model reads IsService from
            // this manager.
            _permissionManager = new SimplePermissionManager(serviceMode);
        }

        private string? CheckAndLoadSettings()
        {
            // When there is no settings folder for this version, the code tries to move in one
            // from an older install. Execution then goes on to the conversion check, because
            // imported settings may be in an older format.
            if (!Directory.Exists(PathManager.AppSettingsDirectory))
            {
                LogManager.Info("No settings found for current version.");
                var oldSettings = SettingsImporter.FindOldSettings(ApplicationDirectoryName);
                if (oldSettings is null)
                {
                    // Every error string returned here reaches Crash in OnStartup.
                    return "Application cannot be started. Could not find directory with application settings.";
                }
                LogManager.Info($"Found settings from version {oldSettings.Value.Version}.");
                LogManager.Info($"Importing settings from {oldSettings.Value.Path} to {PathManager.AppSettingsDirectory}...");
                SettingsImporter.MoveOldSettings(oldSettings.Value.Path, PathManager.AppSettingsDirectory);
            }

            // The conversion check also runs when the settings folder already existed.
            var needConversion = SettingsConversionManager.NeedConversion(PathManager.AppSettingsDirectory);
            if (needConversion)
            {
                PromptService.ShowInfo("Settings appear to be from an older version. Attempting conversion.");
                var error = SettingsConversionManager.Convert(PathManager.AppSettingsDirectory, LogManager);
                if (error is not null)
                {
                    return "Application cannot be started. Could not convert application settings. " + error;
                }
            }

            // All four subfolders must exist after any import or conversion, because
            // InitializeStartupWindow lists them without further checks.
            if (!Directory.Exists(MicroscopeDirectory) || !Directory.Exists(ObjectiveDirectory) || !Directory.Exists(DriversDirectory) || !Directory.Exists(UserDirectory))
            {
                return "Application cannot be started. Could not find directory with application settings.";
            }

            // Load application settings.
            var loadError = SettingsManager.LoadApplicationSettings(out _applicationSettings);
            // Returns null on success, with _applicationSettings filled through the out parameter.
            return loadError is not null ? "Application cannot be started. Could not read application settings file. " + loadError : null;
        }

        // Initialization.
        private string? InitializeStartupWindow()
        {
            // Depends on CheckAndLoadSettings having confirmed these folders exist.
            // Directory.GetDirectories throws if a folder is missing.
            var microscopeSettingsDirectories = Directory.GetDirectories(MicroscopeDirectory);
            var objectiveSettingsDirectories = Directory.GetDirectories(ObjectiveDirectory);
            var driversSettingsDirectories = Directory.GetDirectories(DriversDirectory);
            var userSettingsDirectories = Directory.GetDirectories(UserDirectory);

            // Only the last path segment is kept, so a folder ".../Microscope/Lab1" gives the key
            // "Lab1".
            var microscopeSettingsKeys = microscopeSettingsDirectories.Select(Path.GetFileName).ToList();
            var objectiveSettingsKeys = objectiveSettingsDirectories.Select(Path.GetFileName).ToList();
            var driversSettingsKeys = driversSettingsDirectories.Select(Path.GetFileName).ToList();
            var userSettingsKeys = userSettingsDirectories.Select(Path.GetFileName).ToList();

            // Each default named in the application settings must match an existing folder.
            // List.Contains compares strings case-sensitively, so a default of "lab1" does not
            // match a folder "Lab1" and startup stops here.
            if (!microscopeSettingsKeys.Contains(_applicationSettings.DefaultMicroscope))
            {
                return "Application cannot be started. Microscope settings directory does not contain '" +
                        _applicationSettings.DefaultMicroscope +
                        "' microscope settings.";
            }

            if (!objectiveSettingsKeys.Contains(_applicationSettings.DefaultObjective))
            {
                return "Application cannot be started. Objective settings directory does not contain '" +
                        _applicationSettings.DefaultObjective +
                        "' objective settings.";
            }

            if (!driversSettingsKeys.Contains(_applicationSettings.DefaultDrivers))
            {
                return "Application cannot be started. Drivers settings directory does not contain '" +
                        _applicationSettings.DefaultDrivers +
                        "' drivers settings.";
            }

            if (!userSettingsKeys.Contains(_applicationSettings.DefaultUser))
            {
                return "Application cannot be started. User settings directory does not contain '" +
                        _applicationSettings.DefaultUser +
                        "' user settings.";
            }

            _startupViewModel
                = new StartupViewModel(microscopeSettingsKeys.ToImmutableList(),
                        driversSettingsKeys.ToImmutableList(),
                        userSettingsKeys.ToImmutableList(),
                        _applicationSettings.DefaultMicroscope,
                        _applicationSettings.DefaultObjective,
                        _applicationSettings.DefaultDrivers,
                        _applicationSettings.DefaultUser,
                        _permissionManager.IsService);
            _startupWindow = new StartupWindow(_startupViewModel);

            return null;
        }

        private void Start()
        {
            // Start runs off the UI thread, so the flag is set through the dispatcher.
            Dispatcher.Invoke(() => _startupViewModel.Starting = true);

            // Create the directory settings.
            SettingsManager.MicroscopeDirectory = Path.Combine(PathManager.AppSettingsDirectory,
                    MicroscopeDirectory,
                    _startupViewModel.SelectedMicroscopeSettings);
            // The objective folder comes from the application default, not from a choice made in
            // the startup window.
            SettingsManager.ObjectiveDirectory = Path.Combine(PathManager.AppSettingsDirectory,
                ObjectiveDirectory,
                _applicationSettings.DefaultObjective);
            SettingsManager.DriverDirectory = Path.Combine(PathManager.AppSettingsDirectory,
                    DriversDirectory,
                    _startupViewModel.SelectedDriverSettings);
            SettingsManager.UserDirectory = Path.Combine(PathManager.AppSettingsDirectory,
                    UserDirectory,
                    _startupViewModel.SelectedUserSettings);

            // Create the utilities.
            _memoryManager = new MemoryManager(LogManager,
                    _applicationSettings.MaxCacheSize,
                    0,
                    _applicationSettings.MaxCacheSize / 2);
            // The orchestrator takes the memory manager, so it has to be created second, and
            // OnExit disposes it first.
            _taskOrchestrator = new TaskOrchestrator(_memoryManager);

            // Create the services.
            var services = new MicroscopeAppServices(PathManager,
                    SettingsManager,
                    PromptService,
                    LogManager,
                    _permissionManager,
                    _memoryManager,
                    _taskOrchestrator,
                    AppMutex);

            // Initialize components.
            var error = LoadAndInitializeComponents(services);
            // Each stage stops at its first error. Crash and return mean later stages never run on
            // a partly prepared component set.
            if (error is not null)
            {
                Crash(error);
                return;
            }

            // Shown in the startup window through the dispatcher.
            UpdateStatus("Starting application...");

            // Prepare components.
            error = LoadComponentsDependencies();
            if (error is not null)
            {
                Crash(error);
                return;
            }

            // Start components.
            error = StartComponents();
            if (error is not null)
            {
                Crash(error);
                return;
            }

            // Start GUI.
            if (ShutdownUtils.IsShuttingDown)
            {
                // Shutdown may have begun during loading, for example when the user closed the
                // startup window. In that case no GUI is built.
                return;
            }

            // All window creation happens on the UI thread.
            Dispatcher.Invoke(() =>
            {
                // Gather all the UI elements to create main window.
                var windowsBuilder = ImmutableArray.CreateBuilder<Window>();
                var panelsBuilder = ImmutableArray.CreateBuilder<PanelInfo>();
                var menuItemsBuilder = ImmutableArray.CreateBuilder<MenuItemInfo>();

                // Goes through the components in sorted order, so panels and menu items follow the
                // order of ComponentTypes.
                foreach (var component in _components)
                {
                    var uiBundle = component.GetUI();
                    windowsBuilder.AddRange(uiBundle.Windows);
                    panelsBuilder.AddRange(uiBundle.Panels);
                    menuItemsBuilder.AddRange(uiBundle.MenuItems);
                }

                // Kept in a field so that their Closing handlers can be attached once the main
                // window is shown.
                _componentWindows = windowsBuilder.ToImmutable();

                // Create the 'About' menu item.
                var aboutMenuItem
                    = new MenuItem {
                        Header = "_About",
                        Command = new ViewModelCommand(() =>
                        {
                            // Only one About window exists at a time. A second click brings the
                            // open one to the front.
                            if (_aboutWindow is not null)
                            {
                                _aboutWindow.Activate();
                                return;
                            }

                            _aboutWindow
                                = new AboutWindow {
                                    SoftwareName = ApplicationName,
                                    SoftwareVersion = System
                                            .Reflection
                                            .Assembly
                                            .GetExecutingAssembly()
                                            .GetName()
                                            .Version,
                                };
                            // Clearing the field when the window closes lets the next click create
                            // a new one.
                            _aboutWindow.Closed += (_, _) => _aboutWindow = null;
                            _aboutWindow.Show();
                        }),
                    };

                // The About item is added after all component menu items.
                menuItemsBuilder.Add(new MenuItemInfo(aboutMenuItem));

                _microscopeControlViewModel = new MicroscopeControlViewModel(_jsonCommandServerComponent,
                        services);
                _microscopeControlWindow
                    = new MicroscopeControlWindow(_microscopeControlViewModel,
                            panelsBuilder.ToImmutable(),
                            menuItemsBuilder.ToImmutable());
                // Closing the main window or any component window goes through the same
                // confirmation handler.
                _microscopeControlWindow.Closing += WindowOnClosing;
                // The timer starts before the window is shown. Its ticks run on this dispatcher,
                // so they never overlap with the code here.
                StartUpdateUITimer();
                _microscopeControlWindow.Show();
                // Makes the microscope window the application's main window from now on.
                MainWindow = _microscopeControlWindow;
                foreach (var window in _componentWindows)
                {
                    window.Closing += WindowOnClosing;
                    window.Show();
                }

                // The handler is removed before Close, because StartupWindowOnClosed would
                // otherwise shut down the application just as it finishes starting.
                _startupWindow.Closed -= StartupWindowOnClosed;
                _startupWindow.Close();
                _startupWindow = null;
                // The startup objects are dropped here. After this point UpdateStatus and
                // SetProgress must not run.
                _startupViewModel = null;
            });
        }

        /// <summary>
        /// Creates one component per entry in the microscope settings and initializes each one as
        /// it is created. It then sorts the whole set by ComponentTypes order and stores it in
        /// _components. Returns an error string, or null on success.
        /// </summary>
        private string? LoadAndInitializeComponents(MicroscopeAppServices services)
        {
            // Components come from the settings folder chosen in the startup window, assigned to
            // SettingsManager in Start.
            var error = services.SettingsManager.LoadMicroscopeSettings(out var microscopeSettings);
            if (error is not null)
            {
                return "Loading of configuration file 'MicroscopeSettings.json' failed. " + error;
            }

            // Collect the component definitions;
            //   check unicity of the component names.
            var definedComponentNames = new HashSet<string>();
            var componentsBuilder = ImmutableArray.CreateBuilder<IComponent>();

            try
            {
                // The index is used only for the progress bar.
                for (var i = 0; i < microscopeSettings.Components.Count; i++)
                {
                    var componentName = microscopeSettings.Components[i];
                    // Duplicate names are refused at once. For example, listing "Stage" twice
                    // fails when the loop reaches the second entry, and the first component has
                    // already been created by then.
                    if (definedComponentNames.Contains(componentName))
                    {
                        return $"Loading of component '{componentName}' failed. Component name must be unique. " +
                                $"Two components with the name '{componentName}' are defined in the configuration file.";
                    }

                    definedComponentNames.Add(componentName);

                    // Determine the component type.
                    var componentTypeName = "";
                    string? componentLabel = null;
                    // Each component's type name and display label are read from its own settings
                    // entry.
                    error = services.SettingsManager.GetComponentBasicInfo(componentName, out componentTypeName, out componentLabel);
                    if (error is not null)
                    {
                        return $"Could not get basic info for component '{componentName}'. " + error;
                    }

                    UpdateStatus("Loading: " + componentLabel);

                    // Type names are matched through ComponentUtils.GetComponentTypeName. A name
                    // that matches no registered type stops the whole load.
                    var componentType = ComponentTypes.FirstOrDefault(t => ComponentUtils.GetComponentTypeName(t) == componentTypeName);
                    if (componentType is null)
                    {
                        return $"Unknown component type '{componentTypeName}'.";
                    }

                    // Create and initialize the component.
                    var component = (IComponent)Activator.CreateInstance(componentType)!;
                    // The component is added before Initialize, so one that fails to initialize
                    // still ends up in _components and is disposed in OnExit.
                    componentsBuilder.Add(component);

                    error = component.Initialize(componentName, componentLabel, services);
                    if (error is not null)
                    {
                        return $"Could not initialize component '{componentLabel}'. " + error;
                    }

                    // Check for special components.
                    if (component is JsonCommandServerComponent jsonCommandServerComponent)
                    {
                        // Only one command server is allowed, and a second one ends loading with
                        // an error.
                        if (_jsonCommandServerComponent is null)
                        {
                            _jsonCommandServerComponent = jsonCommandServerComponent;
                        }
                        else
                        {
                            return "A command server is already defined.";
                        }
                    }

                    // Progress is measured before counting the current component. With 4
                    // components it reports 0, 25, 50 and 75 percent, and never reaches 100 here.
                    SetProgress(i, microscopeSettings.Components.Count);
                }

                // Sort the components.
                componentsBuilder.Sort((a, b) => ComponentTypes
                        .IndexOf(a.GetType())
                        .CompareTo(ComponentTypes.IndexOf(b.GetType())));
            }
            finally
            {
                // The finally block runs on every early return and on any exception, so
                // _components always holds what was created. After an early return the sort has
                // not run, and the list keeps the settings order.
                _components = componentsBuilder.ToImmutable();
            }

            return null;
        }

        private string? LoadComponentsDependencies()
        {
            // Every component receives the full, sorted list, and all of them are already
            // initialized at this point.
            foreach (var component in _components)
            {
                var error = component.LoadDependencies(_components);
                if (error is not null)
                {
                    return $"Could not load dependencies of component '{component.Label}'. " + error;
                }
            }

            return null;
        }

        private string? StartComponents()
        {
            foreach (var component in _components)
            {
                // Components start in sorted order, and the first failure ends the loop.
                // Components started before it stay running until OnExit disposes them.
                var error = component.Start();
                if (error is not null)
                {
                    return $"Could not start the component '{component.Label}'. " + error;
                }
            }

            return null;
        }

        private void StartUpdateUITimer()
        {
            // Background priority runs the ticks after input and rendering work waiting on the
            // dispatcher.
            _updateTimer = new DispatcherTimer(DispatcherPriority.Background);
            _updateTimer.Tick += UpdateTimerOnTick;
            _updateTimer.Interval = TimeSpan.FromMilliseconds(UIUpdateIntervalMS);
            _updateTimer.Start();
        }

        private void UpdateStatus(string statusMessage)
        {
            // Does nothing once shutdown has begun.
            if (ShutdownUtils.IsShuttingDown)
            {
                return;
            }

            // May be called from another thread!
            Dispatcher.Invoke(() => _startupViewModel.Message = statusMessage);
        }

        /// <summary>
        /// Sets the startup progress bar to a percentage of the steps.
        /// </summary>
        private void SetProgress(int step, int stepCount)
        {
            if (ShutdownUtils.IsShuttingDown)
            {
                return;
            }

            // May be called from another thread!
            Dispatcher.Invoke(() => _startupViewModel.Progress = (double)step / stepCount * 100);
        }

        /// <summary>
        /// Shared end point for every startup error. It can be called from Start's background
        /// thread as well as from the UI thread.
        /// </summary>
        private void Crash(string error)
        {
            LogManager.Fatal(error);
            PromptService.ShowError(error);
            ShutdownUtils.Shutdown();
        }

        // Event handlers.
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // The thread name and culture apply only to the UI thread that raises Startup.
            Thread.CurrentThread.Name = "Main";
            AppDomain.CurrentDomain.UnhandledException +=
                    (s, args) => OnUnhandledException(s, (Exception)args.ExceptionObject);
            // Exceptions from tasks started through SystemTaskUtils go to the same handler as
            // AppDomain exceptions.
            SystemTaskUtils.UnhandledException += OnUnhandledException;
            // Both cultures are set to en-US, so text and number formatting on this thread does
            // not depend on the machine's locale.
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");

            // Check if only one instance of the app is allowed
            if (!IsFirstInstance)
            {
                // A second instance brings the existing one to the front and exits without
                // touching the settings.
                SingleInstanceUtils.BringExistingProcessToFront(PromptService);
                ShutdownUtils.Shutdown();
                return;
            }

            // The Shift state is read here, before the EULA popup, so it reflects the keys held at
            // launch.
            var isShiftPressedAtStartup = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // Ensure End User Licence Agreement was accepted before going forward.
            if (!CheckEULA())
            {
                ShutdownUtils.Shutdown();
                return;
            }

            // Check permission to see if we should start the app in Service mode
            LoadPermissions(isShiftPressedAtStartup);

            // Load the settings.
            var error = CheckAndLoadSettings();
            if (error is not null)
            {
                Crash(error);
                return;
            }

            // Create the startup window.
            error = InitializeStartupWindow();
            if (error is not null)
            {
                Crash(error);
                return;
            }

            // Components are built only when the startup view model raises StartupRequested.
            _startupViewModel.StartupRequested += StartupViewModelOnStartupRequested;
            // Closing the startup window before Start finishes shuts down the application.
            _startupWindow.Closed += StartupWindowOnClosed;
            _startupWindow.Show();
            MainWindow = _microscopeControlWindow;
        }

        /// <summary>
        /// Releases resources in this order: orchestrator, memory manager, then each component.
        /// Each step has its own try, so one failure is logged without skipping the rest.
        /// </summary>
        private void OnExit(object sender, ExitEventArgs e)
        {
            // Dispose managed resources.
            try
            {
                _taskOrchestrator?.Dispose();
            }
            catch (Exception error)
            {
                LogManager.Error("Error while disposing task orchestrator.", error);
            }

            try
            {
                _memoryManager?.Dispose();
            }
            catch (Exception error)
            {
                LogManager.Error("Error while disposing memory manager.", error);
            }

            // This is null when startup ended before components were loaded.
            if (_components is not null)
            {
                foreach (var component in _components)
                {
                    try
                    {
                        component.Dispose();
                    }
                    catch (Exception error)
                    {
                        LogManager.Error("Error while disposing component '" + component.Label + "'.", error);
                    }
                }
            }

            // The DispatcherTimer is stopped through the dispatcher it runs on.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    _updateTimer?.Stop();
                }
                catch (Exception error)
                {
                    LogManager.Error("Error while stopping UI components.", error);
                }
            });
        }

        private void StartupViewModelOnStartupRequested(object sender, EventArgs e)
        {
            // Start does its loading away from the UI thread. Its UI updates go through
            // Dispatcher.Invoke.
            SystemTaskUtils.Run(() => Start());
        }

        private void StartupWindowOnClosed(object sender, EventArgs e)
        {
            // Covers both the user closing the startup window and any other close not done by
            // Start.
            ShutdownUtils.Shutdown();
        }

        private void UpdateTimerOnTick(object sender, EventArgs e)
        {
            // Each tick refreshes the main view model first, then each component's UI, in sorted
            // order.
            _microscopeControlViewModel.Update();
            foreach (var component in _components)
            {
                component.UpdateUI();
            }
        }

        private void WindowOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // During shutdown, windows close without asking the user.
            if (ShutdownUtils.IsShuttingDown)
            {
                return;
            }

            // Ask permission from the user to close the application.
            if (!PromptService.AskYesNoQuestion("Do you want to close the application?"))
            {
                // Answering no cancels the close and leaves the window open.
                e.Cancel = true;
                return;
            }

            ShutdownUtils.Shutdown();
        }

        private void OnUnhandledException(object sender, Exception exception)
        {
            // The lock means concurrent exceptions are handled one at a time. When shutdown has
            // already begun, the exception is logged but no dialog is shown.
            lock (_objectLock)
            {
                LogManager.Fatal("An unexpected error occurred, application will be terminated.", exception);
                if (!ShutdownUtils.IsShuttingDown)
                {
                    PromptService.ShowError("An unexpected error occurred, application will be terminated.\n" +
                            exception.Message);
                }

                ShutdownUtils.Shutdown();
            }
        }
    }
}
