using AcquisitionController.Services.Devices.Models;
using AcquisitionController.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using System.Linq;
using System.Threading;

namespace AcquisitionController.Services.Drivers
{
	/// <summary>
	/// Software driver of acquisition controller.
	/// </summary>
	class SoftwareAcquisitionControllerDriver : IAcquisitionControllerDriver
	{
		/// <summary>
		/// Software acquisition controller driver settings.
		/// </summary>
		SoftwareAcquisitionControllerDriverSettings settings = null!;

		/// <summary>
		/// Indicates connection to the device.
		/// </summary>
		public bool IsConnected { get; private set; }

		/// <summary>
		/// Initializes the driver.
		/// </summary>
		/// <param name="name">Name of the driver.</param>
		/// <param name="services">Microscope application services provider.</param>
		/// <returns>Error message if driver fails to initialize or null if initialization finishes successfully.</returns>
		public string? Initialize(string name, MicroscopeAppServices services)
		{
			var error = services.SettingsManager.LoadDriverSettings(name, out settings!);
			if (error != null)
			{
				return $"Configuration file of software acquisition controller driver is not valid. {error}";
			}

			return null;
		}

		/// <summary>
		/// Performs the acquisition.
		/// </summary>
		/// <param name="commands">Commands of the acquisition.</param>
		/// <returns>Error message if the acquisition fails to perform or null if it finishes successfully.</returns>
		public string? Acquire(AcquisitionCommands commands)
		{
			// The configured delay runs before the connection check, so a disconnected call still
			// waits Delay milliseconds.
			if (settings.Delay != 0)
			{
				Thread.Sleep(settings.Delay);
			}

			if (!IsConnected)
			{
				return "The acquisition controller device is not connected.";
			}

			return null;
		}

		/// <summary>
		/// Connects to the device.
		/// </summary>
		public string? Connect()
		{
			if (settings.Delay != 0)
			{
				Thread.Sleep(settings.Delay);
			}

			// Connect always succeeds; there is no device to reach.
			IsConnected = true;

			return null;
		}

		/// <summary>
		/// Disconnects from the device.
		/// </summary>
		public string? Disconnect()
		{
			if (settings.Delay != 0)
			{
				Thread.Sleep(settings.Delay);
			}

			IsConnected = false;

			return null;
		}

		/// <summary>
		/// Pings the device.
		/// </summary>
		/// <returns>Error message if ping fails or null if succeeds.</returns>
		public string? Ping()
		{
			if (settings.Delay != 0)
			{
				Thread.Sleep(settings.Delay);
			}

			if (!IsConnected)
			{
				return "The acquisition controller device is not connected.";
			}

			return null;
		}

		/// <summary>
		/// Updates the state of the device.
		/// </summary>
		/// <returns>Error message if update fails or null if update is performed successfully.</returns>
		public string? Update()
		{
			// Unlike the other operations, Update does not apply the delay.
			if (!IsConnected)
			{
				return "The acquisition controller device is not connected.";
			}

			return null;
		}
	}
}
