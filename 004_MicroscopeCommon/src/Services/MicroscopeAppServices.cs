/*
 * Extends the shared AppServices bundle with a microscope-specific settings manager and an
 * application mutex. It passes the common services to the base constructor and keeps the two extra
 * values for read access.
 */
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Services.TaskOrchestrator;
using MicroscopeCommon.Services.SettingsManager;
using System.Threading;

namespace MicroscopeCommon.Services
{
    public class MicroscopeAppServices : AppServices
    {
        /// <summary>
        /// Hides the base SettingsManager with the narrower IMicroscopeSettingsManager type. The
        /// constructor gives the same instance to both, so either property reaches the same object.
        /// </summary>
        public new IMicroscopeSettingsManager SettingsManager { get; }

        public Mutex AppMutex { get; }

        public MicroscopeAppServices(IPathManager pathManager, IMicroscopeSettingsManager settingsManager, IPromptService promptService, ILogManager logManager, IPermissionManager permissionManager, MemoryManager memoryManager, TaskOrchestrator taskOrchestrator, Mutex appMutex)
            : base(pathManager, settingsManager, promptService, logManager, permissionManager, memoryManager, taskOrchestrator)
        {
            this.SettingsManager = settingsManager;
            this.AppMutex = appMutex;
        }

    }
}
