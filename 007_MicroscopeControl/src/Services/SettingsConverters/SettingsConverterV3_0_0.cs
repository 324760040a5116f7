using AcquisitionController.Services.SettingsConverters;
using Camera.Services.SettingsConverters;
using IlluminationModule.Services.SettingsConverters;
using SoftwareCommon.Services.JsonCommandServer.Exceptions;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using TimeLapseController.Services.SettingsConverters;

namespace MicroscopeControl.Services.SettingsConverters;

/// <summary>
/// Settings converter that transforms settings to the version 3.0.0.
/// </summary>
public class SettingsConverterV3_0_0 : ISettingsConverter
{
    /// <summary>
    /// Namespace containing the resources.
    /// </summary>
    private const string ResourceNamespace = "MicroscopeControl.Services.SettingsConverters.Resources.V3_0_0.";

    /// <summary>
    /// File name containing the application settings.
    /// </summary>
    private static readonly string ApplicationSettingsFile = Path.Combine("Microscope", "ApplicationSettings.json");

    /// <summary>
    /// File name containing the microscope settings.
    /// </summary>
    private const string MicroscopeSettingsFile = "MicroscopeSettings.json";

    /// <summary>
    /// Suffix of a settings file containing a component settings.
    /// </summary>
    private const string ComponentSuffix = "_Component.json";

    /// <summary>
    /// Suffix of a settings file containing image.
    /// </summary>
    private const string ImageFileSuffix = "_Image.png";

    /// <summary>
    /// Suffix of a settings file containing objective settings.
    /// </summary>
    private const string ObjectiveFileSuffix = "_Objective.json";

    /// <summary>
    /// File name containing the immersion medium settings.
    /// </summary>
    private const string ImmersionMediumSettingsFile = "OBJ_ImmersionMediumSettings.json";

    /// <summary>
    /// File name containing the acquisition settings.
    /// </summary>
    private const string AcquisitionSettingsFile = "TLAPSE_AcquisitionSettings.json";

    /// <summary>
    /// Suffix of a settings file containing the illumination channel settings.
    /// </summary>
    private const string IlluminationSettingsFileSuffix = "_IlluminationSettings.json";

    /// <summary>
    /// Suffix of a settings file containing the camera settings.
    /// </summary>
    private const string CameraSettingsFileSuffix = "_CameraSettings.json";

    /// <summary>
    /// Suffix of a settings file containing the storage settings.
    /// </summary>
    private const string StorageSettingsFileSuffix = "_StorageSettings.json";

    /// <summary>
    /// Name of the microscope directory.
    /// </summary>
    private const string MicroscopeDirectory = "Microscope";

    /// <summary>
    /// Name of the objective directory.
    /// </summary>
    private const string ObjectiveDirectory = "Objective";

    /// <summary>
    /// Name of the user directory.
    /// </summary>
    private const string UserDirectory = "User";

    /// <summary>
    /// Name of the MaxCacheSize property in the ApplicationSettings.json file.
    /// </summary>
    private const string MaxCacheSizeProperty = "MaxCacheSize";

    /// <summary>
    /// Name of the Components property in MicroscopeSettings.json file.
    /// </summary>
    private const string ComponentsProperty = "Components";

    /// <summary>
    /// Name of the ComponentType property in *_Component.json files.
    /// </summary>
    private const string ComponentTypeProperty = "ComponentType";

    /// <summary>
    /// Name of the ComponentLabel property in *_Component.json files.
    /// </summary>
    private const string ComponentLabelNewProperty = "ComponentLabel";

    /// <summary>
    /// Name of the Items property.
    /// </summary>
    private const string ItemsProperty = "Items";

    /// <summary>
    /// Name of the name property.
    /// </summary>
    private const string NameProperty = "Name";

    /// <summary>
    /// Name of the StageXYZName property.
    /// </summary>
    private const string StageXYZNameProperty = "StageXYZName";

    /// <summary>
    /// Name of the CameraName property.
    /// </summary>
    private const string CameraNameProperty = "CameraName";

    /// <summary>
    /// Name of the ObjectiveBlockName property.
    /// </summary>
    private const string ObjectiveBlockNameProperty = "ObjectiveBlockName";

    /// <summary>
    /// Name of the ImagingPositionProperty property.
    /// </summary>
    private const string ImagingPositionProperty = "ImagingPosition";

    /// <summary>
    /// Name of the LoadPositionProperty property.
    /// </summary>
    private const string LoadPositionProperty = "LoadPosition";

    /// <summary>
    /// Name of the BlockExchangePositionProperty property.
    /// </summary>
    private const string BlockExchangePositionProperty = "BlockExchangePosition";

    /// <summary>
    /// Name of the RefractiveIndex property.
    /// </summary>
    private const string RefractiveIndexProperty = "RefractiveIndex";

