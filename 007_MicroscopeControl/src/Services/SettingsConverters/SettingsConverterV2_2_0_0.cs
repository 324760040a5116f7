using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace MicroscopeControl.Services.SettingsConverters
{
    /// <summary>
    /// A class whose methods convert the settings of <see cref="MicroscopeController"/> from version 2.2.0.0
    /// to version 2.2.1.0.
    /// </summary>
    public class SettingsConverterV2_2_0_0 : ISettingsConverter
    {
        /// <summary>
        /// The path to the application settings file relative to the settings directory. Note that this file is also
        /// used by other application components.
        /// </summary>
        private static readonly string ApplicationSettingsFile = Path.Combine("Microscope", "ApplicationSettings.json");

        /// <summary>
        /// The path to the photomanipulation driver settings file relative to the settings directory.
        /// </summary>
        private const string PhotomanipulationDriverSettingsFile = "PHMAN_Driver.json";

        /// <summary>
        /// The file name of the microscope settings file relative to the microscope settings directory.
        /// </summary>
        private const string MicroscopeSettingsFile = "MicroscopeSettings.json";

        /// <summary>
        /// The file name of the microscope devices file relative to the microscope settings directory.
        /// </summary>
        private const string MicroscopeDevicesFile = "MicroscopeDevices.json";

        /// <summary>
        /// The file name of the acquisition settings file used in version 2.2.0.0 relative to the microscope settings directory.
        /// </summary>
        private const string AcquisitionSettingsOldFile = "AcquisitionSettings.json";

        /// <summary>
        /// The file name of the acquisition settings file used in version 2.2.1.0 relative to the microscope settings directory.
        /// </summary>
        private const string AcquisitionSettingsNewFile = "TLAPSE_AcquisitionSettings.json";

        /// <summary>
        /// The suffix of storage settings files (some with prefixes) relative to the microscope settings directory.
        /// </summary>
        private const string StorageSettingsSuffix = "StorageSettings.json";

        /// <summary>
        /// The file name of the camera objective settings file relative to the microscope settings directory.
        /// </summary>
        private const string CameraObjectiveSettingsFile = "CAM_Objective.json";

        /// <summary>
        /// The suffix of microscope device settings files relative to the microscope settings directory.
        /// </summary>
        private const string DeviceSuffix = "_Device.json";

        /// <summary>
        /// The suffix of microscope component settings files relative to the microscope settings directory.
        /// </summary>
        private const string ComponentSuffix = "_Component.json";

        /// <summary>
        /// The suffix of objective settings files under the microscope settings directory.
        /// </summary>
        private const string ObjectiveSuffix = "_Objective.json";

        /// <summary>
        /// The suffix of position coordinate settings files used in version 2.2.0.0.
        /// </summary>
        private const string PositionCoordinatesSettingsOldSuffix = "CoordinatesSettings.json";

        /// <summary>
        /// The suffix of position coordinate settings files used in version 2.2.1.0.
        /// </summary>
        private const string PositionCoordinatesSettingsNewSuffix = "PositionCoordinatesSettings.json";

        /// <summary>
        /// The name of the microscope settings directory relative to the settings directory.
        /// </summary>
        private const string MicroscopeDirectory = "Microscope";

        /// <summary>
        /// The name of the driver settings directory relative to the settings directory.
        /// </summary>
        private const string DriversDirectory = "Drivers";

        /// <summary>
        /// The name of the user settings directory relative to the settings directory.
        /// </summary>
        private const string UserDirectory = "User";

        /// <summary>
        /// The name of the objective settings directory relative to the settings directory.
        /// </summary>
        private const string ObjectiveDirectory = "Objective";

        /// <summary>
        /// The prefix of directory names directly under the objective settings directory.
        /// </summary>
        private const string ObjectiveDirectoryPrefix = "Water immersion ";

        /// <summary>
        /// The suffix of directory names directly under the objective settings directory.
        /// </summary>
        private const string ObjectiveDirectorySuffix = "X";

        /// <summary>
        /// The name of the photomanipulation device.
        /// </summary>
        private const string PhotomanipulationName = "PHMAN";

        /// <summary>
        /// The name of the stage device.
        /// </summary>
        private const string StageName = "STAGE";

        /// <summary>
        /// The name of the acquisition controller device.
        /// </summary>
        private const string AcquisitionControllerName = "ACQ";

        /// <summary>
        /// The name of the camera device.
        /// </summary>
        private const string CameraName = "CAM";

        /// <summary>
        /// The name prefix of adaptive light sheet devices.
        /// </summary>
        private const string AdaptiveLightSheetPrefix = "ADLS";

        /// <summary>
        /// The name of the PyMCS launcher component.
        /// </summary>
        private const string PyMCSLauncherName = "PYMCS";

        /// <summary>
        /// The name of the image viewer device.
        /// </summary>
        private const string ImageViewerName = "IMVIEWER";

        /// <summary>
        /// The name of the time-lapse controller device.
        /// </summary>
        private const string TimeLapseControllerName = "TLAPSE";

        /// <summary>
        /// The name prefix of illumination filter wheel devices.
        /// </summary>
        private const string IlluminationFilterWheelPrefix = "ILFW";

        /// <summary>
        /// The name prefix of emission filter wheel devices.
        /// </summary>
        private const string EmissionFilterWheel1Prefix = "EMFW";

        /// <summary>
        /// The name prefix of emission filter wheel devices.
        /// </summary>
        private const string EmissionFilterWheel2Prefix = "EMFW2";

        /// <summary>
        /// The name prefix of illumination module devices.
        /// </summary>
        private const string IlluminationModulePrefix = "ILUM";

        /// <summary>
        /// The name prefix of illumination module devices.
        /// </summary>
        private const string IlluminationModule1Prefix = "ILUM1";

        /// <summary>
        /// The name prefix of illumination module devices.
        /// </summary>
        private const string IlluminationModule2Prefix = "ILUM2";

        /// <summary>
        /// The value of MicroscopeModel in the application settings file corresponding to the single illumination module version
        /// of the light sheet microscope.
        /// </summary>
        private const string LS1Name = "ILM_1";

        /// <summary>
        /// The illumination angle of the single illumination module version of the light sheet microscope.
        /// </summary>
        private const double LS1IlluminationAngle = 90;

        /// <summary>
        /// The illumination angle of the first illumination module in the dual illumination module version of the light sheet
        /// microscope.
        /// </summary>
        private const double LS2Illumination1Angle = -30;

        /// <summary>
        /// The illumination angle of the second illumination module in the dual illumination module version of the light sheet
        /// microscope.
        /// </summary>
        private const double LS2Illumination2Angle = 30;

        /// <summary>
        /// The scan field 2 micrometer to scan field 3 pixel factor.
        /// </summary>
        private const double DefaultScanner2To3Factor = 0.111;

        /// <summary>
        /// The name of the JSON device name property.
        /// </summary>
        private const string DeviceNameProperty = "DeviceName";

        /// <summary>
        /// The name of the JSON components property.
        /// </summary>
        private const string ComponentsProperty = "Components";

        /// <summary>
        /// The name of the JSON panel location property.
        /// </summary>
        private const string PanelLocationProperty = "PanelLocation";

        /// <summary>
        /// The name of the JSON photomanipulation name property.
        /// </summary>
        private const string PhotomanNameProperty = "PhotomanName";

        /// <summary>
        /// The name of the JSON camera name property.
        /// </summary>
        private const string CameraNameProperty = "CameraName";

        /// <summary>
        /// The name of the JSON acquisition controller name property.
        /// </summary>
        private const string AcquisitionControllerNameProperty = "AcquisitionControllerName";

        /// <summary>
        /// The name of the JSON illumination filter wheel name property.
        /// </summary>
        private const string IlluminationFilterWheelNameProperty = "IlluminationFilterWheelName";

        /// <summary>
        /// The name of the JSON emission filter wheel name property.
        /// </summary>
        private const string EmissionFilterWheelsNameProperty = "EmissionFilterWheelsName";

        /// <summary>
        /// The name of the JSON photomanipulation emission filter property.
        /// </summary>
        private const string PhotomanipulationEmissionFilterProperty = "PhotomanipulationEmissionFilter";

        /// <summary>
        /// The Photomanipulation value of the photomanipulation emission filter property.
        /// </summary>
        private const string PhotomanipulationEmissionFilterPropertyValue = "Photomanipulation";

        /// <summary>
        /// The name of the JSON settable devices property.
        /// </summary>
        private const string SettableDevicesProperty = "SettableDevices";

        /// <summary>
        /// The name of the PyMCS path plugin settings property.
        /// </summary>
        private const string PyMCSPathProperty = "PyMCSPath";

        /// <summary>
        /// The name of the Python path plugin settings property.
        /// </summary>
        private const string PythonInterpreterProperty = "PythonInterpreter";

        /// <summary>
        /// The name of the JSON driver type property.
        /// </summary>
        private const string DriverTypeProperty = "DriverType";

        /// <summary>
        /// The name of the JSON version property.
        /// </summary>
        private const string VersionProperty = "Version";

        /// <summary>
        /// The name of the JSON verify camera image received property.
        /// </summary>
        private const string VerifyCameraImageReceivedProperty = "VerifyCameraImageReceived";

        /// <summary>
        /// The name of the JSON objective magnification property.
        /// </summary>
        private const string MagnificationProperty = "Magnification";

        /// <summary>
        /// The name of the JSON objective default objective property.
        /// </summary>
        private const string DefaultObjectiveProperty = "DefaultObjective";

        /// <summary>
        /// The name of the JSON devices set label property.
        /// </summary>
        private const string SetLabelProperty = "SetLabel";

        /// <summary>
        /// The name of he JSON image viewer name property.
        /// </summary>
        private const string ImageViewerNameProperty = "ImageViewerName";

        /// <summary>
        /// The name of the JSON overlays property.
        /// </summary>
        private const string OverlaysProperty = "Overlays";

        /// <summary>
        /// The name of the microscope model property in the application settings file.
        /// </summary>
        private const string MicroscopeModelProperty = "MicroscopeModel";

        /// <summary>
        /// The name of the Illumination1Angle property in the microscope settings file.
        /// </summary>
        private const string Illumination1AngleProperty = "Illumination1Angle";

        /// <summary>
        /// The name of the Illumination2Angle property in the microscope settings file.
        /// </summary>
        private const string Illumination2AngleProperty = "Illumination2Angle";

        /// <summary>
        /// The name of the scanner 2 to 3 conversion factor property in the acquisition controller objective settings file.
        /// </summary>
        private const string AcquisitionControllerScanner2To3FactorProperty = "Scanner2To3Factor";

        /// <summary>
        /// The name of the illumination module 1 tilt factor property in the acquisition controller objective settings file.
        /// </summary>
        private const string AcquisitionControllerIllumin1TiltFactorProperty = "Illumin1TiltFactor";

        /// <summary>
        /// The name of the illumination module 2 tilt factor property in the acquisition controller objective settings file.
        /// </summary>
        private const string AcquisitionControllerIllumin2TiltFactorProperty = "Illumin2TiltFactor";

        /// <summary>
        /// The name of the residual translation x property in the illumination module objective settings files.
        /// </summary>
        private const string ResidualTranslationXProperty = "ResidualTranslationX";

        /// <summary>
        /// The name of the residual rotation x property in the illumination module objective settings files.
        /// </summary>
        private const string ResidualRotationXProperty = "ResidualRotationX";

        /// <summary>
        /// The name of the residual translation z property in the illumination module objective settings files.
        /// </summary>
        private const string ResidualTranslationZProperty = "ResidualTranslationZ";

        /// <summary>
        /// The name of the residual rotation z property in the illumination module objective settings files.
        /// </summary>
        private const string ResidualRotationZProperty = "ResidualRotationZ";

        /// <summary>
        /// The name of the acquisition controller component type.
        /// </summary>
        private const string AcquisitionControllerComponentType = "AcquisitionController";

        /// <summary>
        /// The name of the stage component type.
        /// </summary>
        private const string StageComponentType = "StageXYZ";

        /// <summary>
        /// The name of the photomanipulation component type.
        /// </summary>
        private const string PhotoManipulationComponentType = "Photomanipulation";

        /// <summary>
        /// The suffix of device component type names used in version 2.2.0.0.
        /// </summary>
        private const string DeviceTypeSuffix = "Device";

        /// <summary>
        /// The suffix of driver type names.
        /// </summary>
        private const string DriverTypeSuffix = "Driver";

        /// <summary>
        /// The name of the component type property used in version 2.2.0.0 in the microscope settings and device settings files.
        /// </summary>
        private const string ComponentTypeOldProperty = "DeviceType";

        /// <summary>
        /// The name of the component type property used in version 2.2.1.0 in the microscope settings and microscope component
        /// settings files.
        /// </summary>
        private const string ComponentTypeNewProperty = "ComponentType";

        /// <summary>
        /// The name of the component label property used in version 2.2.0.0 in the microscope settings and device settings files.
        /// </summary>
        private const string ComponentLabelOldProperty = "DeviceLabel";

        /// <summary>
        /// The name of the component label property used in version 2.2.1.0 in the microscope settings and microscope component
        /// settings files.
        /// </summary>
        private const string ComponentLabelNewProperty = "ComponentLabel";

        /// <summary>
        /// The name of the stage XYZ name property used in version 2.2.0.0 in the microscope settings and device settings files.
        /// </summary>
        private const string StageXYZNameOldProperty = "StageXYZDeviceName";

        /// <summary>
        /// The name of the stage XYZ name property used in version 2.2.1.0 in the microscope settings and microscope component
        /// settings files.
        /// </summary>
        private const string StageXYZNameNewProperty = "StageXYZName";

        /// <summary>
        /// The name of the illumination module 1 name property used in version 2.2.0.0 in the microscope settings and device
        /// settings files.
        /// </summary>
        private const string Illumin1NameOldProperty = "Illumin1DeviceName";

        /// <summary>
        /// The name of the illumination module 1 name property used in version 2.2.1.0 in the microscope settings and microscope
        /// component settings files.
        /// </summary>
        private const string Illumin1NameNewProperty = "IlluminModule1Name";

        /// <summary>
        /// The name of the illumination module 2 name property used in version 2.2.0.0 in the microscope settings and device
        /// settings files.
        /// </summary>
        private const string Illumin2NameOldProperty = "Illumin2DeviceName";

        /// <summary>
        /// The name of the illumination module 2 name property used in version 2.2.1.0 in the microscope settings and microscope
        /// component settings files.
        /// </summary>
        private const string Illumin2NameNewProperty = "IlluminModule2Name";

        /// <summary>
        /// The illumination filter wheel panel location.
        /// </summary>
        private const string IlluminationFilterWheelPanelLocation = "Illumination";

        /// <summary>
        /// The emission filter wheel 1 panel location.
        /// </summary>
        private const string EmissionFilterWheel1PanelLocation = "Emission1";

        /// <summary>
        /// The emission filter wheel 2 panel location.
        /// </summary>
        private const string EmissionFilterWheel2PanelLocation = "Emission2";

        /// <summary>
        /// The illumination module 1 panel location.
        /// </summary>
        private const string IlluminationModule1PanelLocation = "Illumination1";

        /// <summary>
        /// The illumination module 2 panel location.
        /// </summary>
        private const string IlluminationModule2PanelLocation = "Illumination2";

        /// <summary>
        /// The old spelling of the light sheet microscope model.
        /// </summary>
        private const string LightSheetOldSpelling = "Lightsheet";

        /// <summary>
        /// The new spelling of the light sheet microscope model.
        /// </summary>
        private const string LightSheetNewSpelling = "Light sheet";

        /// <summary>
        /// New component settings to create. Device name, component type, component label.
        /// </summary>
        private static readonly List<Tuple<string, string, string>> NewComponentSettings = new List<Tuple<string, string, string>>
        {
            Tuple.Create("TLAPSE", "TimeLapseController", "Time-Lapse Controller"),
            Tuple.Create("COMSERV", "JsonCommandServer", "Command Server"),
            Tuple.Create("PYMCS", "PyMCSLauncher", "PyMCS Launcher"),
            Tuple.Create("IMVIEWER", "ImageViewer", "Image Viewer")
        };

        /// <summary>
        /// Gets the settings version that this class expects in the source settings.
        /// </summary>
        public Version TargetVersion => new Version(2, 2, 0, 0);

        /// <summary>
        /// Converts the settings in the specified settings directory from the target (lower) version to the next higher
        /// version and updates the application version in all files.
        /// </summary>
        /// <param name="settingsDirectory">The settings directory.</param>
        /// <param name="logManager">A log manager instance; can be null.</param>
        /// <returns>Null if successful and an error message otherwise.</returns>
        public string? Convert(string settingsDirectory, ILogManager? logManager)
        {
            // The whole conversion runs inside one try block, so any exception stops it part way
            // and returns the exception message; files already rewritten, moved or deleted before
            // the failure stay that way, and the version stamp at the end is only written when
            // every step succeeded.
            try
            {
                if (logManager != null) logManager.Debug("Converting microscope settings");

                // Each subdirectory of this folder is treated as one microscope configuration;
                // every pass below enumerates the same subdirectories again and relies on the
                // earlier passes having already touched them.
                string microscopeSettingsDirectory = Path.Combine(settingsDirectory, MicroscopeDirectory);

                // Convert microscope settings.
                Dictionary<string, Dictionary<string, List<string>>> componentNamesPerType
                    = new Dictionary<string, Dictionary<string, List<string>>>();
                // Maps each microscope directory to whether its acquisition controller reports the
                // single illumination module model. The image viewer pass later indexes this
                // directly, so a directory with no acquisition controller device throws a
                // KeyNotFoundException there.
                Dictionary<string, bool> ls1PerMicroscope = new Dictionary<string, bool>();
                // First pass: every device file becomes a component file, and the device list file
                // is replaced by a Components name list inside the microscope settings file.
                foreach (string dir in Directory.GetDirectories(microscopeSettingsDirectory))
                {
                    if (logManager != null) logManager.Debug($"Converting directory {Path.GetFileName(dir)}");

                    // Add throws on a duplicate key, but directory paths from one enumeration are
                    // distinct, so each directory gets exactly one entry.
                    componentNamesPerType.Add(dir, new Dictionary<string, List<string>>());

                    // The microscope settings paths in this microscope directory.
                    string microscopeSettingsPath = Path.Combine(dir, MicroscopeSettingsFile);
                    // The device list file is deleted at the end of this pass, so a second run
                    // over already converted settings fails here when the file is loaded.
                    string microscopeDevicesPath = Path.Combine(dir, MicroscopeDevicesFile);

                    // Load the microscope settings objects.
                    JsonObject microscopeSettings = Json.LoadFromJsonFile<JsonObject>(microscopeSettingsPath);
                    // Each entry must carry DeviceName, DeviceType and DeviceLabel; a missing
                    // property makes the null-forgiving access throw and aborts the conversion.
                    List<JsonObject> microscopeDevices = Json.LoadFromJsonFile<List<JsonObject>>(microscopeDevicesPath);

                    // The component names of this devices settings directory.
                    List<string> componentNames = new List<string>();
                    // The check is a substring match on the device name, so any name containing
                    // the photomanipulation name counts, not just an exact match.
                    bool hasPhotomanipulation = microscopeDevices.Any(d => d[DeviceNameProperty]!.GetValue<string>().Contains(PhotomanipulationName));

                    // Convert the device name settings and add them to the microscope settings.
                    foreach (JsonObject device in microscopeDevices)
                    {
                        // Convert settings using version 2.2.1.0 property names.
                        string componentName = device[DeviceNameProperty]!.GetValue<string>();
                        // Names are collected in device list order; this order becomes the
                        // Components list saved below.
                        componentNames.Add(componentName);
                        if (logManager != null) logManager.Debug("Converting device " + componentName);
                        // For example, a device named CAM is read from CAM_Device.json and, after
                        // conversion, saved as CAM_Component.json.
                        string componentSettingsPath = Path.Combine(dir, $"{componentName}{DeviceSuffix}");
                        JsonObject componentSettings = Json.LoadFromJsonFile<JsonObject>(componentSettingsPath);
                        // DeepClone is needed because a JsonNode can belong to only one parent;
                        // attaching the node from the device list directly would throw.
                        componentSettings[ComponentLabelNewProperty] = device[ComponentLabelOldProperty]!.DeepClone();
                        string componentType = device[ComponentTypeOldProperty]!.GetValue<string>();
                        // Strips every occurrence of the suffix, not just a trailing one; for
                        // example "StageXYZDevice" becomes "StageXYZ", which is the key the image
                        // viewer pass later looks up.
                        componentType = componentType.Replace(DeviceTypeSuffix, "");
                        componentSettings[ComponentTypeNewProperty] = componentType;
                        // These prefix checks are independent, not else-if, so a later match
                        // overwrites an earlier one. An EMFW2 name also starts with EMFW, so it
                        // first gets Emission1 and then Emission2; the same applies to ILUM1 and
                        // ILUM2 against shorter prefixes. Moving the longer prefixes earlier would
                        // break this.
                        if (componentName.StartsWith(IlluminationFilterWheelPrefix))
                            componentSettings[PanelLocationProperty] = IlluminationFilterWheelPanelLocation;
                        if (componentName.StartsWith(EmissionFilterWheel1Prefix))
                            componentSettings[PanelLocationProperty] = EmissionFilterWheel1PanelLocation;
                        if (componentName.StartsWith(EmissionFilterWheel2Prefix))
                            componentSettings[PanelLocationProperty] = EmissionFilterWheel2PanelLocation;
                        if (componentName.StartsWith(IlluminationModule1Prefix))
                            componentSettings[PanelLocationProperty] = IlluminationModule1PanelLocation;
                        if (componentName.StartsWith(IlluminationModule2Prefix))
                            componentSettings[PanelLocationProperty] = IlluminationModule2PanelLocation;
                        // Contains, not StartsWith, so every device name holding the
                        // photomanipulation, acquisition controller or camera name is matched.
                        if (componentName.Contains(PhotomanipulationName))
                            componentSettings[StageXYZNameNewProperty] = StageName;
                        if (componentName.Contains(AcquisitionControllerName))
                        {
                            // The photomanipulation name is only linked when the device list of
                            // this microscope contains a photomanipulation device.
                            if (hasPhotomanipulation)
                                componentSettings[PhotomanNameProperty] = PhotomanipulationName;
                        }
                        if (componentName.Contains(CameraName))
                        {
                            // For the camera, the photomanipulation link set two lines below is
                            // removed again right after it, so the camera component never ends up
                            // with that property.
                            componentSettings[StageXYZNameNewProperty] = StageName;
                            if (hasPhotomanipulation)
                                componentSettings[PhotomanNameProperty] = PhotomanipulationName;
                            componentSettings[ImageViewerNameProperty] = ImageViewerName;
                            // Removes the photomanipulation link that may have been set just
                            // above, together with any overlays, from the camera settings.
                            componentSettings.Remove(PhotomanNameProperty);
                            componentSettings.Remove(OverlaysProperty);
                        }

                        // Convert settings using version 2.2.0.0 property names.
                        if (componentSettings.TryGetPropertyValue(StageXYZNameOldProperty, out JsonNode? stageXYZNameValue))
                        {
                            // These renames run after the name-based assignments above, so a value
                            // stored under the old property name overwrites a stage name set a few
                            // lines earlier.
                            componentSettings[StageXYZNameNewProperty] = stageXYZNameValue!.DeepClone();
                            componentSettings.Remove(StageXYZNameOldProperty);
                        }

                        // Each old property is copied under its new name and then removed, so no
                        // component file keeps both spellings.
                        if (componentSettings.TryGetPropertyValue(Illumin1NameOldProperty, out JsonNode? illumin1NameValue))
                        {
                            componentSettings[Illumin1NameNewProperty] = illumin1NameValue!.DeepClone();
                            componentSettings.Remove(Illumin1NameOldProperty);
                        }

                        if (componentSettings.TryGetPropertyValue(Illumin2NameOldProperty, out JsonNode? illumin2NameValue))
                        {
                            componentSettings[Illumin2NameNewProperty] = illumin2NameValue!.DeepClone();
                            componentSettings.Remove(Illumin2NameOldProperty);
                        }

                        // Change spelling of 'Light sheet'.
                        if (componentSettings.TryGetPropertyValue(SetLabelProperty, out JsonNode? setLabelValue))
                        {
                            // GetValue<string> throws if SetLabel holds anything other than a JSON
                            // string.
                            string labelValue = setLabelValue!.GetValue<string>();
                            // Replaces every occurrence, for example "Lightsheet A" becomes "Light
                            // sheet A".
                            componentSettings[SetLabelProperty] = labelValue.Replace(LightSheetOldSpelling, LightSheetNewSpelling);
                        }

                        // Other relevant settings.
                        if (componentName.Contains(AcquisitionControllerName))
                        {
                            // The acquisition controller component must contain MicroscopeModel,
                            // or this access throws; the result decides the image viewer
                            // illumination angles later.
                            ls1PerMicroscope[dir] = componentSettings[MicroscopeModelProperty]!.GetValue<string>() == LS1Name;
                            // Always overwrites any existing factor with the default.
                            componentSettings[AcquisitionControllerScanner2To3FactorProperty] = DefaultScanner2To3Factor;
                        }

                        // Component names are grouped by the suffix-stripped type; the image
                        // viewer pass takes the first name of a type, so the order follows the
                        // device list.
                        if (!componentNamesPerType[dir].ContainsKey(componentType))
                            componentNamesPerType[dir].Add(componentType, new List<string>());
                        componentNamesPerType[dir][componentType].Add(componentName);

                        // Save the components settings.
                        Json.SaveToJsonFile(componentSettingsPath.Replace(DeviceSuffix, ComponentSuffix), componentSettings);

                        // Delete the device settings file.
                        File.Delete(componentSettingsPath);
                    }

                    // Set the components name list in the microscope settings and save the settings.
                    microscopeSettings[ComponentsProperty] = JsonValue.Create(componentNames);
                    // Saving here is required because the next pass reloads this file from disk
                    // and appends the new components to this list.
                    Json.SaveToJsonFile(microscopeSettingsPath, microscopeSettings);

                    // Delete devices settings file,.
                    File.Delete(microscopeDevicesPath);

                    // Delete adaptive light sheet component settings files.
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        // Deletes any file whose name starts with the adaptive light sheet prefix,
                        // whatever its suffix, including the component files just written for such
                        // devices; those names still stay in the Components list.
                        if (Path.GetFileName(file).StartsWith(AdaptiveLightSheetPrefix))
                            File.Delete(file);
                    }
                }

                // Create new setting files.
                if (logManager != null) logManager.Debug("Creating new components settings");

                // The application settings are kept in memory from here on and written only once,
                // after the objective pass, so the edits made to them in between depend on that
                // later save.
                string appSettingsFile = Path.Combine(settingsDirectory, ApplicationSettingsFile);
                JsonObject applicationSettings = Json.LoadFromJsonFile<JsonObject>(appSettingsFile);
                // Second pass: for every microscope, the fixed set of new components is created
                // and appended to its Components list.
                foreach (string dir in Directory.GetDirectories(microscopeSettingsDirectory))
                {
                    if (logManager != null) logManager.Debug($"Converting directory {Path.GetFileName(dir)}");

                    // The microscope settings path in this microscope directory.
                    string microscopeSettingsPath = Path.Combine(dir, MicroscopeSettingsFile);

                    // Load the microscope settings object.
                    JsonObject microscopeSettings = Json.LoadFromJsonFile<JsonObject>(microscopeSettingsPath);
                    // Create new components.
                    foreach ((string componentName, string componentType, string componentLabel) in NewComponentSettings)
                    {
                        // Create component settings.
                        Dictionary<string, object?> componentSettings = new Dictionary<string, object?>();
                        // The file is built from a plain dictionary, so these components hold only
                        // the properties set here.
                        componentSettings[ComponentTypeNewProperty] = componentType;
                        componentSettings[ComponentLabelNewProperty] = componentLabel;
                        if (componentName == TimeLapseControllerName)
                        {
                            // Copied from the microscope settings, which lose this property at the
                            // end of this pass; a second run would copy a null.
                            componentSettings[VerifyCameraImageReceivedProperty] = microscopeSettings[VerifyCameraImageReceivedProperty];
                            componentSettings[StageXYZNameNewProperty] = StageName;
                            componentSettings[CameraNameProperty] = CameraName;
                            componentSettings[AcquisitionControllerNameProperty] = AcquisitionControllerName;
                            List<string> settableDevices = new List<string>();
                            string? illuminationFilterWheelName = null;
                            List<string> emissionFilterWheelNames = new List<string>();
                            bool hasPhotomanipulation = false;
                            // The list contains only the converted device names here, because each
                            // new component is added after its own file is saved and the
                            // time-lapse controller is first in the list.
                            JsonArray? components = microscopeSettings[ComponentsProperty] as JsonArray;
                            foreach (JsonNode? componentNode in components!)
                            {
                                string component = componentNode!.GetValue<string>();

                                // Settable devices
                                if (component.StartsWith(IlluminationFilterWheelPrefix) ||
                                    component.StartsWith(EmissionFilterWheel1Prefix) ||
                                    component.StartsWith(IlluminationModule1Prefix))
                                {
                                    settableDevices.Add(component);
                                }

                                // Has photomanipulation
                                if (component.Contains(PhotomanipulationName))
                                {
                                    hasPhotomanipulation = true;
                                }

                                // Illumination filter wheel name
                                if (component.StartsWith(IlluminationFilterWheelPrefix))
                                {
                                    // With several illumination filter wheels, the last one in the
                                    // list wins.
                                    illuminationFilterWheelName = component;
                                }

                                // Emission filter wheel name
                                if (component.StartsWith(EmissionFilterWheel1Prefix))
                                {
                                    // Every name starting with EMFW is collected, so EMFW2 wheels
                                    // are included too.
                                    emissionFilterWheelNames.Add(component);
                                }
                            }
                            componentSettings[SettableDevicesProperty] = settableDevices;
                            if (hasPhotomanipulation)
                            {
                                // The filter wheel and emission filter settings are written only
                                // when photomanipulation is present; otherwise the component has
                                // none of these properties.
                                componentSettings[PhotomanNameProperty] = PhotomanipulationName;
                                componentSettings[IlluminationFilterWheelNameProperty] = illuminationFilterWheelName;
                                componentSettings[EmissionFilterWheelsNameProperty] = emissionFilterWheelNames;
                                componentSettings[PhotomanipulationEmissionFilterProperty] = PhotomanipulationEmissionFilterPropertyValue;
                            }
                        }
                        if (componentName == PyMCSLauncherName)
                        {
                            // Copied before the application settings lose these properties below,
                            // so this pass must stay ahead of that removal.
                            componentSettings[PyMCSPathProperty] = applicationSettings[PyMCSPathProperty];
                            componentSettings[PythonInterpreterProperty] = applicationSettings[PythonInterpreterProperty];
                        }
                        if (componentName == ImageViewerName)
                        {
                            // Takes the first StageXYZ component of this microscope and throws if
                            // there is none, since the dictionary index is used without a check.
                            componentSettings[StageXYZNameNewProperty] = componentNamesPerType[dir][StageComponentType][0];
                            if (componentNamesPerType[dir].TryGetValue(PhotoManipulationComponentType, out List<string>? componentNames))
                                componentSettings[PhotomanNameProperty] = componentNames[0];
                            // A single illumination module microscope gets the same angle for both
                            // modules, for example 90 and 90; otherwise the modules get -30 and
                            // 30.
                            if (ls1PerMicroscope[dir])
                            {
                                componentSettings[Illumination1AngleProperty] = LS1IlluminationAngle;
                                componentSettings[Illumination2AngleProperty] = LS1IlluminationAngle;
                            }
                            else
                            {
                                componentSettings[Illumination1AngleProperty] = LS2Illumination1Angle;
                                componentSettings[Illumination2AngleProperty] = LS2Illumination2Angle;
                            }
                        }

                        // Save component settings.
                        Json.SaveToJsonFile(Path.Combine(dir, $"{componentName}{ComponentSuffix}"), componentSettings);

                        // Add component to microscope settins 'Components' list.
                        (microscopeSettings[ComponentsProperty] as JsonArray)!.Add(componentName);
                    }

                    // Delete old property from microscope settings.
                    microscopeSettings.Remove(VerifyCameraImageReceivedProperty);

                    // Save the microscope settings.
                    Json.SaveToJsonFile(microscopeSettingsPath, microscopeSettings);
                }

                // Delete PyMCS path settings in the application settings file.
                applicationSettings.Remove(PyMCSPathProperty);
                // This removal is only saved with the later application settings write.
                applicationSettings.Remove(PythonInterpreterProperty);

                if (logManager != null) logManager.Debug("Converting drivers settings");

                // Convert driver settings.
                string driverSettingsDirectory = Path.Combine(settingsDirectory, DriversDirectory);
                // Each subdirectory holds driver files for one configuration; the
                // photomanipulation driver file is deleted rather than converted.
                foreach (string dir in Directory.GetDirectories(driverSettingsDirectory))
                {
                    if (logManager != null) logManager.Debug($"Converting directory {Path.GetFileName(dir)}");

                    // Delete photomanipulation driver settings file.
                    string photomanDriverPath = Path.Combine(dir, PhotomanipulationDriverSettingsFile);
                    if (File.Exists(photomanDriverPath))
                        File.Delete(photomanDriverPath);

                    // Convert all other drivers.
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        JsonObject driverSettings = Json.LoadFromJsonFile<JsonObject>(file);
                        // Strips every occurrence of the Driver suffix from the type name, for
                        // example "CameraDriver" becomes "Camera". Every file in the directory
                        // must be a JSON object with a string DriverType, or this throws.
                        driverSettings[DriverTypeProperty] = driverSettings[DriverTypeProperty]!.GetValue<string>().Replace(DriverTypeSuffix, "");

                        // Save driver settings.
                        Json.SaveToJsonFile(file, driverSettings);
                    }
                }

                if (logManager != null) logManager.Debug("Converting user settings");

                // Convert user settings.
                string userSettingsDirectory = Path.Combine(settingsDirectory, UserDirectory);
                foreach (string dir in Directory.GetDirectories(userSettingsDirectory))
                {
                    if (logManager != null) logManager.Debug($"Converting directory {Path.GetFileName(dir)}");

                    foreach (string file in Directory.GetFiles(dir))
                    {
                        // Convert user settings lists.
                        if (Json.TryLoadFromJsonFile<List<object>>(file, out _) == null)
                        {
                            // Convert user setting list file.
                            string json = File.ReadAllText(file);
                            string? errorMessage = new MicroscopeCommon.Services.SettingsConverter.UserSettingsListConverterV2_2_0_0()
                                .Convert(json, out string? convertedJson, logManager);
                            // An error ends the whole conversion at once, and files converted
                            // before it keep their new form.
                            if (errorMessage != null)
                                return errorMessage;
                            File.WriteAllText(file, convertedJson);
                        }
                    }
                }

                if (logManager != null) logManager.Debug("Converting acquisition settings");

                // Convert acquisition settings.
                foreach (string dir in Directory.GetDirectories(userSettingsDirectory))
                {
                    // Every user directory must contain the old acquisition settings file; reading
                    // a missing one throws and aborts the conversion.
                    string acquisitionSettingsFileOld = Path.Combine(dir, AcquisitionSettingsOldFile);
                    string acquisitionSettingsJsonOld = File.ReadAllText(acquisitionSettingsFileOld);
                    string? errorMessage = new TimeLapseController.Services.SettingsConverters.AcquisitionSettingsConverterV2_2_0_0()
                        .Convert(acquisitionSettingsJsonOld, out string? acquisitionSettingsJsonNew, logManager);
                    if (errorMessage != null)
                        return errorMessage;
                    // The new file is written before the old one is deleted, so a failed write
                    // still leaves the old settings in place.
                    File.WriteAllText(Path.Combine(dir, AcquisitionSettingsNewFile), acquisitionSettingsJsonNew!);
                    File.Delete(acquisitionSettingsFileOld);
                }

                if (logManager != null) logManager.Debug("Converting storage settings");

                // Convert storage settings.
                foreach (string dir in Directory.GetDirectories(userSettingsDirectory))
                {
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        // The suffix match is on the full path, so prefixed storage settings files
                        // are converted too.
                        if (file.EndsWith(StorageSettingsSuffix))
                        {
                            string storageSettingsJsonOld = File.ReadAllText(file);
                            string? errorMessage = new Camera.Services.SettingsConverters.StorageSettingsConverterV2_2_0_0()
                                .Convert(storageSettingsJsonOld, out string? storageSettingsJsonNew, logManager);
                            if (errorMessage != null)
                                return errorMessage;
                            File.WriteAllText(file, storageSettingsJsonNew!);
                        }
                    }
                }

                if (logManager != null) logManager.Debug("Converting objective settings");

                // Move objective settings.
                string? defaultObjectiveDirName = null;
                string objectiveDirectory = Path.Combine(settingsDirectory, ObjectiveDirectory);
                foreach (string microscopeDir in Directory.GetDirectories(microscopeSettingsDirectory))
                {
                    string cameraObjectiveFilePath = Path.Combine(microscopeDir, CameraObjectiveSettingsFile);
                    JsonObject cameraObjectiveSettings = Json.LoadFromJsonFile<JsonObject>(cameraObjectiveFilePath);
                    double magnification = cameraObjectiveSettings[MagnificationProperty]!.GetValue<double>();
                    // The folder name comes from the camera magnification, for example 20 gives
                    // "Water immersion 20X"; the number uses the current culture format.
                    string objectiveDirName = $"{ObjectiveDirectoryPrefix}{magnification}{ObjectiveDirectorySuffix}";
                    string newObjectiveDir = Path.Combine(objectiveDirectory, objectiveDirName);
                    // Two microscopes with the same magnification map to the same folder, so the
                    // second one stops the conversion here, after the first has already been
                    // moved.
                    if (Directory.Exists(newObjectiveDir))
                        return $"Could not create new objective settings. The following directory already exists: {newObjectiveDir}";
                    Directory.CreateDirectory(newObjectiveDir);

                    foreach (string objectiveSettingsFilePath in Directory.GetFiles(microscopeDir))
                    {
                        string objectiveSettingsFile = Path.GetFileName(objectiveSettingsFilePath);
                        if (objectiveSettingsFile.EndsWith(ObjectiveSuffix))
                        {
                            string newObjectiveSettingsFilePath = Path.Combine(newObjectiveDir, objectiveSettingsFile);
                            // Every file ending in _Objective.json is moved, including the camera
                            // objective file read above.
                            File.Move(objectiveSettingsFilePath, newObjectiveSettingsFilePath);
                        }
                    }

                    if (defaultObjectiveDirName == null)
                    {
                        defaultObjectiveDirName = Path.GetFileName(newObjectiveDir);
                    }
                }

                // Set default objective.
                applicationSettings[DefaultObjectiveProperty] = defaultObjectiveDirName;

                // Save application settings.
                Json.SaveToJsonFile(appSettingsFile, applicationSettings);

                if (logManager != null) logManager.Debug("Rename user settings");

                // Rename position control settings files.
                foreach (string dir in Directory.GetDirectories(userSettingsDirectory))
                {
                    if (logManager != null) logManager.Debug($"Converting directory {Path.GetFileName(dir)}");

                    foreach (string file in Directory.GetFiles(dir))
                    {
                        // The old suffix is also the tail of the new one, so an already renamed
                        // file would match again; the replace would then double the prefix.
                        if (file.EndsWith(PositionCoordinatesSettingsOldSuffix))
                        {
                            // Rename file.
                            string newFilePath = file.Replace(PositionCoordinatesSettingsOldSuffix, PositionCoordinatesSettingsNewSuffix);
                            // File.Move throws if the target name already exists.
                            File.Move(file, newFilePath);
                        }
                    }
                }

                if (logManager != null) logManager.Debug("Adding new objective settings for acquisition controller.");

                // Add new objective settings for acquisition controller.
                foreach (string dir in Directory.GetDirectories(objectiveDirectory))
                {
                    Dictionary<string, object?> acqObjectiveSettings = new Dictionary<string, object?>();
                    // Every objective folder gets this file, and any existing file with the same
                    // name is overwritten with zero tilt factors.
                    acqObjectiveSettings[AcquisitionControllerIllumin1TiltFactorProperty] = 0;
                    acqObjectiveSettings[AcquisitionControllerIllumin2TiltFactorProperty] = 0;
                    Json.SaveToJsonFile(Path.Combine(dir, $"{AcquisitionControllerName}{ObjectiveSuffix}"), acqObjectiveSettings);
                }

                if (logManager != null) logManager.Debug("Adding new optional properties to illumination module objective settings.");

                foreach (string objectiveDir in Directory.GetDirectories(objectiveDirectory))
                {
                    foreach (string file in Directory.GetFiles(objectiveDir))
                    {
                        string fileName = Path.GetFileName(file);
                        // Matches both ILUM1 and ILUM2 objective files by the shorter shared
                        // prefix.
                        if (fileName.EndsWith(ObjectiveSuffix) && fileName.StartsWith(IlluminationModulePrefix))
                        {
                            // Add new objective settings for illumination modules.
                            string fullPath = Path.Combine(objectiveDir, file);
                            var objectiveSettings = Json.LoadFromJsonFile<Dictionary<string, object?>>(fullPath);
                            // Existing residual values are overwritten with zero.
                            objectiveSettings[ResidualTranslationXProperty] = 0;
                            objectiveSettings[ResidualRotationXProperty] = 0;
                            objectiveSettings[ResidualTranslationZProperty] = 0;
                            objectiveSettings[ResidualRotationZProperty] = 0;
                            Json.SaveToJsonFile(fullPath, objectiveSettings);
                        }
                    }
                }

                // Update app version.
                UpdateVersion(settingsDirectory, TargetVersion);
            }
            catch (Exception e)
            {
                if (logManager != null) logManager.Error("Error converting settings to version 2.2.0.0", e);
                return e.Message;
            }

            return null;

        }

        /// <summary>
        /// Gets the settings version that this class converts the settings to.
        /// </summary>
        /// <param name="settingsDirectory">The directory to obtain the version from.</param>
        /// <returns>The version that this class converts the settings to.</returns>
        public Version? GetVersion(string settingsDirectory) => GetApplicationVersion(settingsDirectory);

        /// <summary>
        /// Gets the application version from the general application settings file.
        /// </summary>
        /// <param name="settingsDirectory">The settings directory.</param>
        /// <returns>The application version or null if the version is specified in an invalid format or not existing.</returns>
        public static Version? GetApplicationVersion(string settingsDirectory)
        {
            try
            {
                var applicationSettings = Json.LoadFromJsonFile<Dictionary<string, object?>>(Path.Combine(settingsDirectory, ApplicationSettingsFile));
                // Only a string Version value is accepted; a number, a missing property or any
                // load error gives null.
                if (applicationSettings.TryGetValue(VersionProperty, out object? versionValue) && versionValue is System.Text.Json.JsonElement)
                {
                    System.Text.Json.JsonElement jsonElement = (System.Text.Json.JsonElement)versionValue;
                    if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.String)
                        return new Version(jsonElement.ToString());
                }
            }
            catch (Exception)
            {
            }
            // Any exception, including an unreadable file or an invalid version string, is
            // swallowed and reported as null.
            return null;
        }

        /// <summary>
        /// Updates the application version in all files of the specified settings directory.
        /// </summary>
        /// <param name="settingsDirectory">The settings directory.</param>
        /// <param name="version">The version to set.</param>
        public static void UpdateVersion(string settingsDirectory, Version version)
        {
            Json.SetProperty(Path.Combine(settingsDirectory, ApplicationSettingsFile), VersionProperty, version.ToString());
            // Every file under the user folder, at any depth, must be one Json.SetProperty can
            // update, or the version update throws.
            foreach (string file in Directory.GetFiles(Path.Combine(settingsDirectory, UserDirectory), "*.*", SearchOption.AllDirectories))
            {
                Json.SetProperty(file, VersionProperty, version.ToString());
            }
        }
    }
}
