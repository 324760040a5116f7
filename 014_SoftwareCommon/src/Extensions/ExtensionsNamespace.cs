// Imported by AcquisitionController's IlluminationSettingsViewModel and Photomanipulation's RegionSettingsViewModel, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Extensions;

internal static class ExtensionsNamespace { }