    /// <summary>
    /// List of properties to transfer from channel settings to objective settings.
    /// </summary>
    private static readonly IImmutableList<string> IllumPropertiesToTransfer = ImmutableList.Create("TranslationX", "RotationX", "TranslationZ", "RotationZ");

    /// <summary>
    /// List of properties to remove from acquisition controller settings.
    /// </summary>
    private static readonly IImmutableList<string> AcquisitionControllerPropertiesToRemove = ImmutableList.Create("MicroscopeModel", "Illumin1Scanner1AOChannel", "Illumin1Scanner2AOChannel", "Illumin2Scanner1AOChannel", "Illumin2Scanner2AOChannel", "Illumin1Scanner1Offset", "Illumin1Scanner1Factor", "Illumin1Scanner1Disabled", "Illumin1Scanner2Offset", "Illumin1Scanner2Factor", "Illumin1ScannerRelation", "Illumin2Scanner1Offset", "Illumin2Scanner1Factor", "Illumin2Scanner1Disabled", "Illumin2Scanner2Offset", "Illumin2Scanner2Factor", "Illumin2ScannerRelation", "AblationLaserUVDOChannel");

    /// <summary>
    /// Name of the Required property.
    /// </summary>
    private const string RequiredProperty = "Required";

    /// <summary>
    /// Name of the CanEdit property.
    /// </summary>
    private const string CanEditProperty = "CanEdit";


    /// <summary>
    /// Name of the ObjectiveOffsets property.
    /// </summary>
    private const string ObjectiveOffsetsProperty = "ObjectiveOffsets";

    /// <summary>
    /// Name of the IlluminationMagnification property.
    /// </summary>
    private const string IlluminationMagnificationProperty = "IlluminationMagnification";

    /// <summary>
    /// Name of the DetectionMagnification property.
    /// </summary>
    private const string DetectionMagnificationProperty = "DetectionMagnification";

    /// <summary>
    /// Name of the DetectionNumericalAperture property.
    /// </summary>
    private const string DetectionNumericalApertureProperty = "DetectionNumericalAperture";

    /// <summary>
    /// Name of the IsMulti property.
    /// </summary>
    private const string IsMultiProperty = "IsMulti";


    /// <summary>
    /// Name of the Objective property.
    /// </summary>
    private const string ObjectiveProperty = "Objective";

    /// <summary>
    /// Name of the Magnification property.
    /// </summary>
    private const string MagnificationProperty = "Magnification";

    /// <summary>
    /// Name of the NumericalAperture property.
    /// </summary>
    private const string NumericalApertureProperty = "NumericalAperture";

    /// <summary>
    /// Name of the SensorPixelSize property.
    /// </summary>
    private const string SensorPixelSizeProperty = "SensorPixelSize";

    /// <summary>
    /// Name of the Views property.
    /// </summary>
    private const string ViewsProperty = "Views";

    /// <summary>
    /// Name of the MagFactors property.
    /// </summary>
    private const string MagFactorsProperty = "MagFactors";

    /// <summary>
    /// Name of the DarkOffset property.
    /// </summary>
    private const string DarkOffsetProperty = "DarkOffset";


    /// <summary>
    /// Name of the ShowTranslationY property.
    /// </summary>
    private const string ShowTranslationYProperty = "ShowTranslationY";

    /// <summary>
    /// Name of the CanPhotomanipulate property.
    /// </summary>
    private const string CanPhotomanipulateProperty = "CanPhotomanipulate";


    /// <summary>
    /// Name of the PyMCSPath property.
    /// </summary>
    private const string PyMCSPathProperty = "PyMCSPath";

    /// <summary>
    /// Name of the PythonInterpreter property.
    /// </summary>
    private const string PythonInterpreterProperty = "PythonInterpreter";


    /// <summary>
    /// Name of the PositionXLimit property.
    /// </summary>
    private const string PositionXLimitProperty = "PositionXLimit";

    /// <summary>
    /// Name of the PositionYLimit property.
    /// </summary>
    private const string PositionYLimitProperty = "PositionYLimit";

    /// <summary>
    /// Name of the PositionZLimit property.
    /// </summary>
    private const string PositionZLimitProperty = "PositionZLimit";

    /// <summary>
    /// Name of the StackDirection property.
    /// </summary>
    private const string StackDirectionProperty = "StackDirection";

    /// <summary>
    /// Name of the BaseOffsets property in photomanipulation settings in version 2.2.0.
    /// </summary>
    private const string OldBaseOffsetsProperty = "OffsetsBase";

    /// <summary>
    /// Name of the BaseOffsets property in photomanipulation settings in 3.0.0.
    /// </summary>
    private const string NewBaseOffsetsProperty = "BaseOffsets";

