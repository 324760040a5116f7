/*
 * Maps named microscope, component, objective, driver and user settings onto JSON and PNG files,
 * and leaves the actual reading and writing to the FileSettingsManager base methods. Application
 * settings live at a fixed path under the settings directory given to the constructor. Other kinds
 * resolve against one of four directory properties or, for SaveSettings, a directory the caller
 * passes in. Each directory property takes a non-null value once, under a single lock. Methods
 * that need a directory throw InvalidOperationException while it is still null, so callers must
 * assign the directories before using them. Results are an error message string, with null meaning
 * success.
 */
using SoftwareCommon.Exceptions;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Utilities;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Settings;

using SoftwareCommon.Models.Settings.UserSettings;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MicroscopeCommon.Services.SettingsManager
{
    /// <summary>
    /// Class to read and write settings to and from the file system.
    /// </summary>
    public class FileMicroscopeSettingsManager : FileSettingsManager, IMicroscopeSettingsManager
    {
        // Sub microscope directory containing all settings specific for objectives.
        private const string ObjectiveParentDirectory = "Objective";

        // File names of the different settings files.
        private const string MicroscopeSettingsFile = "MicroscopeSettings.json";
        /// <summary>
        /// Per-item files are named name plus suffix in the matching directory; for example,
        /// component "Stage" maps to "Stage_Component.json" under MicroscopeDirectory.
        /// </summary>
        private const string ComponentSettingsSuffix = "_Component.json";
        private const string DriverSettingsSuffix = "_Driver.json";
        private const string ObjectiveSettingsSuffix = "_Objective.json";

        /// <summary>
        /// Component images and objective images use the same suffix, so the two are told apart
        /// only by the directory they sit in.
        /// </summary>
        private const string ComponentImageSuffix = "_Image.png";

        // We need it for retrieving the application settings (which are not directory-related)
        private readonly string _settingsDirectory;

        // Microscope settings directory definition staff

        private readonly object _objectLock = new object();

        /// <summary>
        /// The four directory fields start null and are read or written only inside _objectLock,
        /// through their properties.
        /// </summary>
        private string? _microscopeDirectory;

        private string? _objectiveDirectory;

        private string? _driverDirectory;

        private string? _userDirectory;


        /// <summary>
        /// Only the settings directory is fixed here. Application settings therefore work at once,
        /// while calls that need one of the four directory properties throw until that directory is
        /// assigned.
        /// </summary>
        public FileMicroscopeSettingsManager(string settingsDirectory)
        {
            this._settingsDirectory = settingsDirectory;
        }

        #region Directory definition methods
        public string? MicroscopeDirectory
        {
            get
            {
                lock (this._objectLock)
                {
                    return this._microscopeDirectory;
                }
            }

            // Write-once: the check and the assignment run under the lock, so two threads cannot
            // both pass the null check. A second non-null assignment throws, even with the same
            // value. Assigning null leaves the field unset and allows a later assignment.
            set
            {
                lock (this._objectLock)
                {
                    if(this._microscopeDirectory != null)
                    {
                        throw new System.InvalidOperationException("Microscope directory is already set.");
                    }

                    this._microscopeDirectory = value;
                }
            }
        }

        /// <summary>
        /// Besides being read directly by the objective methods, its last path segment names the
        /// Objective subfolder used by SaveSettings and the user settings list methods.
        /// </summary>
        public string? ObjectiveDirectory
        {
            get
            {
                lock (this._objectLock)
                {
                    return this._objectiveDirectory;
                }
            }

            set
            {
                lock(this._objectLock)
                {
                    if(this._objectiveDirectory != null)
                    {
                        throw new System.InvalidOperationException("Objective directory is already set.");
                    }

                    this._objectiveDirectory = value;
                }
            }
        }

        public string? DriverDirectory
        {
            get
            {
                lock (this._objectLock)
                {
                    return this._driverDirectory;
                }
            }

            set
            {
                lock (this._objectLock)
                {
                    if (this._driverDirectory != null)
                    {
                        throw new System.InvalidOperationException("Driver directory is already set.");
                    }

                    this._driverDirectory = value;
                }
            }
        }

        public string? UserDirectory
        {
            get
            {
                lock (this._objectLock)
                {
                    return this._userDirectory;
                }
            }

            set
            {
                lock (this._objectLock)
                {
                    if (this._userDirectory != null)
                    {
                        throw new System.InvalidOperationException("User directory is already set.");
                    }

                    this._userDirectory = value;
                }
            }
        }

        #endregion



        #region Microscope settings methods
        /// <summary>
        /// Writes to directory/name_settingsName.json. With isObjective, the file goes one level
        /// deeper, under an Objective folder named after the last segment of ObjectiveDirectory.
        /// For example, directory "C:\S", name "Cam", settingsName "Exposure" and
        /// ObjectiveDirectory "D:\Obj\Obj20" give "C:\S\Objective\Obj20\Cam_Exposure.json". If
        /// ObjectiveDirectory ends with a separator, GetFileName returns an empty string and the
        /// file lands directly in the Objective folder.
        /// </summary>
        public string SaveSettings<T>(string directory, string name, string settingsName, T settings, bool isObjective = false) where T: ISettings
        {

            if(isObjective)
            {
                // We need to modify the directory according to the selected objective

                if(this.ObjectiveDirectory == null)
                {
                    throw new System.InvalidOperationException("Objective directory is not set.");
                }

                // Everything for objectives is saved in this subdirectory.
                directory = Path.Combine(directory, FileMicroscopeSettingsManager.ObjectiveParentDirectory, Path.GetFileName(this.ObjectiveDirectory));
            }

            string file = Path.Combine(directory, name + "_" + settingsName + ".json");

            return base.SaveSettings<T>(file, settings);
        }

        /// <summary>
        /// Method to load the application settings from a file.
        /// </summary>
        /// <param name="settings">Output application settings</param>
        /// <returns>
        /// Error reason or null if no error.
        /// NOTE: If there are any error (except file not exist), use default object settings. 
        /// However, if the file doesn't exist, save default object settings after loading them.
        /// </returns>
        public string LoadApplicationSettings(out MicroscopeApplicationSettings settings)
        {
            // Built from the constructor's settings directory rather than the write-once
            // properties, so no directory has to be assigned first. SaveApplicationSettings builds
            // the same path.
            string file = Path.Combine(this._settingsDirectory, FileMicroscopeSettingsManager.ApplicationFileRelPath);

            return base.LoadSettings<MicroscopeApplicationSettings>(file, out settings);
        }

        /// <summary>
        /// Method to save the application settings in a file.
        /// </summary>
        /// <param name="settings">The application settings to be saved.</param>
        /// <returns>Error reason or null if no error.</returns>
        public string SaveApplicationSettings(MicroscopeApplicationSettings settings)
        {
            string file = Path.Combine(this._settingsDirectory, FileMicroscopeSettingsManager.ApplicationFileRelPath);

            return base.SaveSettings<MicroscopeApplicationSettings>(file, settings);
        }

        /// <summary>
        /// Method to load the microscope settings from a file.
        /// </summary>
        /// <param name="settings">Output microscope settings</param>
        /// <returns>
        /// Error reason or null if no error.
        /// NOTE: If there are any error (except file not exist), use default object settings. 
        /// However, if the file doesn't exist, save default object settings after loading them.
        /// </returns>
        public string LoadMicroscopeSettings(out MicroscopeSettings settings)
        {
            // Checking the property and then reading it again is consistent, because once a
            // directory is non-null the setter never lets it change.
            if(this.MicroscopeDirectory == null)
            {
                throw new System.InvalidOperationException("Microscope directory is not set.");
            }

            string file = Path.Combine(this.MicroscopeDirectory, FileMicroscopeSettingsManager.MicroscopeSettingsFile);

            return base.LoadSettings<MicroscopeSettings>(file, out settings);
        }




        /// <summary>
        /// Reads only the ComponentType and ComponentLabel properties from the component's JSON
        /// file, one TryGetProperty call each, without deserializing the whole settings object.
        /// </summary>
        public string GetComponentBasicInfo(string name, out string type, out string label)
        {
            if (this.MicroscopeDirectory == null)
            {
                throw new System.InvalidOperationException("Microscope directory is not set.");
            }

            // Both outputs are set first because the early return after a failed type lookup would
            // otherwise leave label unassigned; on that path label stays null.
            type = null;
            label = null;

            string file = Path.Combine(this.MicroscopeDirectory, name + FileMicroscopeSettingsManager.ComponentSettingsSuffix);

            string? error = Json.TryGetProperty<string>(file, nameof(IComponentSettings.ComponentType), out type);

            if (error != null)
            {
                return error;
            }


            error = Json.TryGetProperty<string>(file, nameof(IComponentSettings.ComponentLabel), out label);

            if(error != null)
            {
                return error;
            }

            return null;
        }


        public string GetComponentImage(string name, out string imagePath)
        {
            if (this.MicroscopeDirectory == null)
            {
                throw new System.InvalidOperationException("Microscope directory is not set.");
            }

            // The path is returned even when the file is missing, so the caller gets both the
            // expected location and the message.
            imagePath = Path.Combine(this.MicroscopeDirectory, name + FileMicroscopeSettingsManager.ComponentImageSuffix);
            if (!File.Exists(imagePath))
            {
                return "No image for component " + name;
            }

            return null;
        }

        /// <summary>
        /// The file is chosen by name and the type to deserialize by T, so the caller must already
        /// know the concrete type; GetComponentBasicInfo reads ComponentType from this same file.
        /// </summary>
        public string LoadComponentSettings<T>(string name, out T settings) where T : IComponentSettings
        {

            if (this.MicroscopeDirectory == null)
            {
                throw new System.InvalidOperationException("Microscope directory is not set.");
            }

            string file = Path.Combine(this.MicroscopeDirectory, name + FileMicroscopeSettingsManager.ComponentSettingsSuffix);

            return base.LoadSettings<T>(file, out settings);
        }

        /// <summary>
        /// Writes to the same name_Component.json path that LoadComponentSettings and
        /// GetComponentBasicInfo read.
        /// </summary>
        public string SaveComponentSettings<T>(string name, T settings) where T : IComponentSettings
        {
            if (this.MicroscopeDirectory == null)
            {
                throw new System.InvalidOperationException("Microscope directory is not set.");
            }

            string file = Path.Combine(this.MicroscopeDirectory, name + FileMicroscopeSettingsManager.ComponentSettingsSuffix);
            return base.SaveSettings<T>(file, settings);
        }


        /// <summary>
        /// Objective files are read directly from ObjectiveDirectory, not from the Objective
        /// subfolder that SaveSettings uses with isObjective. ignoreMissingSettings is passed to
        /// the base loader unchanged.
        /// </summary>
        public string LoadObjectiveSettings<T>(string name, out T settings, bool ignoreMissingSettings = false) where T : IObjectiveSettings
        {

            if (this.ObjectiveDirectory == null)
            {
                throw new System.InvalidOperationException("Objective directory is not set.");
            }

            string file = Path.Combine(this.ObjectiveDirectory, name + FileMicroscopeSettingsManager.ObjectiveSettingsSuffix);

            return base.LoadSettings<T>(file, out settings, ignoreMissingSettings);
        }

        public string SaveObjectiveSettings<T>(string name, T settings) where T : IObjectiveSettings
        {
            if (this.ObjectiveDirectory == null)
            {
                throw new System.InvalidOperationException("Objective directory is not set.");
            }

            string file = Path.Combine(this.ObjectiveDirectory, name + FileMicroscopeSettingsManager.ObjectiveSettingsSuffix);

            return base.SaveSettings<T>(file, settings);
        }

        /// <summary>
        /// Uses the component image suffix, so objective "Obj20" is looked for as "Obj20_Image.png"
        /// in ObjectiveDirectory.
        /// </summary>
        public string GetObjectiveImage(string name, out string imagePath)
        {
            if (this.ObjectiveDirectory == null)
            {
                throw new System.InvalidOperationException("Objective directory is not set.");
            }

            imagePath = Path.Combine(this.ObjectiveDirectory, name + FileMicroscopeSettingsManager.ComponentImageSuffix);
            if (!File.Exists(imagePath))
            {
                return "No image for objective " + name;
            }

            return null;
        }

        /// <summary>
        /// Reads only the DriverType property of the driver file, which lets a caller pick the
        /// concrete T before calling LoadDriverSettings on the same file.
        /// </summary>
        public string GetDriverType(string name, out string type)
        {
            if (this.DriverDirectory == null)
            {
                throw new System.InvalidOperationException("Driver directory is not set.");
            }

            string file = Path.Combine(this.DriverDirectory, name + FileMicroscopeSettingsManager.DriverSettingsSuffix);

            return Json.TryGetProperty<string>(file, nameof(IDriverSettings.DriverType), out type);
        }
        

        public string LoadDriverSettings<T>(string name, out T settings) where T : IDriverSettings
        {
            if (this.DriverDirectory == null)
            {
                throw new System.InvalidOperationException("Driver directory is not set.");
            }

            string file = Path.Combine(this.DriverDirectory, name + FileMicroscopeSettingsManager.DriverSettingsSuffix);

            return base.LoadSettings(file, out settings);
        }

        /// <summary>
        /// Uses the same name_settingsName.json pattern as SaveSettings, but always directly under
        /// UserDirectory. The two null arguments are passed to the base loader as they stand.
        /// </summary>
        public string LoadUserSettings<T>(string name, string settingsName, out T settings, bool ignoreMissingSettings = false) where T : IUserSettings
        {
            if (this.UserDirectory == null)
            {
                throw new System.InvalidOperationException("User directory is not set.");
            }

            string file = Path.Combine(this.UserDirectory, name + "_" + settingsName + ".json");

            return base.LoadUserSettings<T>(file, out settings, null, null, ignoreMissingSettings);
        }

        /// <summary>
        /// With isObjective, the file moves from UserDirectory to UserDirectory/Objective/last
        /// segment of ObjectiveDirectory. UserDirectory is required either way; ObjectiveDirectory
        /// only when the flag is set.
        /// </summary>
        public string LoadUserSettingsList<T>(string name, string settingsName, IUserSettingsList<T> userSettingsList, bool ignoreMissingSettings = false, bool isObjective = false) where T : UserSettingsItem
        {
            if (this.UserDirectory == null)
            {
                throw new System.InvalidOperationException("User directory is not set.");
            }

            string directory = this.UserDirectory;

            if(isObjective)
            {

                if (this.ObjectiveDirectory == null)
                {
                    throw new System.InvalidOperationException("Objective directory is not set.");
                }

                // We need to change the destination directory
                directory = Path.Combine(this.UserDirectory, FileMicroscopeSettingsManager.ObjectiveParentDirectory, Path.GetFileName(this.ObjectiveDirectory));
                
            }

            string file = Path.Combine(directory, name + "_" + settingsName + ".json");

            return base.LoadUserSettingsList<T>(file, userSettingsList, null, null, ignoreMissingSettings);
        }

        /// <summary>
        /// Builds the path exactly as LoadUserSettingsList does, so a list must be loaded with the
        /// same name, settingsName and isObjective flag it was saved with.
        /// </summary>
        public string SaveUserSettingsList<T>(string name, string settingsName, IUserSettingsList<T> userSettingsList, bool isObjective = false) where T : UserSettingsItem
        {
            if (this.UserDirectory == null)
            {
                throw new System.InvalidOperationException("User directory is not set.");
            }

            string directory = this.UserDirectory;

            if(isObjective)
            {
                if (this.ObjectiveDirectory == null)
                {
                    throw new System.InvalidOperationException("Objective directory is not set.");
                }

                // We need to change the destination directory
                directory = Path.Combine(this.UserDirectory, FileMicroscopeSettingsManager.ObjectiveParentDirectory, Path.GetFileName(this.ObjectiveDirectory));
            }
            
            string file = Path.Combine(directory, name + "_" + settingsName + ".json");
            return base.SaveSettings(file, userSettingsList);
        }


        #endregion


        #region Private members

        // Relative path to the file location with respect to settings directory.
        private static readonly string ApplicationFileRelPath = Path.Combine("Microscope", "ApplicationSettings.json");

        #endregion

    }
}
