// Imported by AcquisitionController's IlluminationSettingsViewModel and SoftwareAcquisitionControllerDriverSettings, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Services.ViewModels;

internal static class ViewModelsNamespace { }
