// Imported by IlluminationModuleDevice, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon;

internal static class SoftwareCommonNamespace { }
