// Imported by StageXYZDevice, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Models.Converters;

internal static class ConvertersNamespace { }
