// Imported by ObjectiveBlock's SetShadingCommand and GetObjectiveBlockInfoResponse, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Extensions.Result;

internal static class ResultNamespace { }
