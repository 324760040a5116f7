/*
 * Collects timed analog and digital output commands for each byte channel, keeping every channel
 * as an ordered list of steps. Each add checks that the duration is a whole number of ticks,
 * merges the step into the previous one when the output stays the same, and splits constant steps
 * longer than the maximum. Validate should pass before GetDuration is trusted, and Clone copies
 * the lists with the same limits.
 */
namespace AcquisitionController.Services.Devices.Models;

public class AcquisitionCommands : ICloneable
{
	/// <summary>
	/// Builds a new dictionary on every read, so callers cannot add or remove channels through it.
	/// </summary>
	public IReadOnlyDictionary<byte, IReadOnlyList<AcquisitionAOCommand>> AO => _ao.ToDictionary(x => x.Key, x => (IReadOnlyList<AcquisitionAOCommand>)x.Value);
	public IReadOnlyDictionary<byte, IReadOnlyList<AcquisitionDOCommand>> DO => _do.ToDictionary(x => x.Key, x => (IReadOnlyList<AcquisitionDOCommand>)x.Value);

	private readonly Dictionary<byte, List<AcquisitionAOCommand>> _ao = new();
	private readonly Dictionary<byte, List<AcquisitionDOCommand>> _do = new();

	private readonly int _tickDuration;
	private readonly int _maxCommandDuration;

	/// <summary>
	/// Both limits must be positive, because a zero tick would make the modulo checks in the add
	/// methods divide by zero.
	/// </summary>
	public AcquisitionCommands(int tickDuration, int maxCommandDuration)
	{
		if (tickDuration <= 0)
		{
			throw new ArgumentException("Tick duration must be positive.", nameof(tickDuration));
		}

		if (maxCommandDuration <= 0)
		{
			throw new ArgumentException("Max command duration must be positive.", nameof(maxCommandDuration));
		}

		_tickDuration = tickDuration;
		_maxCommandDuration = maxCommandDuration;
	}

	public void AddAOCommand(byte channel, int duration, double startVoltage, double voltageDerivative = 0)
	{
		if (!_ao.ContainsKey(channel))
		{
			_ao[channel] = new List<AcquisitionAOCommand>();
		}

		// For example, with a tick of 10, a duration of 25 throws, while 30 or 0 passes.
		if (duration % _tickDuration != 0)
		{
			throw new ArgumentException($"Duration of the instruction must be a multiple of {_tickDuration} microseconds.", nameof(duration));
		}

		var lastInstruction = _ao[channel].LastOrDefault();
		// Two steps merge only when both are constant at the same voltage, so a ramp on either
		// side always starts a new entry.
		if (lastInstruction != null && lastInstruction.VoltageDerivative == 0.0 && voltageDerivative == 0.0 && lastInstruction.StartVoltage == startVoltage)
		{
			_ao[channel][^1] = lastInstruction with { Duration = lastInstruction.Duration + duration };
		}
		else
		{
			_ao[channel].Add(new AcquisitionAOCommand(duration, startVoltage, voltageDerivative));
		}

		if (voltageDerivative == 0)
		{
			// For example, with a tick of 10 and a maximum of 100, two constant steps of 60 at 2.0
			// merge to 120, and this loop turns that into 100 followed by 20; a longer remainder
			// keeps splitting.
			while (_ao[channel][^1].Duration > _maxCommandDuration)
			{
				var remainder = _ao[channel][^1].Duration - _maxCommandDuration;
				_ao[channel][^1] = _ao[channel][^1] with { Duration = _maxCommandDuration };
				_ao[channel].Add(new AcquisitionAOCommand(remainder, startVoltage, voltageDerivative));
			}
		}
		else if (_ao[channel][^1].Duration > _maxCommandDuration)
		{
			// A ramp cannot be split, and ramps never merge, so the last entry is the one just
			// appended; it is dropped before throwing, which leaves the earlier entries unchanged.
			_ao[channel].RemoveAt(_ao[channel].Count - 1);
			throw new ArgumentException($"Duration of the instruction cannot exceed {_maxCommandDuration} microseconds.", nameof(duration));
		}
	}

	/// <summary>
	/// Routes each command through AddAOCommand so that merging, splitting and the checks all
	/// apply; if one command throws, the commands before it stay added.
	/// </summary>
	public void AddAOCommands(byte channel, IEnumerable<AcquisitionAOCommand> commands)
	{
		foreach (var command in commands)
		{
			AddAOCommand(channel, command.Duration, command.StartVoltage, command.VoltageDerivative);
		}
	}

	public void AddDOCommand(byte channel, int duration, bool value)
	{
		if (!_do.ContainsKey(channel))
		{
			_do[channel] = new List<AcquisitionDOCommand>();
		}

		if (duration % _tickDuration != 0)
		{
			throw new ArgumentException($"Duration of the instruction must be a multiple of {_tickDuration} microseconds.", nameof(duration));
		}

		var lastInstruction = _do[channel].LastOrDefault();
		// Consecutive steps with the same level merge, and the loop below then splits any step
		// over the maximum, as it does for constant analog steps.
		if (lastInstruction != null && lastInstruction.Value == value)
		{
			_do[channel][^1] = lastInstruction with { Duration = lastInstruction.Duration + duration };
		}
		else
		{
			_do[channel].Add(new AcquisitionDOCommand(duration, value));
		}

		while (_do[channel][^1].Duration > _maxCommandDuration)
		{
			var remainder = _do[channel][^1].Duration - _maxCommandDuration;
			_do[channel][^1] = _do[channel][^1] with { Duration = _maxCommandDuration };
			_do[channel].Add(new AcquisitionDOCommand(remainder, value));
		}
	}

	public void AddDOCommands(byte channel, IEnumerable<AcquisitionDOCommand> commands)
	{
		foreach (var command in commands)
		{
			AddDOCommand(channel, command.Duration, command.Value);
		}
	}

	public int GetDuration()
	{
		// Returns the total of whichever channel the dictionary yields first, checking analog
		// before digital; this equals the total of every channel only after Validate has returned
		// null.
		if (_ao.Count > 0)
		{
			return _ao.Values.First().Sum(x => x.Duration);
		}

		if (_do.Count > 0)
		{
			return _do.Values.First().Sum(x => x.Duration);
		}

		return 0;
	}

	public string? Validate()
	{
		// A value of -1 means no channel has been seen yet; the first channel's total becomes the
		// reference that every other analog and digital channel must equal.
		var totalDuration = -1;
		foreach (var kvp in _ao)
		{
			var duration = kvp.Value.Sum(x => x.Duration);
			if (totalDuration == -1)
			{
				totalDuration = duration;
			}
			else if (totalDuration != duration)
			{
				return "All channels must have the same duration.";
			}
		}

		foreach (var kvp in _do)
		{
			var duration = kvp.Value.Sum(x => x.Duration);
			if (totalDuration == -1)
			{
				totalDuration = duration;
			}
			else if (totalDuration != duration)
			{
				return "All channels must have the same duration.";
			}
		}

		if (totalDuration == -1)
		{
			return "At least one channel must have instructions.";
		}

		return null;
	}

	public object Clone()
	{
		var clone = new AcquisitionCommands(_tickDuration, _maxCommandDuration);
		foreach (var kvp in _ao)
		{
			// ToList gives the clone its own lists, so adding steps to one object never changes
			// the other; the command records themselves are shared.
			clone._ao[kvp.Key] = kvp.Value.ToList();
		}

		foreach (var kvp in _do)
		{
			clone._do[kvp.Key] = kvp.Value.ToList();
		}

		return clone;
	}
}
