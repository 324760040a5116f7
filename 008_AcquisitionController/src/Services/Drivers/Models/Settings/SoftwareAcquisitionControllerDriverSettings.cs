using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Services.ViewModels;

namespace AcquisitionController.Services.Drivers.Models.Settings
{
	/// <summary>
	/// Software acquisition controller driver settings.
	/// </summary>
	/// <remarks>Creates a new instance of SoftwareAcquisitionControllerDriverSettings.</remarks>
	class SoftwareAcquisitionControllerDriverSettings() : BaseDriverSettings<SoftwareAcquisitionControllerDriver>
	{
		/// <summary>
		/// Delay in milliseconds that the device controller will wait before executing a command.
		/// </summary>
		public required int Delay { get; init; }
	}
}
