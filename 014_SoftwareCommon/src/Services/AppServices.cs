/*
 * Bundles the application's seven services into one holder, filled once by the constructor and
 * exposed through get-only properties, so a component takes a single argument rather than each
 * service.
 */
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsManager;

namespace SoftwareCommon.Services;

/// <summary>
/// The application's services, handed to every component, device and view model.
/// </summary>
public class AppServices
{
    /// <summary>
    /// Arguments are stored as given, and nothing here checks them for null.
    /// </summary>
    public AppServices(IPathManager pathManager, ISettingsManager settingsManager, IPromptService promptService, ILogManager logManager,
        IPermissionManager permissionManager, MemoryManager.MemoryManager memoryManager, TaskOrchestrator.TaskOrchestrator taskOrchestrator)
    {
        PathManager = pathManager;
        SettingsManager = settingsManager;
        PromptService = promptService;
        LogManager = logManager;
        PermissionManager = permissionManager;
        MemoryManager = memoryManager;
        TaskOrchestrator = taskOrchestrator;
    }

    public IPathManager PathManager { get; }

    public ISettingsManager SettingsManager { get; }

    public IPromptService PromptService { get; }

    public ILogManager LogManager { get; }

    public IPermissionManager PermissionManager { get; }

    public MemoryManager.MemoryManager MemoryManager { get; }

    public TaskOrchestrator.TaskOrchestrator TaskOrchestrator { get; }
}
