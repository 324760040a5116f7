// Imported by AcquisitionController's Models/AcquisitionParametersILM2, which use no type from it; a namespace of a referenced assembly exists only through a type it holds.
namespace SoftwareCommon.Devices.ViewModel;

internal static class ViewModelNamespace { }