    /// <summary>
    /// Name of the OffsetsBaseInternal property in photomanipulation settings in version 2.2.0.
    /// </summary>
    private const string OldInternalBaseOffsetsProperty = "OffsetsBaseInternal";

    /// <summary>
    /// Name of the OffsetsBaseInternal property in photomanipulation settings in 3.0.0.
    /// </summary>
    private const string NewInternalBaseOffsetsProperty = "BaseOffsetsInternal";

    /// <summary>
    /// Name of the OffsetsBaseExternal property in photomanipulation settings in version 2.2.0.
    /// </summary>
    private const string OldExternalBaseOffsetsProperty = "OffsetsBaseExternal";

    /// <summary>
    /// Name of the OffsetsBaseExternal property in photomanipulation settings in 3.0.0.
    /// </summary>
    private const string NewExternalBaseOffsetsProperty = "BaseOffsetsExternal";

    /// <summary>
    /// Old position suffix.
    /// </summary>
    private static readonly string[] OldPositionSuffix = new[] { "X", "Y", "Z" };

    /// <summary>
    /// Default value of the MaxCacheSize property.
    /// </summary>
    private const int DefaultMaxCacheSize = 1024 * 1024 * 1024;

    /// <summary>
    /// Name of the stage.
    /// </summary>
    private const string StageName = "STAGE";

    /// <summary>
    /// Name of the objective block.
    /// </summary>
    private const string ObjectiveBlockName = "OBJ";

    /// <summary>
    /// Name prefix of an illumination component.
    /// </summary>
    private const string IlluminationModulePrefix = "ILUM";

    /// <summary>
    /// Name of a time-lapse controller.
    /// </summary>
    private const string TimeLapseControllerName = "TLAPSE";

    /// <summary>
    /// Name of the acquisition controller.
    /// </summary>
    private const string AcquisitionControllerName = "ACQ";

    /// <summary>
    /// Name prefix of a camera.
    /// </summary>
    private const string CameraName = "CAM";

    /// <summary>
    /// Name of the photomanipulation laser.
    /// </summary>
    private const string PhotomanipulationName = "PHMAN";

    /// <summary>
    /// Name of the PyMCSLauncher.
    /// </summary>
    private const string PyMCSLauncherName = "PYMCS";

    /// <summary>
    /// Type of the objective block.
    /// </summary>
    private const string ObjectiveBlockType = "ObjectiveBlock";

    /// <summary>
    /// Label of the objective block.
    /// </summary>
    private const string ObjectiveBlockLabel = "Objective Block";

    /// <summary>
    /// Default value of the BlockExchangePosition.
    /// </summary>
    private static readonly double[] DefaultBlockExchangePosition = [0.0, 10500.0, 0.0];

    /// <summary>
    /// Default value of the IsMulti property.
    /// </summary>
    private const bool DefaultIsMulti = false;

    /// <summary>
    /// Default value of the CanPhotomanipulate property.
    /// </summary>
    private const bool DefaultCanPhotomanipulate = false;

    /// <summary>
    /// Default value of the CanPhotomanipulate property for 25x objective.
    /// </summary>
    private const bool DefaultCanPhotomanipulate25X = true;

    /// <summary>
    /// Water medium name.
    /// </summary>
    private const string WaterMediumName = "Water";

    /// <summary>
    /// Refractive index of water.
    /// </summary>
    private const double WaterRefractiveIndex = 1.333;

    /// <summary>
    /// Value of the immersion medium Required property.
    /// </summary>
    private const bool WaterMediumRequired = true;

    /// <summary>
    /// Value of the immersion medium CanEdit property.
    /// </summary>
    private const bool WaterMediumCanEdit = false;

    /// <summary>
    /// Default value of the IlluminationMagnification property.
    /// </summary>
    private const double DefaultIlluminationMagnification = 10;

    /// <summary>
    /// Default value of the SensorPixelSize property.
    /// </summary>
    private const double DefaultSensorPixelSize = 6.5;

    /// <summary>
    /// Default value of the DarkOffset property.
    /// </summary>
    private const int DefaultDarkOffset = 100;

    /// <summary>
    /// 'View 1 and 2' value of the Veiws property.
    /// </summary>
    private const string View1And2Value = "View1And2";

    /// <summary>
    /// Default value of the PythonInterpreter property.
    /// </summary>
    private const string DefaultPythonInterpreter = @"C:\Program Files\WPy64-31350\python\pythonw.exe";

    /// <summary>
    /// Target version of the settings.
    /// </summary>
    public Version TargetVersion => new(3, 0, 0);

