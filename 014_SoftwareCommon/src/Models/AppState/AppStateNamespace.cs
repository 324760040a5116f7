// Imported by 004_MicroscopeCommon, which uses no type from it yet: one type so the namespace exists for other assemblies.
namespace SoftwareCommon.Models.AppState;

internal static class AppStateNamespace { }
