// Imported by AcquisitionController's AcquisitionControllerViewModel, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Colections;

internal static class ColectionsNamespace { }