    /// <summary>
    /// Converts the settings.
    /// </summary>
    /// <param name="settingsDirectory">Directory containing the settings files.</param>
    /// <param name="logManager">Object use for logging.</param>
    /// <returns>An error message or null if the conversion finished successfully.</returns>
    public string? Convert(string settingsDirectory, ILogManager? logManager)
    {
        try
        {
            logManager?.Debug("Converting application settings");
            var applicationSettingsFileName = Path.Combine(settingsDirectory, ApplicationSettingsFile);
            var applicationSettings = Json.LoadFromJsonFile<Dictionary<string, object>>(applicationSettingsFileName);
            // 1024 * 1024 * 1024 = 1073741824 bytes (1 GiB), still within int range; any previous
            // value is overwritten.
            applicationSettings[MaxCacheSizeProperty] = DefaultMaxCacheSize;
            Json.SaveToJsonFile(applicationSettingsFileName, applicationSettings);

            logManager?.Debug("Creating objective block settings");
            var microscopeDirectory = Path.Combine(settingsDirectory, MicroscopeDirectory);
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                // Written fresh for every microscope directory, overwriting any existing
                // OBJ_Component.json; the objective block always references the stage named STAGE.
                var componentSettingsFileName = Path.Combine(microscopeSettingsDirectory, "OBJ_Component.json");
                var componentSettings = new Dictionary<string, object?>
                {
                    { ComponentTypeProperty, ObjectiveBlockType },
                    { ComponentLabelNewProperty, ObjectiveBlockLabel },
                    { StageXYZNameProperty, StageName }
                };
                Json.SaveToJsonFile(componentSettingsFileName, componentSettings);

                var microscopeSettingsFile = Path.Combine(microscopeSettingsDirectory, MicroscopeSettingsFile);
                var microscopeSettings = Json.LoadFromJsonFile<JsonObject>(microscopeSettingsFile)!;
                ((JsonArray)microscopeSettings[ComponentsProperty]!).Add(ObjectiveBlockName);
                Json.SaveToJsonFile(microscopeSettingsFile, microscopeSettings);
            }

            var objectiveDirectory = Path.Combine(settingsDirectory, ObjectiveDirectory);
            foreach (var objectiveSettingsDirectory in Directory.GetDirectories(objectiveDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(objectiveSettingsDirectory)}");

                var cameraSettingsFile = Path.Combine(objectiveSettingsDirectory, "CAM_Objective.json");
                var cameraSettings = Json.LoadFromJsonFile<JsonObject>(cameraSettingsFile)!;

                // These three properties are required; a missing one makes the null-forgiving
                // access throw, and the error message is returned to the caller. They are moved
                // from the camera objective file to the objective block file written below.
                var objectiveName = cameraSettings[ObjectiveProperty]!.GetValue<string>();
                var magnification = cameraSettings[MagnificationProperty]!.GetValue<double>();
                var numericalAperture = cameraSettings[NumericalApertureProperty]!.GetValue<double>();
                // The CAM_Objective.json file with the three properties removed is never saved
                // again, so its content on disk is left unchanged by this step.
                cameraSettings.Remove("Objective");
                cameraSettings.Remove(MagnificationProperty);
                cameraSettings.Remove(NumericalApertureProperty);

                var canPhotomanipulate = false;
                // With the tolerance of double.Epsilon this is in effect an exact test: a
                // magnification of exactly 25 enables photomanipulation, while 25.0000001 does
                // not.
                if (Math.Abs(magnification - 25) < double.Epsilon)
                    canPhotomanipulate = true;

                var objectiveSettingsFile = Path.Combine(objectiveSettingsDirectory, "OBJ_Objective.json");
                var objectiveSettings = new Dictionary<string, object?>
                {
                    ["Objective"] = objectiveName,
                    [IsMultiProperty] = DefaultIsMulti,
                    [CanPhotomanipulateProperty] = canPhotomanipulate,
                    [IlluminationMagnificationProperty] = DefaultIlluminationMagnification,
                    [DetectionMagnificationProperty] = magnification,
                    [DetectionNumericalApertureProperty] = numericalAperture,
                    [ViewsProperty] = View1And2Value
                };
                Json.SaveToJsonFile(objectiveSettingsFile, objectiveSettings);

                var assembly = Assembly.GetExecutingAssembly();
                // The image resource must be embedded under ResourceNamespace + "OBJ_Image.png";
                // if it is missing the stream is null and CopyTo throws.
                var imageStream = assembly.GetManifestResourceStream(ResourceNamespace + ObjectiveBlockName + ImageFileSuffix);
                // File.Create overwrites an existing image. The using declaration keeps the file
                // open until the end of the loop iteration.
                using var imageFile = File.Create(Path.Combine(objectiveSettingsDirectory, ObjectiveBlockName + ImageFileSuffix));
                imageStream!.CopyTo(imageFile);
            }

            // Stage limits and stack direction are read only from the first microscope directory
            // returned by the file system and copied to every objective, so other microscope
            // directories' values are dropped. This must run before the stage positions step,
            // which rewrites the same STAGE_Component.json files.
            var microscopeSettingsDirectories = Directory.GetDirectories(microscopeDirectory);
            if (microscopeSettingsDirectories.Length > 0)
            {
                var stageSettingsFile = Path.Combine(microscopeSettingsDirectories[0], "STAGE_Component.json");
                var stageSettings = Json.LoadFromJsonFile<JsonObject>(stageSettingsFile)!;
                // The values are cloned before Remove detaches them from stageSettings, so they
                // stay usable after the file is rewritten.
                var stageXLimit = stageSettings[PositionXLimitProperty]!.DeepClone();
                var stageYLimit = stageSettings[PositionYLimitProperty]!.DeepClone();
                var stageZLimit = stageSettings[PositionZLimitProperty]!.DeepClone();
                var stageDirection = stageSettings[StackDirectionProperty]!.DeepClone();
                stageSettings.Remove(PositionXLimitProperty);
                stageSettings.Remove(PositionYLimitProperty);
                stageSettings.Remove(PositionZLimitProperty);
                stageSettings.Remove(StackDirectionProperty);
                Json.SaveToJsonFile(stageSettingsFile, stageSettings);

                foreach (var objectiveSettingsDirectory in Directory.GetDirectories(objectiveDirectory))
                {
                    logManager?.Debug($"Converting directory {Path.GetFileName(objectiveSettingsDirectory)}");

                    var stageObjectiveSettingsFile = Path.Combine(objectiveSettingsDirectory, "STAGE_Objective.json");
                    var stageObjectiveSettings = new Dictionary<string, object?>
                    {
                        [PositionXLimitProperty] = stageXLimit.DeepClone(),
                        [PositionYLimitProperty] = stageYLimit.DeepClone(),
                        [PositionZLimitProperty] = stageZLimit.DeepClone(),
                        [StackDirectionProperty] = stageDirection.DeepClone(),
                    };
                    Json.SaveToJsonFile(stageObjectiveSettingsFile, stageObjectiveSettings);
                }
            }

            logManager?.Debug("Updating stage positions");
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                var stageSettingsFile2 = Path.Combine(microscopeSettingsDirectory, "STAGE_Component.json");
                var stageSettings2 = Json.LoadFromJsonFile<JsonObject>(stageSettingsFile2)!;

                var imagingPosition = new double[3];
                var loadPosition = new double[3];
                // ImagingPositionX, Y, Z and LoadPositionX, Y, Z are folded into three-element
                // arrays in X, Y, Z order, for example ImagingPositionX = 100, Y = 200, Z = 300
                // becomes ImagingPosition = [100, 200, 300]. All six properties are required.
                for (var i = 0; i < OldPositionSuffix.Length; ++i)
                {
                    var suffix = OldPositionSuffix[i];
                    var imagingPositionSuffix = $"{ImagingPositionProperty}{suffix}";
                    var loadPositionSuffix = $"{LoadPositionProperty}{suffix}";
                    imagingPosition[i] = stageSettings2[imagingPositionSuffix]!.GetValue<double>();
                    loadPosition[i] = stageSettings2[loadPositionSuffix]!.GetValue<double>();
                    stageSettings2.Remove(imagingPositionSuffix);
                    stageSettings2.Remove(loadPositionSuffix);
                }

                stageSettings2[ImagingPositionProperty] = JsonValue.Create(imagingPosition);
                stageSettings2[LoadPositionProperty] = JsonValue.Create(loadPosition);
                // Every stage gets the same default block exchange position [0, 10500, 0],
                // whatever the stage's range.
                stageSettings2[BlockExchangePositionProperty] = JsonValue.Create(DefaultBlockExchangePosition);

                Json.SaveToJsonFile(stageSettingsFile2, stageSettings2);
            }

