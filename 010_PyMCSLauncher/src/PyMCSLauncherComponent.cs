/*
 * Finds Python scripts in two per-user script directories and in the bundled PyMCS scripts
 * directory, and turns each into a menu item under "_Advanced modules". Clicking an item launches
 * the configured interpreter with the bundled GUI script and the chosen script's path. Initialize
 * builds the script list from settings and directory scans, and GetUI reads that list, so
 * Initialize must complete first. Each item's precomputed argument string travels in the menu
 * item's Tag to the shared click handler. Other menu items open the user script directories, and
 * the local one is created and seeded on first use.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MicroscopeCommon;
using MicroscopeCommon.Services;
using MicroscopeCommon.UI.ComponentUIBundle;
using PyMCSLauncher.Models.Settings;
using SoftwareCommon.Utilities;

namespace PyMCSLauncher
{
    /// <summary>
    /// A component for launching Python-based PyMCS software.
    /// </summary>
    public class PyMCSLauncherComponent : MicroscopeCommon.Services.Components.BaseComponent
    {
        /// <summary>
        /// Root of the bundled PyMCS tree under the app base directory; the scripts directory, the
        /// GUI entry script, the generated config value and the documentation shortcut target all
        /// derive from it.
        /// </summary>
        private static readonly string PyMCSDirectory = Path.Combine(AppContext.BaseDirectory, "PyMCS");

        private static readonly string ScriptsDirectory = Path.Combine(PyMCSDirectory, "scripts");

        private static readonly string GuiScriptPath = Path.Combine(PyMCSDirectory, "gui", "script_gui.py");

        private const string UserScriptsDirectoryName = "Scripts";

        private const string UserScriptsMenuName = "User";

        private const string ServiceScriptsMenuName = "Service";

        private const string ShowGlobalUserScriptDirectoryMenuName = "Show global user script directory";

        private const string ShowLocalUserScriptDirectoryMenuName = "Show local user script directory";

        /// <summary>
        /// A .py file's first line must start with this marker to be discovered; the rest of that
        /// line, trimmed, becomes the menu header.
        /// </summary>
        private const string ScriptPrefix = "#";

        /// <summary>
        /// Null until Initialize loads settings; the click handler checks that the file exists
        /// before using it.
        /// </summary>
        private string? _pythonInterpreter;

        /// <summary>
        /// The null-forgiving default covers the gap before Initialize assigns the list; GetUI
        /// enumerates it, so it relies on a successful Initialize.
        /// </summary>
        private IImmutableList<(string Name, string? Module, string Arguments)> _pyMCSScripts = default!;

        public override string? Initialize(string name, string label, MicroscopeAppServices services)
        {
            // A base failure is returned unchanged, and settings are never loaded.
            var error = base.Initialize(name, label, services);
            if (error is not null)
            {
                return error;
            }

            error = services.SettingsManager.LoadComponentSettings<PyMCSLauncherComponentSettings>(name, out var settings);
            if (error is not null)
            {
                // The settings error is prefixed so the caller can tell it apart from base
                // initialization errors.
                return "Settings are not valid. " + error;
            }

            _pythonInterpreter = settings.PythonInterpreter;

            var scriptsBuilder = ImmutableArray.CreateBuilder<(string Name, string? Module, string Arguments)>();

            // Check user script directory in the app data directory
            var directory = Path.Combine(services.PathManager.AppDataDirectory, UserScriptsDirectoryName);
            // Scripts from both user directories get the "User" module; the bundled scan passes no
            // parent menu.
            scriptsBuilder.AddRange(DiscoverScripts(directory, UserScriptsMenuName));

            // Check user script directory in the local app data directory
            directory = Path.Combine(services.PathManager.LocalAppDataDirectory, UserScriptsDirectoryName);
            scriptsBuilder.AddRange(DiscoverScripts(directory, UserScriptsMenuName));

            // Discover PyMCS scripts within the application's directory
            scriptsBuilder.AddRange(DiscoverScripts(ScriptsDirectory, checkServiceScripts: true));

            // List order is global user, local user, then bundled, and GetUI adds menu items in
            // that order.
            _pyMCSScripts = scriptsBuilder.ToImmutable();

            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            var uiBundle = base.GetUI();

            var menuItemInfosBuilder = ImmutableArray.CreateBuilder<MenuItemInfo>();

            // Menu item that displays the service scripts
            if (Services.PermissionManager.IsService)
            {
                // This header is added only for service users; its name matches the module that
                // DiscoverScripts gives to service-tagged scripts.
                menuItemInfosBuilder.Add(new MenuItemInfo(
                    new MenuItem { Header = ServiceScriptsMenuName },
                    ImmutableList.Create("_Advanced modules")));
            }

            // Seperator
            menuItemInfosBuilder.Add(new MenuItemInfo(
                new Separator(),
                ImmutableList.Create("_Advanced modules", UserScriptsMenuName)));

            // Menu item that displays the global user script directory
            var showGlobalUserScriptDirectoryMenuItem = new MenuItem { Header = ShowGlobalUserScriptDirectoryMenuName };
            // Opens the app data Scripts directory, which is the same path Initialize scans.
            showGlobalUserScriptDirectoryMenuItem.Click += ShowGlobalUserScriptDirectoryMenuItemOnClick;
            menuItemInfosBuilder.Add(new MenuItemInfo(
                showGlobalUserScriptDirectoryMenuItem,
                ImmutableList.Create("_Advanced modules", UserScriptsMenuName)));

            // Menu item that displays the local user script directory
            var showLocalUserScriptDirectoryMenuItem = new MenuItem { Header = ShowLocalUserScriptDirectoryMenuName };
            // Opens the local app data Scripts directory, creating and seeding it first if it is
            // missing.
            showLocalUserScriptDirectoryMenuItem.Click += ShowLocalUserScriptDirectoryMenuItemOnClick;
            menuItemInfosBuilder.Add(new MenuItemInfo(
                showLocalUserScriptDirectoryMenuItem,
                ImmutableList.Create("_Advanced modules", UserScriptsMenuName)));

            // Menu items associated with PyMCS scripts
            foreach (var (name, module, arguments) in _pyMCSScripts)
            {
                // Tag carries the full interpreter argument string built in DiscoverScripts; the
                // click handler casts it back to string.
                var menuItem = new MenuItem { Header = name, Tag = arguments };
                menuItem.Click += PyMCSScriptMenuItem_OnClick;

                ImmutableList<string>? menus;
                // Module is "User" for user scripts, "Service" for service-tagged bundled scripts,
                // and null for other bundled scripts, which sit directly under "_Advanced
                // modules".
                if (module is not null)
                {
                    menus = ImmutableList.Create("_Advanced modules", module);
                }
                else
                {
                    menus = ImmutableList.Create("_Advanced modules");
                }

                menuItemInfosBuilder.Add(new MenuItemInfo(
                    menuItem,
                    menus));
            }

            return uiBundle.AddMenuItems(menuItemInfosBuilder.ToImmutable());
        }

        /// <summary>
        /// Scans one directory's top-level .py files and returns (display name, module, interpreter
        /// arguments) tuples; parentMenu becomes the module unless a service tag overrides it.
        /// </summary>
        private IImmutableList<(string Name, string? Module, string Arguments)> DiscoverScripts(
            string directory,
            string? parentMenu = null,
            bool checkServiceScripts = false)
        {
            // A missing directory yields an empty list, so absent user script directories are a
            // normal case.
            if (!Directory.Exists(directory))
            {
                return ImmutableList.Create<(string Name, string? Module, string Arguments)>();
            }

            var scriptsBuilder = ImmutableArray.CreateBuilder<(string Name, string? Module, string Arguments)>();

            // GetFiles without a search option lists only the top level, so scripts in subfolders
            // are not found.
            var filePaths = Directory.GetFiles(directory, "*.py");
            foreach (var filePath in filePaths)
            {
                // Discover scripts with this pattern (filename doesn't matter):
                //
                // #{Display Name}
                // |.
                // |.
                // v
                //
                // Or with the "Service" tag (it is discovered only on the service)
                // #{Display Name}
                // # Service
                // |.
                // |.
                // v

                var menu = parentMenu;

                // The using declaration disposes the reader at the end of each iteration,
                // including on continue.
                using var streamReader = File.OpenText(filePath);
                // An empty file returns null here, which becomes an empty string and fails the
                // prefix test.
                var line1 = streamReader.ReadLine() ?? string.Empty;
                if (!line1.StartsWith(ScriptPrefix))
                {
                    continue;
                }

                // Example: a first line of "#  Stage Calibration " yields the name "Stage
                // Calibration".
                var name = line1[ScriptPrefix.Length..].Trim();
                // A first line that is only "#" or "#" plus spaces gives an empty name, and the
                // file is skipped.
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // Only the bundled scan asks for this, so a "# Service" second line in a user
                // script has no effect and the script stays under "User".
                if (checkServiceScripts)
                {
                    var line2 = streamReader.ReadLine() ?? string.Empty;
                    if (line2.StartsWith("# Service"))
                    {
                        // For non-service users a service-tagged script is dropped entirely, not
                        // just hidden.
                        if (!Services.PermissionManager.IsService)
                        {
                            continue;
                        }
                        menu = ServiceScriptsMenuName;
                    }
                }

                // -E makes Python ignore PYTHON* environment variables; the script path is made
                // absolute. Example: scripts\a.py gives -E "<base>\PyMCS\gui\script_gui.py"
                // "<base>\PyMCS\scripts\a.py".
                var arguments = $"-E \"{GuiScriptPath}\" \"{Path.GetFullPath(filePath)}\"";

                scriptsBuilder.Add((name, menu, arguments));
            }

            return scriptsBuilder.ToImmutable();
        }

        private void ShowDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                // Missing directories are reported instead of passed to the shell.
                Services.PromptService.ShowError($"The directory does not exist.");
                return;
            }

            // With shell execute, a directory path opens in the system's default folder viewer.
            Process.Start(
                new ProcessStartInfo()
                {
                    FileName = directory,
                    UseShellExecute = true
                });
        }

        private void PyMCSScriptMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            // Checked on each click, so a moved or deleted interpreter is caught at launch time; a
            // null path also fails here.
            if (!File.Exists(_pythonInterpreter))
            {
                Services.PromptService.ShowError($"The Python interpreter path is not valid. Cannot launch PyMCS software.");
                return;
            }

            // The launch goes ahead only when this check returns true.
            if (!SignatureChecker.IsFileSignedAndTrusted(_pythonInterpreter))
            {
                Services.PromptService.ShowError($"The Python interpreter is not trusted. Cannot launch PyMCS software.");
                return;
            }

            // The sender is always a menu item built in GetUI, whose Tag is a string.
            var arguments = (string)((MenuItem)sender).Tag;

            Process.Start(
                new ProcessStartInfo()
                {
                    FileName = _pythonInterpreter,
                    Arguments = arguments,
                    UseShellExecute = true
                });
        }

        private void ShowGlobalUserScriptDirectoryMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            // Must match the path scanned in Initialize, or the opened folder would differ from
            // the scanned one.
            var directory = Path.Combine(Services.PathManager.AppDataDirectory, UserScriptsDirectoryName);

            ShowDirectory(directory);
        }

        private void ShowLocalUserScriptDirectoryMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            var directory = Path.Combine(Services.PathManager.LocalAppDataDirectory, UserScriptsDirectoryName);

            // In local app data directory, generate scripts and configuration files automatically
            if (!Directory.Exists(directory))
            {
                // The notice is shown before creation is attempted, so it also appears when
                // creation then fails.
                Services.PromptService.ShowInfo("The local user script directory does not exist. It will be created now.");

                try
                {
                    // Create the directory
                    Directory.CreateDirectory(directory);

                    // Generate configuration file
                    using (var streamWriter = File.CreateText(Path.Combine(directory, "_config.py")))
                    {
                        // Writes a Python assignment with each backslash doubled; for example,
                        // C:\App\PyMCS is written as PYMCS_PATH = r"C:\\App\\PyMCS".
                        streamWriter.WriteLine($"PYMCS_PATH = r\"{PyMCSDirectory.Replace("\\", "\\\\")}\"");
                    }

                    // Generate documentation shortcut file
                    var shellLinkPath = Path.Combine(directory, "PyMCS Documentation.lnk");
                    // The WScript.Shell COM object is late-bound through dynamic to write a .lnk
                    // shortcut to the bundled documentation index.
                    dynamic shellLink = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                    var shortcut = shellLink.CreateShortcut(shellLinkPath);
                    shortcut.TargetPath = Path.Combine(PyMCSDirectory, "documentation", "index.html");
                    shortcut.Save();
                }
                catch (Exception ex)
                {
                    // Any step failing aborts without opening the folder; whatever was already
                    // created remains, so the next click finds the directory and skips setup.
                    Services.PromptService.ShowError($"Failed to create the local application data directory. " + ex.Message);
                    return;
                }
            }

            ShowDirectory(directory);
        }
    }
}
