/*
 * Drives a filter wheel over a serial port with a text protocol taken from settings, letting
 * several driver instances share one opened port. Initialize loads settings. Connect finds the
 * port by name or by VID/PID/SN detection and either opens it or joins an existing entry in a
 * static, reference-counted table; Disconnect closes the port when its last user leaves. Move and
 * GetPosition lock the shared port, write a command, then read an optional echo and the reply byte
 * by byte into a per-instance buffer under an overall deadline. Move confirms each move by reading
 * the position back, and any exception during a command disconnects the instance.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using FilterWheel.Services.Drivers.Models;
using FilterWheel.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Services.LogManager;

namespace FilterWheel.Services.Drivers;

/// <summary>
/// Driver for filter wheel devices connected via serial port (COM port).
/// </summary>
internal class SerialFilterWheelDriver : IFilterWheelDriver
{
    /// <summary>
    /// This is the per-Read port timeout in milliseconds. It is kept short so ReadByte can loop and
    /// recheck the overall settings deadline between attempts.
    /// </summary>
    private const int SerialPortReadTimeout = 100;
    /// <summary>
    /// Holds the echo plus the reply for one command; ReadByte returns an error once it is full.
    /// </summary>
    private const int ReadBufferSize = 1024;
    /// <summary>
    /// Move verifies each move with GetPosition and resends the command up to this many times.
    /// </summary>
    private const int AttemptsToMoveToPosition = 3;
    
    /// <summary>
    /// Open ports are keyed by COM name and shared by all driver instances in the process; each
    /// context counts the connected drivers that use it.
    /// </summary>
    private static readonly Dictionary<string, SerialPortContext> _sharedSerialPorts = new Dictionary<string, SerialPortContext>();
    private static readonly object _sharedSerialPortsLock = new object();

    private ILogManager _logManager = null!;
    private SerialFilterWheelDriverSettings _settings = null!;
    /// <summary>
    /// Non-null only after a successful Connect. Disconnect relies on null to skip touching the
    /// shared count.
    /// </summary>
    private string? _comPortName;
    
    /// <summary>
    /// Bytes read for the current command, used to match the echo and reply and for hex dumps in
    /// logs. The count is reset to zero at the start of each command.
    /// </summary>
    private readonly byte[] _readBuffer = new byte[ReadBufferSize];
    private int _readBufferSize;

    /// <inheritdoc />
    public bool IsConnected { get; private set; }

    /// <inheritdoc />
    public string? Initialize(string name, MicroscopeAppServices services)
    {
        // Initialize must run before Connect, since Connect and the command methods read _settings
        // and _logManager.
        string? errorMessage = services.SettingsManager.LoadDriverSettings(name, out _settings);
        if (errorMessage != null)
        {
            return "Configuration file of serial filter wheel driver is not valid. " + errorMessage;
        }

        _logManager = services.LogManager;
        
        return null;
    }

    /// <inheritdoc />
    public string? Connect()
    {
        if (IsConnected)
        {
            return null;
        }

        string? errorMessage = null;
        // An explicit COM name skips VID/PID/SN detection.
        if (_settings.COM != null)
        {
            _comPortName = _settings.COM;
        }
        else
        {
            errorMessage = DetectSerialPort(_settings.VIDs, _settings.PIDs, _settings.SNs, out _comPortName);
        }

        if (errorMessage != null)
        {
            _comPortName = null;
            return "Cannot connect to serial filter wheel. " + errorMessage;
        }

        lock (_sharedSerialPortsLock)
        {
            // The first driver to use a port creates and opens it with 8 data bits, no parity and
            // one stop bit; later drivers reuse the same SerialPort.
            if (!_sharedSerialPorts.TryGetValue(_comPortName!, out SerialPortContext? serialPortContext))
            {
                serialPortContext = new SerialPortContext
                {
                    SerialPort = new SerialPort(
                        _comPortName,
                        _settings.BaudRate,
                        Parity.None,
                        8,
                        StopBits.One
                    )
                    {
                        ReadTimeout = SerialPortReadTimeout
                    },
                    ConnectedCount = 0
                };
                try
                {
                    serialPortContext.SerialPort.Open();
                    // Drops bytes received before anyone sent a command.
                    serialPortContext.SerialPort.DiscardInBuffer();
                }
                catch (UnauthorizedAccessException)
                {
                    // On a failed Open the context is never stored and _comPortName is cleared, so
                    // a later Disconnect leaves shared counts alone.
                    errorMessage = "Cannot connect to serial filter wheel. Port " + _comPortName + " is opened by another application.";
                    _comPortName = null;
                    return errorMessage;
                }
                catch (IOException exc)
                {
                    _logManager.Error(
                        "Filter wheel driver: Cannot open serial port " + _comPortName + ".",
                        exc);
                    errorMessage = "Cannot connect to serial filter wheel. Cannot open port " + _comPortName + ".";
                    _comPortName = null;
                    return errorMessage;
                }
                _sharedSerialPorts[_comPortName!] = serialPortContext;
            }
            lock (serialPortContext.ObjectLock)
            {
                // Registers this instance as a user; Disconnect closes the port when the count
                // returns to zero.
                serialPortContext.ConnectedCount++;
            }

            IsConnected = true;
            return null;
        }
    }

    /// <inheritdoc />
    public string? Disconnect()
    {
        // Only an instance that completed Connect holds a count; otherwise Disconnect just resets
        // its flags.
        if (_comPortName != null)
        {
            SerialPortContext serialPortContext;
            bool portNeedsToBeClosed = false;
            lock (_sharedSerialPortsLock)
            {
                serialPortContext = _sharedSerialPorts[_comPortName];
                lock (serialPortContext.ObjectLock)
                {
                    serialPortContext.ConnectedCount--;
                    // The last user removes the entry while still holding the global lock, so no
                    // Connect can join a port that is about to close. The Close itself runs after
                    // both locks are released.
                    if (serialPortContext.ConnectedCount == 0)
                    {
                        portNeedsToBeClosed = true;
                        _sharedSerialPorts.Remove(_comPortName);
                    }
                }
            }

            if (portNeedsToBeClosed)
            {
                try
                {
                    serialPortContext.SerialPort.Close();
                }
                catch (IOException exc)
                {
                    _logManager.Error(
                        "Filter wheel driver: Could not close serial port " + _comPortName + ".",
                        exc);
                    // Even after a failed Close the instance is marked disconnected and the port
                    // disposed; only the returned message differs.
                    _comPortName = null;
                    IsConnected = false;
                    try
                    {
                        serialPortContext.SerialPort.Dispose();
                    }
                    catch (IOException)
                    {
                    }
                    return "Could not properly close serial port.";
                }
                serialPortContext.SerialPort.Dispose();
            }
        }

        _comPortName = null;
        IsConnected = false;
        return null;
    }

    /// <inheritdoc />
    public string? Ping()
    {
        return null;
    }

    /// <inheritdoc />
    public string? Update()
    {
        return null;
    }

    /// <inheritdoc />
    public string? Move(int position)
    {
        // Example: prefix "m", position 4 and suffix "\r" give "m4\r".
        string command = _settings.MoveCommandPrefix + position + _settings.MoveCommandSuffix;
        SerialPortContext serialPortContext = GetSerialPortContext();
        try
        {
            int attempt = 1;
            
            // Each attempt sends the command, waits for the configured response, then reads the
            // position back; only a matching position returns success.
            while (attempt <= AttemptsToMoveToPosition)
            {
                string? errorMessage;
                int currentPosition;
                // Holding the port lock for the whole write and read keeps other drivers sharing
                // this port from interleaving their commands.
                lock (serialPortContext.ObjectLock)
                {
                    // Clears stale input so only bytes caused by this command are parsed.
                    serialPortContext.SerialPort.DiscardInBuffer();
                    serialPortContext.SerialPort.Write(command);

                    // The overall ReadTimeout for echo and reply counts from just after the write.
                    long started = Stopwatch.GetTimestamp();
                    
                    _readBufferSize = 0;
                    errorMessage = ReadEcho(serialPortContext.SerialPort, command, started);
                    if (errorMessage != null)
                    {
                        ReadRemainingBytes(serialPortContext.SerialPort);
                        _logManager.Error(
                            $"Filter wheel driver: Error while reading echo when moving to position {position}. {errorMessage} " +
                            $"Current response: {Convert.ToHexString(_readBuffer.AsSpan(.._readBufferSize))}");
                        return errorMessage;
                    }
                    // This is where the response should start if nothing extra follows the echo.
                    int readPosition = _readBufferSize;
                    while (true)
                    {
                        byte value;
                        errorMessage = ReadByte(serialPortContext.SerialPort, started, out value);
                        if (errorMessage != null)
                        {
                            ReadRemainingBytes(serialPortContext.SerialPort);
                            _logManager.Error(
                                $"Filter wheel driver: Error while reading response when moving to position {position}. {errorMessage} " +
                                $"Current response: {Convert.ToHexString(_readBuffer.AsSpan(.._readBufferSize))}");
                            return errorMessage;
                        }

                        // Only when the last response character arrives is the buffer tail
                        // compared with the whole response. Example: with response "ok" and
                        // readPosition 5, 'k' arriving at size 7 gives messageStart 5 and a silent
                        // match. One stray byte before it gives messageStart 6, which logs a
                        // warning but is still accepted.
                        if (value == _settings.MoveCommandResponse[^1] &&
                            _readBufferSize >= _settings.MoveCommandResponse.Length)
                        {
                            int messageStart = _readBufferSize - _settings.MoveCommandResponse.Length;
                            if (messageStart != readPosition)
                            {
                                _logManager.Warn(
                                    $"Filter wheel driver: Unexpected response from filter wheel when moving to position {position}, continuing. " +
                                    $"Current response: {Convert.ToHexString(_readBuffer.AsSpan(.._readBufferSize))}");
                            }

                            Span<byte> message = _readBuffer.AsSpan(messageStart, _settings.MoveCommandResponse.Length);
                            // A tail that does not match just means reading goes on until a match,
                            // a timeout or a buffer overflow.
                            if (Encoding.ASCII.GetString(message) == _settings.MoveCommandResponse)
                            {
                                break;
                            }
                        }
                    }
                }
                
                // GetPosition runs after the lock is released and takes the port lock again for
                // its own exchange.
                errorMessage = GetPosition(out currentPosition);
                if (errorMessage != null)
                {
                    return errorMessage;
                }

                if (currentPosition == position)
                {
                    return null;
                }

                // There is no retry warning after the last attempt; the loop ends and the final
                // error below is logged instead.
                if (attempt < AttemptsToMoveToPosition)
                {
                    _logManager.Warn(
                        $"Filter wheel driver: Move command response received but position is {currentPosition} instead of {position}. Retrying move command. Attempt {attempt} of {AttemptsToMoveToPosition}.");
                }
                attempt++;
            }
        }
        catch (Exception exc)
        {
            // Any exception, including port I/O errors, drops this instance's connection.
            _logManager.Error($"Filter wheel driver: Could not move filter wheel to position {position}.", exc);
            Disconnect();
            return "Could not move filter wheel to the specified position.";
        }

        _logManager.Error($"Filter wheel driver: Could not move filter wheel to position {position} after {AttemptsToMoveToPosition} attempts.");
        return "Could not move filter wheel to the specified position.";
    }

    /// <inheritdoc />
    public string? GetPosition(out int position)
    {
        // On every error return, position stays -1.
        position = -1;
        string command = _settings.GetPositionCommand;
        SerialPortContext serialPortContext = GetSerialPortContext();
        try
        {
            lock (serialPortContext.ObjectLock)
            {
                serialPortContext.SerialPort.DiscardInBuffer();
                serialPortContext.SerialPort.Write(command);

                long started = Stopwatch.GetTimestamp();
                
                _readBufferSize = 0;
                string? errorMessage = ReadEcho(serialPortContext.SerialPort, command, started);
                if (errorMessage != null)
                {
                    ReadRemainingBytes(serialPortContext.SerialPort);
                    _logManager.Error("Filter wheel driver: Error while reading echo when getting position. " + errorMessage + " " +
                                      "Current response: " + Convert.ToHexString(_readBuffer.AsSpan(.._readBufferSize)));
                    return errorMessage;
                }
                // Bytes before the first digit are logged and skipped.
                while (true)
                {
                    byte value;
                    errorMessage = ReadByte(serialPortContext.SerialPort, started, out value);
                    if (errorMessage != null)
                    {
                        ReadRemainingBytes(serialPortContext.SerialPort);
                        _logManager.Error("Filter wheel driver: Error while reading response when getting position. " + errorMessage + " " +
                                          "Current response: " + Convert.ToHexString(_readBuffer.AsSpan(.._readBufferSize)));
                        return errorMessage;
                    }
                    
                    if (value >= '0' && value <= '9')
                    {
                        // This byte is read straight from the port rather than through ReadByte.
                        // It uses the 100 ms port timeout instead of the overall deadline and is
                        // not stored in _readBuffer. A TimeoutException here goes to the catch
                        // below, which disconnects.
                        byte value2 = (byte)serialPortContext.SerialPort.ReadByte();
                        if (value2 >= '0' && value2 <= '9')
                        {
                            // Example: "1" then "2" gives 12. "3" followed by a non-digit such as
                            // '\r' gives 3, and the trailing byte is consumed. Only positions 0 to
                            // 99 can be parsed.
                            position = 10 * (value - '0') + (value2 - '0');
                            break;
                        }
                        else
                        {
                            position = value - '0';
                            break;
                        }
                    }
                    else
                    {
                        _logManager.Warn(
                            "Filter wheel driver: Unexpected response from filter wheel when getting position, continuing. " +
                            "Current response: " + Convert.ToHexString(_readBuffer.AsSpan(.._readBufferSize)));
                    }
                }
            }
        }
        catch (Exception exc)
        {
            _logManager.Error("Filter wheel driver: Could not get filter wheel position.", exc);
            Disconnect();
            return "Could not move filter wheel to the specified position.";
        }

        return null;
    }

    /// <summary>
    /// Returns the shared context of this instance's port. It is only meaningful between a
    /// successful Connect and Disconnect.
    /// </summary>
    private SerialPortContext GetSerialPortContext()
    {
        lock (_sharedSerialPortsLock)
        {
            return _sharedSerialPorts[_comPortName!];
        }
    }

    /// <summary>
    /// When Echo is set, each command character must come back in order. Unexpected bytes are
    /// skipped with a warning without restarting the match. Example: command "ab" and bytes "xab":
    /// 'x' is skipped, then both match.
    /// </summary>
    private string? ReadEcho(SerialPort serialPort, string command, long startTime)
    {
        if (!_settings.Echo)
        {
            return null;
        }
        
        int commandCharNumber = 0;
        while (commandCharNumber < command.Length)
        {
            byte value;
            string? errorMessage = ReadByte(serialPort, startTime, out value);
            if (errorMessage != null)
            {
                return errorMessage;
            }

            if (value == command[commandCharNumber])
            {
                commandCharNumber++;
            }
            else
            {
                _logManager.Warn(
                    $"Filter wheel driver: Unexpected echo response from filter wheel when sending command {command}, continuing. " +
                    $"Current response: {Convert.ToHexString(_readBuffer.AsSpan(.._readBufferSize))}");
            }
        }

        return null;
    }

    /// <summary>
    /// Appends one byte to _readBuffer. Each 100 ms port read that times out is retried until
    /// settings.ReadTimeout has passed since startTime. Example: a ReadTimeout of 500 allows about
    /// five waits.
    /// </summary>
    private string? ReadByte(SerialPort serialPort, long startTime, out byte value)
    {
        value = 0;
        while (!IsTimeout(startTime, _settings.ReadTimeout))
        {
            try
            {
                // Checking before each read keeps Read from writing past the buffer.
                if (_readBufferSize >= _readBuffer.Length)
                {
                    return "Read buffer overflow when reading from serial port.";
                }
                
                serialPort.Read(_readBuffer, _readBufferSize, 1);
                value = _readBuffer[_readBufferSize++];
                return null;
            }
            catch (TimeoutException)
            {
            }
        }
        
        return "Timeout while reading from serial port.";
    }

    /// <summary>
    /// After an error, this moves bytes the port already holds into the free part of the buffer so
    /// the log dump shows them; it does not wait for more.
    /// </summary>
    private void ReadRemainingBytes(SerialPort serialPort)
    {
        int count = serialPort.BytesToRead;
        count = Math.Min(count, _readBuffer.Length - _readBufferSize);
        if (count > 0)
        {
            serialPort.Read(_readBuffer, _readBufferSize, count);
            _readBufferSize += count;
        }
    }

    /// <summary>
    /// A port matches when both its VID and PID are listed. When serial numbers are given, its SN
    /// must also start with one of them, so "AB" matches "AB123". Exactly one match is required;
    /// zero or several return an error.
    /// </summary>
    private static string? DetectSerialPort(
        IImmutableList<string> vids,
        IImmutableList<string> pids,
        IImmutableList<string>? serialNumbers,
        out string portName)
    {
        portName = null!;
        List<SerialPortInfo> availableSerialPorts = SerialPortInfo.ListSerialPorts();
        foreach (SerialPortInfo serialPortInfo in availableSerialPorts)
        {
            if (vids.Contains(serialPortInfo.VID) && pids.Contains(serialPortInfo.PID))
            {
                if (serialNumbers == null)
                {
                    if (portName == null)
                    {
                        portName = serialPortInfo.COM;
                    }
                    else
                    {
                        return "Multiple matching serial ports found.";
                    }
                }
                else
                {
                    foreach (string serialNumber in serialNumbers)
                    {
                        if (serialPortInfo.SN.StartsWith(serialNumber))
                        {
                            if (portName == null)
                            {
                                portName = serialPortInfo.COM;
                            }
                            else
                            {
                                return "Multiple matching serial ports found.";
                            }
                        }
                    }
                }
            }
        }

        if (portName == null)
        {
            return "No matching serial port found.";
        }

        return null;
    }

    /// <summary>
    /// The test is strictly greater, so elapsed time equal to the timeout still counts as in time.
    /// </summary>
    private static bool IsTimeout(long startTime, int timeout)
    {
        TimeSpan timeElapsed = Stopwatch.GetElapsedTime(startTime);
        return timeElapsed.TotalMilliseconds > timeout;
    }

}

/// <summary>
/// Holds the state of one open port: the SerialPort, the number of connected drivers using it, and
/// the lock that serializes command exchanges and count changes.
/// </summary>
internal record SerialPortContext : ILockable
{
    public required SerialPort SerialPort { get; init; }
    
    public int ConnectedCount { get; set; }
    
    public object ObjectLock { get; } = new object();

    public ILockable? Owner => null;
}