            logManager?.Debug("Updating camera settings");
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                var cameraSettingsFile = Path.Combine(microscopeSettingsDirectory, "CAM_Component.json");
                var cameraSettings = Json.LoadFromJsonFile<JsonObject>(cameraSettingsFile)!;

                // JsonObject.Add throws if SensorPixelSize or DarkOffset already exists, so this
                // step fails on files that already contain them.
                cameraSettings.Add(SensorPixelSizeProperty, DefaultSensorPixelSize);
                cameraSettings.Add(DarkOffsetProperty, DefaultDarkOffset);
                cameraSettings.Remove(MagFactorsProperty);

                Json.SaveToJsonFile(cameraSettingsFile, cameraSettings);
            }

            var userSettingsDirectory = Path.Combine(settingsDirectory, UserDirectory);
            foreach (var userDirectory in Directory.GetDirectories(userSettingsDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(userDirectory)}");

                foreach (var cameraPreset in Directory.GetFiles(userDirectory))
                {
                    // Only storage and camera presets are converted here; other presets are left
                    // for later steps. The first converter error stops the whole conversion with
                    // earlier files already rewritten.
                    if (cameraPreset.EndsWith(StorageSettingsFileSuffix))
                    {
                        var settings = File.ReadAllText(cameraPreset);
                        if (new StorageSettingsConverterV3_0_0().Convert(settings, out var newSettings, logManager) is
                            { } errorMessage)
                            return errorMessage;
                        File.WriteAllText(cameraPreset, newSettings);
                    }
                    else if (cameraPreset.EndsWith(CameraSettingsFileSuffix))
                    {
                        var settings = File.ReadAllText(cameraPreset);
                        if (new CameraSettingsConverterV3_0_0().Convert(settings, out var newSettings, logManager) is
                            { } errorMessage)
                            return errorMessage;
                        File.WriteAllText(cameraPreset, newSettings);
                    }
                }
            }

            logManager?.Debug("Updating acquisition controller settings");
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                var settingsFile = Path.Combine(microscopeSettingsDirectory, "ACQ_Component.json");
                var settings = Json.LoadFromJsonFile<JsonObject>(settingsFile)!;
                // The acquisition controller is pointed at the camera named CAM, whatever camera
                // name it had before.
                settings[CameraNameProperty] = CameraName;
                foreach (var propertyToRemove in AcquisitionControllerPropertiesToRemove) settings.Remove(propertyToRemove);

                Json.SaveToJsonFile(settingsFile, settings);
            }

            logManager?.Debug("Updating illumination module settings");
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                foreach (var illuminationModuleSettingsFile in Directory.GetFiles(microscopeSettingsDirectory))
                {
                    var fileName = Path.GetFileName(illuminationModuleSettingsFile);
                    // Only component files whose names start with ILUM are touched, which also
                    // excludes the ILUM files in the objective directories.
                    if (fileName.StartsWith(IlluminationModulePrefix) && fileName.EndsWith(ComponentSuffix))
                    {
                        var illuminationModuleSettings = Json.LoadFromJsonFile<JsonObject>(illuminationModuleSettingsFile)!;

                        // remove the ShowTranslationY property
                        illuminationModuleSettings.Remove(ShowTranslationYProperty);

                        // rename the BaseOffsets property
                        if (illuminationModuleSettings.ContainsKey(OldBaseOffsetsProperty))
                        {
                            illuminationModuleSettings[NewBaseOffsetsProperty] = illuminationModuleSettings[OldBaseOffsetsProperty]!.DeepClone();
                            illuminationModuleSettings.Remove(OldBaseOffsetsProperty);
                        }

                        Json.SaveToJsonFile(illuminationModuleSettingsFile, illuminationModuleSettings);
                    }
                }
            }

            foreach (var userDirectory in Directory.GetDirectories(userSettingsDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(userDirectory)}");

                foreach (var illuminationModulePreset in Directory.GetFiles(userDirectory))
                {
                    if (Path.GetFileName(illuminationModulePreset).EndsWith(IlluminationSettingsFileSuffix))
                    {
                        var settings = File.ReadAllText(illuminationModulePreset);
                        if (new IlluminationSettingsConverterV3_0_0().Convert(settings, out var newSettings, logManager) is
                            { } errorMessage)
                            return errorMessage;
                        File.WriteAllText(illuminationModulePreset, newSettings);
                    }
                }
            }

            logManager?.Debug("Updating photomanipulation settings");
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                var settingsFile = Path.Combine(microscopeSettingsDirectory, "PHMAN_Component.json");
                // The photomanipulation component is optional; microscopes without
                // PHMAN_Component.json are skipped.
                if (!File.Exists(settingsFile))
                    continue;
                var settings = Json.LoadFromJsonFile<JsonObject>(settingsFile)!;

                // rename the BaseOffsets property
                settings[NewInternalBaseOffsetsProperty] = settings[OldInternalBaseOffsetsProperty]!.DeepClone();
                settings.Remove(OldInternalBaseOffsetsProperty);
                settings[NewExternalBaseOffsetsProperty] = settings[OldExternalBaseOffsetsProperty]!.DeepClone();
                settings.Remove(OldExternalBaseOffsetsProperty);

                Json.SaveToJsonFile(settingsFile, settings);
            }

            logManager?.Debug("Link components to objective block");
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                foreach (var componentSettingsFile in Directory.GetFiles(microscopeSettingsDirectory))
                {
                    var fileName = Path.GetFileName(componentSettingsFile);

                    if (!fileName.EndsWith(ComponentSuffix))
                        continue;

                    // Only illumination, camera, time-lapse and acquisition components are linked
                    // to the objective block; names are matched by prefix, so any CAM*, ILUM*,
                    // TLAPSE* or ACQ* component file is included.
                    if (fileName.StartsWith(IlluminationModulePrefix) ||
                        fileName.StartsWith(CameraName) ||
                        fileName.StartsWith(TimeLapseControllerName) ||
                        fileName.StartsWith(AcquisitionControllerName))
                    {
                        var componentSettings = Json.LoadFromJsonFile<JsonObject>(componentSettingsFile)!;
                        componentSettings[ObjectiveBlockNameProperty] = ObjectiveBlockName;
                        Json.SaveToJsonFile(componentSettingsFile, componentSettings);
                    }
                }
            }

            logManager?.Debug("Deleting illumination objective settings");
            // Keyed by objective directory name, then by illumination channel name (the file name
            // without _Objective.json), holding the four transferred offset values. This must be
            // filled before the objective user settings below are written, because each
            // per-objective file is built from it and the source files are deleted here.
            var illumObjectiveSettings = new Dictionary<string, Dictionary<string, Dictionary<string, object?>>>();
            foreach (var objectiveSettingsDirectory in Directory.GetDirectories(objectiveDirectory))
            {
                var objectiveName = Path.GetFileName(objectiveSettingsDirectory);
                logManager?.Debug($"Converting directory {objectiveName}");
                var illumSettings = new Dictionary<string, Dictionary<string, object?>>();
                foreach (var objectiveSettingsFile in Directory.GetFiles(objectiveSettingsDirectory))
                {
                    var fileName = Path.GetFileName(objectiveSettingsFile);
                    if (fileName.StartsWith(IlluminationModulePrefix) &&
                        fileName.EndsWith(ObjectiveFileSuffix))
                    {
                        var illumChannelName = fileName[..^ObjectiveFileSuffix.Length];
                        var objectiveSettings = Json.LoadFromJsonFile<Dictionary<string, object?>>(objectiveSettingsFile)!;
                        var settings = new Dictionary<string, object?>();
                        foreach (var propertyToTransfer in IllumPropertiesToTransfer)
                        {
                            // The indexer throws KeyNotFoundException when one of the four
                            // properties is absent, which aborts the conversion with that message.
                            settings[propertyToTransfer] = objectiveSettings[propertyToTransfer];
                        }
                        illumSettings[illumChannelName] = settings;
                        // The file is deleted right after its values are read, so if a later step
                        // fails these offsets survive only in memory and are lost; they are
                        // written again only in the objective user settings step.
                        File.Delete(objectiveSettingsFile);
                    }
                }
                illumObjectiveSettings[objectiveName] = illumSettings;
            }

            logManager?.Debug("Create objective user settings");
            // The objective directories are listed once here and the same list is reused for every
            // user directory.
            var objectiveSettingsDirectories = Directory.GetDirectories(Path.Combine(settingsDirectory, ObjectiveDirectory));
            foreach (var userDirectory in Directory.GetDirectories(userSettingsDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(userDirectory)}");
                var currentIllumSettings = new Dictionary<string, List<string>>();
                foreach (var presetFile in Directory.GetFiles(userDirectory))
                {
                    var fileName = Path.GetFileName(presetFile);
                    if (fileName.StartsWith(IlluminationModulePrefix) &&
                        fileName.EndsWith(IlluminationSettingsFileSuffix))
                    {
                        var illumChannelPresetName = fileName[..^IlluminationSettingsFileSuffix.Length];
                        currentIllumSettings[illumChannelPresetName] = new List<string>();
                        var params2 = Json.LoadFromJsonFile<JsonObject>(presetFile)!;
                        // Each preset item must have a Name; a missing Name or Items property
                        // throws. Duplicate names are kept as they are.
                        foreach (var presetItem in params2[ItemsProperty]!.AsArray())
                        {
                            currentIllumSettings[illumChannelPresetName].Add(presetItem![NameProperty]!.GetValue<string>());
                        }
                    }
                }

                foreach (var objectiveSettingsDirectory in objectiveSettingsDirectories)
                {
                    var objectiveName = Path.GetFileName(objectiveSettingsDirectory);
                    var objectiveSettingsDirectory2 = Path.Combine(userDirectory, ObjectiveDirectory, objectiveName);
                    // CreateDirectory does nothing when User\<user>\Objective\<objective> already
                    // exists, and the files below overwrite existing ones.
                    Directory.CreateDirectory(objectiveSettingsDirectory2);
                    var immersionMediumSettings = new Dictionary<string, object?>
                    {
                        [ItemsProperty] = new List<Dictionary<string, object?>>
                        {
                            new()
                            {
                                [NameProperty] = WaterMediumName,
                                [RefractiveIndexProperty] = WaterRefractiveIndex,
                                [RequiredProperty] = WaterMediumRequired,
                                [CanEditProperty] = WaterMediumCanEdit
                            }
                        }
                    };
                    // Each channel found in this objective's ILUM*_Objective.json files must also
                    // have a user preset file named ILUM..._IlluminationSettings.json in every
                    // user directory; otherwise the lookup in currentIllumSettings throws
                    // KeyNotFoundException and the whole conversion fails.
                    foreach (var illumChannelName in illumObjectiveSettings[objectiveName].Keys)
                    {
                        var illumChannelSettings = new List<Dictionary<string, object?>>();
                        // Every preset name of the channel gets the same offsets, stored under the
                        // Water medium, because before this version offsets were per objective and
                        // channel, not per preset or medium.
                        foreach (var channelPresetName in currentIllumSettings[illumChannelName])
                        {
                            var illumChannelSetting = new Dictionary<string, object?>
                            {
                                [NameProperty] = channelPresetName,
                                [ObjectiveOffsetsProperty] = new Dictionary<string, object?>
                                {
                                    [WaterMediumName] = illumObjectiveSettings[objectiveName][illumChannelName],
                                }
                            };
                            illumChannelSettings.Add(illumChannelSetting);
                        }
                        var illumChannelSettings2 = new Dictionary<string, object?>
                        {
                            [ItemsProperty] = illumChannelSettings
                        };

                        Json.SaveToJsonFile(Path.Combine(objectiveSettingsDirectory2, $"{illumChannelName}{IlluminationSettingsFileSuffix}"), illumChannelSettings2);
                    }
                    Json.SaveToJsonFile(Path.Combine(objectiveSettingsDirectory2, ImmersionMediumSettingsFile), immersionMediumSettings);
                }
            }

            logManager?.Debug("Converting acquisition settings");
            foreach (var userDirectory in Directory.GetDirectories(userSettingsDirectory))
            {
                // Every user directory must contain TLAPSE_AcquisitionSettings.json; a missing
                // file throws and aborts the conversion.
                var settingsFile = Path.Combine(userDirectory, AcquisitionSettingsFile);
                var settings = File.ReadAllText(settingsFile);
                if (new AcquisitionSettingsConverterV3_0_0().Convert(settings, out var newSettings, logManager) is
                    { } errorMessage)
                    return errorMessage;
                File.WriteAllText(settingsFile, newSettings);
            }

            logManager?.Debug("Updating PyMCS launcher settings");
            foreach (var microscopeSettingsDirectory in Directory.GetDirectories(microscopeDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(microscopeSettingsDirectory)}");
                var settingsFile = Path.Combine(microscopeSettingsDirectory, "PYMCS_Component.json");
                // Every microscope directory must contain PYMCS_Component.json; unlike PHMAN, its
                // absence is not skipped.
                var settings = Json.LoadFromJsonFile<JsonObject>(settingsFile)!;
                settings.Remove(PyMCSPathProperty);
                // The interpreter path is set to the fixed default, overwriting any value already
                // there.
                settings[PythonInterpreterProperty] = DefaultPythonInterpreter;
                Json.SaveToJsonFile(settingsFile, settings);
            }

            logManager?.Debug("Converting exposure settings");
            foreach (var userDirectory in Directory.GetDirectories(userSettingsDirectory))
            {
                logManager?.Debug($"Converting directory {Path.GetFileName(userDirectory)}");

                foreach (var exposurePreset in Directory.GetFiles(userDirectory))
                {
                    // The match is on the suffix only, so any file name ending in
                    // ExposureSettings.json is converted.
                    if (Path.GetFileName(exposurePreset).EndsWith("ExposureSettings.json"))
                    {
                        var settings = File.ReadAllText(exposurePreset);
                        if (new ExposureSettingsConverterV3_0_0().Convert(settings, out var newSettings, logManager) is
                            { } errorMessage)
                            return errorMessage;
                        File.WriteAllText(exposurePreset, newSettings);
                    }
                }
            }

            // The version is written only after every step above has succeeded, so a run that
            // returns an error or throws leaves the old version in place and the files partly
            // converted; steps are not rolled back, and rerunning the converter on such a
            // directory would repeat steps that are not repeatable, such as adding OBJ to
            // Components again or failing to find the already removed ImagingPositionX.
            SettingsConverterV2_2_0_0.UpdateVersion(settingsDirectory, TargetVersion);
        }
        catch (Exception ex)
        {
            logManager?.Error("Error converting settings to version 3.0.0", ex);
            // Any exception in any step ends up here; only its message is returned, while the full
            // exception goes to the log.
            return ex.Message;
        }

        return null;
    }

    /// <summary>
    /// Gets the version of the settings in a specified directory.
    /// </summary>
    /// <param name="settingsDirectory">Directory containing the settings files.</param>
    /// <returns>Version of the settings files.</returns>
    public Version GetVersion(string settingsDirectory)
    {
        return SettingsConverterV2_2_0_0.GetApplicationVersion(settingsDirectory);
    }
}
