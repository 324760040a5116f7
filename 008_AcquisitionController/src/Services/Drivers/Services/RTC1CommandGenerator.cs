using AcquisitionController.Services.Devices.Models;
using AcquisitionController.Services.Drivers.Models.Settings;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace AcquisitionController.Services.Drivers.Services
{
	/// <summary>
	/// Generates commands to control RTC 1 board.
	/// </summary>
	static class RTC1CommandGenerator
	{
		/// <summary>
		/// Voltage range values available.
		/// </summary>
		private static readonly IImmutableList<string> Voltages
			= ImmutableList.Create("0to5V", "0to10V", "-5to5V", "-10to10V");

		/// <summary>
		/// Voltage range by voltage text.
		/// </summary>
		private readonly static IImmutableDictionary<string, int> VoltageRanges
			= new Dictionary<string, int> { { Voltages[0], 5 }, { Voltages[1], 10 }, { Voltages[2], 5 }, { Voltages[3], 10 }
			}.ToImmutableDictionary();

		/// <summary>
		/// Period of one tick of the device controller.
		/// </summary>
		private const int TickDuration = 5;

		/// <summary>
		/// Max AO channels of the board.
		/// </summary>
		private const int MaxAOChannels = 12;
		
		/// <summary>
		/// Max DO channels of the board.
		/// </summary>
		private const int MaxDOChannels = 12;

		/// <summary>
		/// Generates a command to set AO voltage range.
		/// </summary>
		/// <param name="channel">AO channel number.</param>
		/// <param name="voltageRange">Voltage range.</param>
		/// <returns>RCAR set AO voltage range command.</returns>
		/// <exception cref="ArgumentException">If channel number or voltage range value are not valid.</exception>
		public static byte[] SetVoltageRangeCommand(byte channel, string voltageRange)
		{
			// Channels 0 to 11 are valid; 12 and above throw.
			if (channel >= MaxAOChannels)
			{
				throw new ArgumentException($"Channel number '{channel}' is not valid. Channel number must be between 0 and {MaxAOChannels}.");
			}

			var voltageIndex = Voltages.IndexOf(voltageRange);
			if (voltageIndex == -1)
			{
				throw new ArgumentException($"Voltage range '{voltageRange}' is not valid.");
			}

			var commandBytesList = new List<byte[]>();

			commandBytesList.Add(Encoding.ASCII.GetBytes("RCAR"));
			// The size counts the bytes after this field: 'A', channel, range index and a zero
			// byte, four in total.
			commandBytesList.Add(BitConverter.GetBytes(4U)); // Command size
			commandBytesList.Add(Encoding.ASCII.GetBytes("A"));
			commandBytesList.Add([channel, (byte)voltageIndex, 0]);

			var commandBytes = new byte[commandBytesList.Sum(x => x.Length)];
			var counter = 0;
			foreach (var bytes in commandBytesList)
			{
				Buffer.BlockCopy(bytes, 0, commandBytes, counter, bytes.Length);
				counter += bytes.Length;
			}

			return commandBytes;
		}

		/// <summary>
		/// Generates a command to perform an acquisition.
		/// </summary>
		/// <param name="commands">Acquisition commands.</param>
		/// <returns>The command to execute in the device.</returns>
		public static byte[] OutputCommand(AcquisitionCommands commands, RTC1AcquisitionControllerDriverSettings settings)
		{
			var commandBytesList = new List<byte[]>();

			commandBytesList.Add(Encoding.ASCII.GetBytes("RCDA"));
			commandBytesList.Add(BitConverter.GetBytes(0U)); // Total command size will be updated at the end

			// Cloned so that padding missing channels below does not change the caller's commands.
			commands = (AcquisitionCommands)commands.Clone();
			var acquisitionDurationMS = commands.GetDuration();

			// Complete commands to finish at the same time
			for (byte i=0; i<MaxAOChannels; i++)
			{
				if (!commands.AO.ContainsKey(i))
				{
					commands.AddAOCommand(i, acquisitionDurationMS, 0.0d, 0.0d);
				}
			}

			// Complete commands to finish at the same time
			for (byte i = 0; i < MaxDOChannels; i++)
			{
				if (!commands.DO.ContainsKey(i))
				{
					commands.AddDOCommand(i, acquisitionDurationMS, false);
				}
			}

			// AO commands
			for (byte aoChannel=0; aoChannel<MaxAOChannels; aoChannel++)
			{
				var aoCommands = commands.AO[aoChannel];
				// Channels 0 to 11 are always encoded, so settings must list a voltage and offset
				// flag for all 12, whatever AOCount says.
				var aoMaxVoltage = VoltageRanges[settings.AOVoltages[aoChannel]];
				var aoIsUnipolar = !settings.AOVoltages[aoChannel].StartsWith("-");
				var aoOffsetEncoding = settings.AOOffsetEncoding[aoChannel];

				commandBytesList.Add(Encoding.ASCII.GetBytes("A"));
				commandBytesList.Add([aoChannel]);

				commandBytesList.Add(BitConverter.GetBytes((ushort)aoCommands.Count));

				foreach (var command in aoCommands)
				{
					if (aoIsUnipolar)
					{
						// Unipolar scaling maps 0 to max onto 0 to 65535; at 0to10V, 5 V gives
						// 32767. Durations are divided by the 5 ms tick, so a 12 ms step becomes 2
						// ticks.
						AddAOCommand(commandBytesList, command.Duration / TickDuration,
							(ushort)(65_535.0 * command.StartVoltage / aoMaxVoltage),
							(int)(4_294_967_295 * command.VoltageDerivative / aoMaxVoltage * TickDuration));
					}
					else if (aoOffsetEncoding)
					{
						// Offset encoding shifts bipolar values so that 0 V becomes 32768; at
						// -5to5V, 2.5 V gives about 49151.
						AddAOCommand(commandBytesList, command.Duration / TickDuration,
							(ushort)(32_767.0 * command.StartVoltage / aoMaxVoltage + 32_768.0),
							(int)(2_147_483_647 * command.VoltageDerivative / aoMaxVoltage * TickDuration));
					}
					else
					{
						// Two's-complement bipolar: at -10to10V, -5 V gives -16383.
						AddAOCommand(commandBytesList, command.Duration / TickDuration,
							(short)(32_767.0 * command.StartVoltage / aoMaxVoltage),
							(int)(2_147_483_647 * command.VoltageDerivative / aoMaxVoltage * TickDuration));
					}
				}
			}

			// DO commands
			for (byte doChannel = 0; doChannel < MaxDOChannels; doChannel++)
			{
				var doCommands = commands.DO[doChannel];

				commandBytesList.Add(Encoding.ASCII.GetBytes("D"));
				commandBytesList.Add([doChannel]);

				commandBytesList.Add(BitConverter.GetBytes((ushort)doCommands.Count));

				foreach (var command in doCommands)
				{
					AddDOCommand(commandBytesList, command.Duration / TickDuration, command.Value);
				}
			}

			// Calculate total command size and update the 4 bytes at index 1 (index 0 corresponds to "RCDA" ascii text)
			var totalCommandLength = commandBytesList.Sum(x => x.Length);
			// The stored size excludes the 8-byte header of "RCDA" and the size field itself.
			commandBytesList[1] = BitConverter.GetBytes((uint)(totalCommandLength - 8));

			var commandBytes = new byte[totalCommandLength];
			var counter = 0;
			foreach (var bytes in commandBytesList)
			{
				Buffer.BlockCopy(bytes, 0, commandBytes, counter, bytes.Length);
				counter += bytes.Length;
			}

			return commandBytes;
		}

		/// <summary>
		/// Adds an AO command to the list.
		/// </summary>
		/// <param name="command">Commands list to add the command to.</param>
		/// <param name="tickCount">Duration in ticks until the command is finished.</param>
		/// <param name="startVoltage">Voltage to start at.</param>
		/// <param name="voltageDerivative">Voltage derivative.</param>
		private static void AddAOCommand(List<byte[]> command, int tickCount, short startVoltage, int voltageDerivative)
		{
			// Tick counts above 65535 wrap when cast to ushort.
			command.Add(BitConverter.GetBytes((ushort)tickCount));
			command.Add(BitConverter.GetBytes(startVoltage));
			command.Add(BitConverter.GetBytes(voltageDerivative));
		}
		
		/// <summary>
		/// Adds an AO command to the list.
		/// </summary>
		/// <param name="command">Commands list to add the command to.</param>
		/// <param name="tickCount">Duration in ticks until the command is finished.</param>
		/// <param name="startVoltage">Voltage to start at.</param>
		/// <param name="voltageDerivative">Voltage derivative.</param>
		private static void AddAOCommand(List<byte[]> command, int tickCount, ushort startVoltage, int voltageDerivative)
		{
			command.Add(BitConverter.GetBytes((ushort)tickCount));
			command.Add(BitConverter.GetBytes(startVoltage));
			command.Add(BitConverter.GetBytes(voltageDerivative));
		}

		/// <summary>
		/// Adds a DO command to the list.
		/// </summary>
		/// <param name="command">Commands list to add the command to.</param>
		/// <param name="tickCount">Duration in ticks until the command is finished.</param>
		/// <param name="value">If true DO channel is set to high and low if the signal is false.</param>
		private static void AddDOCommand(List<byte[]> command, int tickCount, bool value)
		{
			command.Add(BitConverter.GetBytes((ushort)tickCount));
			command.Add(new byte[] { (byte)(value ? 1 : 0), 0 });
		}
	}
}
