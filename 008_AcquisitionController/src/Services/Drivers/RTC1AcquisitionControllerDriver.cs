using AcquisitionController.Services.Devices.Models;
using AcquisitionController.Services.Drivers.Models.Settings;
using AcquisitionController.Services.Drivers.Services;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Utilities;
using SoftwareCommon.Services.LogManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace AcquisitionController.Services.Drivers
{
	/// <summary>
	/// Driver of acquisition controller based on RTC 1 board.
	/// </summary>
	class RTC1AcquisitionControllerDriver : IAcquisitionControllerDriver
	{
		/// <summary>
		/// RTC 1 acquisition controller driver settings.
		/// </summary>
		RTC1AcquisitionControllerDriverSettings settings = null!;

		/// <summary>
		/// TCP connection to the RTC 1 controller.
		/// </summary>
		TcpConnection connection = null!;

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
				return $"Configuration file of RTC 1 acquisition controller driver is not valid. {error}";
			}

			// Port is checked before the connection is built, since TcpConnection is only created
			// after every check passes.
			if (settings.Port < 0 || settings.Port > 65535) return $"Configuration file of RTC 1 acquisition controller driver is not valid. Port value must be between 0 and 65535.{error}";

			// One voltage entry per AO channel is required because Connect indexes AOVoltages by
			// channel up to AOCount.
			if (settings.AOVoltages.Count != settings.AOCount) return $"Configuration file of RTC 1 acquisition controller driver is not valid. Voltage of every AO channel must be specified.";

			// These names must match the ranges RTC1CommandGenerator accepts, or
			// SetVoltageRangeCommand throws during Connect.
			var rtc1AOVoltages = new List<string> {
				"0to5V", "0to10V", "-5to5V", "-10to10V"
			};

			foreach (var aoVoltage in settings.AOVoltages)
			{
				if (!rtc1AOVoltages.Contains(aoVoltage)) return $"Configuration file of RTC 1 acquisition controller driver is not valid. AO voltage setting '{aoVoltage}' is not valid.";
			}

			if (!IPAddress.TryParse(settings.IPAddress, out var iPAddress)) return $"Configuration file of RTC 1 acquisition controller driver is not valid. IP address '{settings.IPAddress}' is not valid.";

			connection = new TcpConnection(settings.IPAddress, settings.Port);

			return null;
		}

		/// <summary>
		/// Performs the acquisition.
		/// </summary>
		/// <param name="commands">Commands of the acquisition.</param>
		/// <returns>Error message if the acquisition fails to perform or null if it finishes successfully.</returns>
		public string? Acquire(AcquisitionCommands commands)
		{
			if (!IsConnected)
			{
				return "The acquisition controller device is not connected.";
			}

			var commandBytes = RTC1CommandGenerator.OutputCommand(commands, settings);
			// A failed send returns the error without disconnecting; only a bad or missing
			// response in ResponseOK drops the connection.
			if (!connection.Send(commandBytes))
			{
				return "Cannot send acquisition command to RTC 1 controller.";
			}

			var responseError = ResponseOK();
			if (responseError != null)
			{
				return responseError;
			}

			return null;
		}

		/// <summary>
		/// Connects to the device.
		/// </summary>
		/// <returns>Error message if device fails to connect.</returns>
		public string? Connect()
		{
			if (IsConnected)
			{
				return null;
			}

			if (!connection.Connect())
			{
				return $"Cannot connect to RTC 1 acquisition controller at IP address '{settings.IPAddress}'.";
			}

			// Each channel's range is set and acknowledged before IsConnected becomes true, so a
			// failure midway leaves the driver disconnected.
			for (byte aoChannel = 0; aoChannel < settings.AOCount; aoChannel++)
			{
				if (!connection.Send(RTC1CommandGenerator.SetVoltageRangeCommand(aoChannel, settings.AOVoltages[aoChannel])))
				{
					return $"Cannot send AO channel {aoChannel} voltage range command to RTC 1 controller.";
				}

				var responseError = ResponseOK();
				if (responseError != null)
				{
					return responseError;
				}
			}

			IsConnected = true;

			return null;
		}

		/// <summary>
		/// Disconnects from the device.
		/// </summary>
		public string? Disconnect()
		{
			connection.Disconnect();

			IsConnected = false;

			return null;
		}

		/// <summary>
		/// Pings the device.
		/// </summary>
		/// <returns>Error message if ping fails or null if succeeds.</returns>
		public string? Ping()
		{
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
			if (!IsConnected)
			{
				return "The acquisition controller device is not connected.";
			}

			return null;
		}

		/// <summary>
		/// Reads a two-byte "OK" reply within 2000 ms; on any receive or content error the finally
		/// block disconnects and clears IsConnected.
		/// </summary>
		private string? ResponseOK()
		{
			string? receiveError = null;

			try
			{
				byte[] responseBytes = new byte[2];
				receiveError = connection.Receive(responseBytes, 2000);
				if (receiveError != null) return receiveError;

				if (responseBytes[0] != (byte)'O' || responseBytes[1] != (byte)'K')
				{
					receiveError = "OK response not received from RTC 1 controller.";
					return receiveError;
				}
			}
			finally
			{
				if (receiveError != null)
				{
					connection.Disconnect();
					IsConnected = false;
				}
			}

			return null;
		}

	}
}
