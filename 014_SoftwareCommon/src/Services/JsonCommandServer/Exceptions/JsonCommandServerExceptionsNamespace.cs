// Imported by MicroscopeControl's SettingsConverterV3_0_0, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Services.JsonCommandServer.Exceptions;

internal static class JsonCommandServerExceptionsNamespace { }
