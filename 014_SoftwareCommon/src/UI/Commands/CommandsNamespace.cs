// Imported by IlluminationModuleComponent, which uses no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.UI.Commands;

internal static class CommandsNamespace { }
