using System.Diagnostics;
using System.Net;
using System.Text;
using FilterWheel.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Utilities;

namespace FilterWheel.Services.Drivers;

/// <summary>
/// Driver for a filter wheel on a MAC6000 controller reached over TCP (a networked controller or a
/// serial-to-Ethernet bridge). It speaks the controller's high-level ASCII command set: commands
/// end in CR, a move is accepted with a line starting ":A", and STATUS answers one byte, 'N' when
/// idle or 'B' when busy.
/// </summary>
internal class MAC6000FilterWheelDriver : IFilterWheelDriver
{
    /// <summary>
    /// The settings name no port, so the raw TCP port is fixed here.
    /// </summary>
    private const int Port = 10001;
    /// <summary>
    /// {0} is the FilterWheel setting (the wheel's module number S1, S2, ...) and {1} the slot.
    /// </summary>
    private const string MoveCommandFormat = "Rotat S{0} M {1}\r";
    private const string StatusCommand = "STATUS S\r";
    private const string AcceptedReply = ":A";
    private const byte IdleStatus = (byte)'N';
    private static readonly byte[] ReplyTermination = "\n"u8.ToArray();
    /// <summary>
    /// Milliseconds to wait for one reply, for the whole move, and between two STATUS polls.
    /// </summary>
    private const int ReplyTimeout = 2000;
    private const int MoveTimeout = 10000;
    private const int StatusPollInterval = 50;

    private MAC6000FilterWheelDriverSettings _settings = null!;
    private TcpConnection _connection = null!;
    /// <summary>
    /// The controller does not report the slot, so the last completed move is kept; null until
    /// the first move after connecting.
    /// </summary>
    private int? _position;

    /// <inheritdoc />
    public bool IsConnected { get; private set; }

    /// <inheritdoc />
    public string? Initialize(string name, MicroscopeAppServices services)
    {
        string? errorMessage = services.SettingsManager.LoadDriverSettings(name, out _settings);
        if (errorMessage != null)
        {
            return "Configuration file of MAC6000 filter wheel driver is not valid. " + errorMessage;
        }

        if (!IPAddress.TryParse(_settings.IPAddress, out _))
        {
            return $"Configuration file of MAC6000 filter wheel driver is not valid. IP address '{_settings.IPAddress}' is not valid.";
        }

        _connection = new TcpConnection(_settings.IPAddress, Port);

        return null;
    }

    /// <inheritdoc />
    public string? Connect()
    {
        if (IsConnected)
        {
            return null;
        }

        if (!_connection.Connect())
        {
            return $"Cannot connect to MAC6000 filter wheel at IP address '{_settings.IPAddress}'.";
        }

        IsConnected = true;
        return null;
    }

    /// <inheritdoc />
    public string? Disconnect()
    {
        _connection.Disconnect();
        _position = null;
        IsConnected = false;

        return null;
    }

    /// <inheritdoc />
    public string? Ping()
    {
        return IsConnected ? null : "The filter wheel device is not connected.";
    }

    /// <inheritdoc />
    public string? Update()
    {
        return IsConnected ? null : "The filter wheel device is not connected.";
    }

    /// <inheritdoc />
    public string? Move(int position)
    {
        if (!IsConnected)
        {
            return "The filter wheel device is not connected.";
        }

        _position = null;
        var command = string.Format(MoveCommandFormat, _settings.FilterWheel, position);
        var reply = new byte[256];
        // A lost connection or a missing reply drops the connection; a refused command does not.
        if (!_connection.Send(Encoding.ASCII.GetBytes(command)))
        {
            Disconnect();
            return "Cannot send move command to MAC6000 filter wheel.";
        }

        int count = _connection.ReceiveCount(reply, ReplyTermination, ReplyTimeout);
        if (count < 0)
        {
            Disconnect();
            return "No reply from MAC6000 filter wheel to the move command.";
        }

        var answer = Encoding.ASCII.GetString(reply, 0, count).Trim();
        if (!answer.StartsWith(AcceptedReply))
        {
            return $"MAC6000 filter wheel refused the move to position {position}: '{answer}'.";
        }

        // The move is only accepted; STATUS is polled until the controller is idle.
        long started = Stopwatch.GetTimestamp();
        var status = new byte[1];
        while (Stopwatch.GetElapsedTime(started).TotalMilliseconds <= MoveTimeout)
        {
            if (!_connection.Send(Encoding.ASCII.GetBytes(StatusCommand)) || _connection.Receive(status, ReplyTimeout) != null)
            {
                Disconnect();
                return "No reply from MAC6000 filter wheel to the status command.";
            }

            if (status[0] == IdleStatus)
            {
                _position = position;
                return null;
            }

            Thread.Sleep(StatusPollInterval);
        }

        return $"MAC6000 filter wheel did not reach position {position} in time.";
    }

    /// <inheritdoc />
    public string? GetPosition(out int position)
    {
        // -1 is left in position when it is not known.
        position = _position ?? -1;
        if (!IsConnected)
        {
            return "The filter wheel device is not connected.";
        }

        return _position == null ? "The filter wheel position is not known before the first move." : null;
    }
}
