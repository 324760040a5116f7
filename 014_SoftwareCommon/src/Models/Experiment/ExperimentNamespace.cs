// Imported by Camera's AcquisitionParameters, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Models.Experiment;

internal static class ExperimentNamespace { }
