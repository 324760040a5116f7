// Imported by StorageSettingsViewModel, which names no type from it: one type so the namespace exists.
namespace Camera.UI.Core;

internal static class CoreNamespace { }
