/*
 * Builds the application's services over a fresh copy of the sample settings in its own temporary
 * folder, then creates, wires and starts those configured components whose types the caller lists.
 * Start copies the settings. The constructor loads the application settings and points the
 * settings manager at the default microscope, objective, driver and user folders. Create then
 * takes the microscope's component list through Initialize, LoadDependencies and Start in three
 * separate passes. Dispose tears down the task orchestrator, the memory manager and the
 * components, logging any failure, and then deletes the whole temporary folder.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.SettingsManager;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.TaskOrchestrator;

namespace MicroscopeControl.Tests;

/// <summary>
/// The program's start (App.xaml.cs) over a temporary copy of the sample settings
/// (007_MicroscopeControl/Settings), creating only the listed components of the given types.
/// </summary>
public sealed class TestMicroscope : IDisposable
{
    /// <summary>
    /// The mutex is handed to the services as the app mutex and disposed only after every other
    /// disposal in Dispose.
    /// </summary>
    private readonly Mutex _appMutex = new();

    private TestMicroscope(string settingsDirectory)
    {
        SettingsDirectory = settingsDirectory;
        var pathManager = new TestPathManager(settingsDirectory);
        var settingsManager = new FileMicroscopeSettingsManager(settingsDirectory);
        var logManager = new NLogManager(Path.Combine(pathManager.AppLogsDirectory, "Microscope"));
        // The application settings must load first, since the four directories below take their
        // default folder names from them; a load error stops construction.
        string? error = settingsManager.LoadApplicationSettings(out var applicationSettings);
        if (error != null) throw new InvalidOperationException(error);
        settingsManager.MicroscopeDirectory = Path.Combine(settingsDirectory, "Microscope", applicationSettings.DefaultMicroscope);
        settingsManager.ObjectiveDirectory = Path.Combine(settingsDirectory, "Objective", applicationSettings.DefaultObjective);
        settingsManager.DriverDirectory = Path.Combine(settingsDirectory, "Drivers", applicationSettings.DefaultDrivers);
        settingsManager.UserDirectory = Path.Combine(settingsDirectory, "User", applicationSettings.DefaultUser);
        // MaxCacheSize / 2 is integer division, so an odd size rounds down.
        var memoryManager = new MemoryManager(logManager, applicationSettings.MaxCacheSize, 0, applicationSettings.MaxCacheSize / 2);
        Services = new MicroscopeAppServices(pathManager, settingsManager, new TestPromptService(), logManager,
            new SimplePermissionManager(false), memoryManager, new TaskOrchestrator(memoryManager), _appMutex);
    }

    public string SettingsDirectory { get; }

    public MicroscopeAppServices Services { get; }

    public IImmutableList<IComponent> Components { get; private set; } = ImmutableList<IComponent>.Empty;

    /// <summary>
    /// Messages shown or asked through the prompt service, in order.
    /// </summary>
    public IReadOnlyList<string> Prompts => ((TestPromptService)Services.PromptService).Messages;

    /// <summary>
    /// Each call gets its own folder, named by a new GUID, so repeated tests never share settings,
    /// logs or images. Components in the settings whose type is not in componentTypes are skipped.
    /// </summary>
    public static TestMicroscope Start(params Type[] componentTypes)
    {
        string directory = Path.Combine(Path.GetTempPath(), "MicroscopeControl.Tests", Guid.NewGuid().ToString("N"));
        string settingsDirectory = Path.Combine(directory, "Settings");
        CopyDirectory(SampleSettingsDirectory(), settingsDirectory);
        var microscope = new TestMicroscope(settingsDirectory);
        try
        {
            microscope.Create(componentTypes);
            return microscope;
        }
        catch
        {
            // If any component fails, those already created are disposed and the folder deleted
            // before the error is rethrown.
            microscope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Single throws when no created component is a T or when more than one is.
    /// </summary>
    public T Get<T>() where T : IComponent => Components.OfType<T>().Single();

    public void Dispose()
    {
        // As App.OnExit: each disposal apart, an error only logged.
        foreach (IDisposable disposable in new IDisposable[] { Services.TaskOrchestrator, Services.MemoryManager }.Concat(Components))
        {
            try
            {
                disposable.Dispose();
            }
            catch (Exception error)
            {
                Services.LogManager.Error("Error while disposing " + disposable + ".", error);
            }
        }

        _appMutex.Dispose();
        // The parent of Settings is the per-test folder, so Logs, AppData, LocalAppData and any
        // images saved there go too.
        Directory.Delete(Path.GetDirectoryName(SettingsDirectory)!, true);
    }

    private void Create(Type[] componentTypes)
    {
        // Creation follows the order of the microscope settings' Components list, not the order of
        // componentTypes.
        string? error = Services.SettingsManager.LoadMicroscopeSettings(out var microscopeSettings);
        if (error != null) throw new InvalidOperationException(error);

        var created = new List<IComponent>();
        try
        {
            foreach (string name in microscopeSettings.Components)
            {
                error = Services.SettingsManager.GetComponentBasicInfo(name, out string typeName, out string label);
                if (error != null) throw new InvalidOperationException(error);
                // A listed type matches when its component type name equals the one in the
                // settings; if several match, the first listed wins.
                var type = componentTypes.FirstOrDefault(t => ComponentUtils.GetComponentTypeName(t) == typeName);
                if (type == null) continue;

                // Added before Initialize, so that a component that fails is still disposed, as App does.
                var component = (IComponent)Activator.CreateInstance(type)!;
                created.Add(component);
                Check(component.Initialize(name, label, Services), name);
            }
        }
        finally
        {
            // This runs in finally so that Components also holds the components created before a
            // failure, and Dispose can clean them up. OrderBy is stable. With componentTypes [A,
            // B] and settings order B1, A1, B2, the result is A1, B1, B2.
            Components = created.OrderBy(c => Array.IndexOf(componentTypes, c.GetType())).ToImmutableList();
        }

        // Dependencies load only after every component is initialized, so each component sees the
        // complete list; no component starts until all have loaded theirs.
        foreach (var component in Components)
        {
            Check(component.LoadDependencies(Components), component.Name);
        }

        foreach (var component in Components)
        {
            Check(component.Start(), component.Name);
        }
    }

    /// <summary>
    /// The component name is put in front of the error so a failing test shows which component
    /// failed.
    /// </summary>
    private static void Check(string? error, string name)
    {
        if (error != null) throw new InvalidOperationException($"{name}: {error}");
    }

    /// <summary>
    /// The source file's own path is captured at compile time. From there the path goes three
    /// levels up to the source root and then into the sample settings, so the source tree must
    /// exist where the tests run.
    /// </summary>
    internal static string SampleSettingsDirectory() => Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "..", "007_MicroscopeControl", "Settings"));

    private static string SourceDirectory([CallerFilePath] string sourceFile = "") => Path.GetDirectoryName(sourceFile)!;

    /// <summary>
    /// Only files are copied, with their subfolders recreated; empty folders are not copied.
    /// File.Copy without overwrite throws if a target already exists.
    /// </summary>
    internal static void CopyDirectory(string source, string destination)
    {
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Every path lies inside the per-test folder, the parent of the settings copy.
    /// </summary>
    private sealed class TestPathManager(string settingsDirectory) : IPathManager
    {
        private readonly string _root = Path.GetDirectoryName(settingsDirectory)!;

        public string AppSettingsDirectory => settingsDirectory;

        public string AppLogsDirectory => Path.Combine(_root, "Logs");

        public string AppDataDirectory => Path.Combine(_root, "AppData");

        public string LocalAppDataDirectory => Path.Combine(_root, "LocalAppData");
    }

    /// <summary>
    /// Records every message and answers No.
    /// </summary>
    private sealed class TestPromptService : IPromptService
    {
        public List<string> Messages { get; } = [];

        public bool AskYesNoQuestion(string question)
        {
            lock (Messages) Messages.Add(question);
            // Every question is answered No, so code that asks carries on as if the user declined.
            return false;
        }

        public void ShowInfo(string message)
        {
            lock (Messages) Messages.Add(message);
        }

        public void ShowWarning(string message)
        {
            lock (Messages) Messages.Add(message);
        }

        public void ShowError(string message)
        {
            lock (Messages) Messages.Add(message);
        }
    }
}
