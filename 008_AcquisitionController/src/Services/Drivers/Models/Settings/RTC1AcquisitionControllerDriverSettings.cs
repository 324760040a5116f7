using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Services.ViewModels;
using System.Collections.Generic;

namespace AcquisitionController.Services.Drivers.Models.Settings
{
	/// <summary>
	/// RTC 1 acquisition controller driver settings.
	/// </summary>
	/// <remarks>Creates a new instance of RTC1AcquisitionControllerDriverSettings.</remarks>
	class RTC1AcquisitionControllerDriverSettings() : BaseDriverSettings<RTC1AcquisitionControllerDriver>
	{
		/// <summary>
		/// Device IP address.
		/// </summary>
		public required string IPAddress { get; init; }

		/// <summary>
		/// Device port.
		/// </summary>
		public required int Port { get; init; }

		/// <summary>
		/// Number of AO channels in the device.
		/// </summary>
		public required int AOCount { get; init; }
		
		/// <summary>
		/// List of AO voltages.
		/// </summary>
		public required List<string> AOVoltages { get; init; }
		
		/// <summary>
		/// List of AO offset encodings (only for bipolar voltages).
		/// </summary>
		public required List<bool> AOOffsetEncoding { get; init; }
		
		/// <summary>
		/// Number of DO channels in the device.
		/// </summary>
		public required int DOCount { get; init; }
	}
}
