// Imported by StageXYZ's StageXYZViewModel and ZStackSettingsViewModel, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Serializer;

internal static class SerializerNamespace { }
