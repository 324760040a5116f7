/*
 * Simulates a filter wheel in memory for use without hardware. Connect, Disconnect, Ping and Move
 * sleep for the configured delay to mimic device latency. Move accepts positions 1 to FilterCount,
 * and two configured positions produce a command error or a simulated device failure that
 * disconnects. Position 0 means not connected.
 */
using FilterWheel.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;

namespace FilterWheel.Services.Drivers;

/// <summary>
/// Driver for a software simulated filter wheel device.
/// </summary>
internal class SoftwareFilterWheelDriver : IFilterWheelDriver
{
    /// <summary>
    /// 0 while disconnected; otherwise the last accepted position, starting at 1.
    /// </summary>
    private int currentPosition;
    private SoftwareFilterWheelDriverSettings settings = null!;

    /// <inheritdoc />
    public bool IsConnected { get; private set; }

    /// <inheritdoc />
    public string? Initialize(string name, MicroscopeAppServices services)
    {
        string? errorMessage = services.SettingsManager.LoadDriverSettings(name, out settings);
        if (errorMessage != null)
        {
            return "Configuration file of software filter wheel driver is not valid. " + errorMessage;
        }

        currentPosition = 0;

        return null;
    }
    
    /// <inheritdoc />
    public string? Connect()
    {
        if (settings.Delay != 0)
        {
            Thread.Sleep(settings.Delay);
        }

        // Reconnecting while already connected keeps the current position.
        if (!IsConnected)
        {
            currentPosition = 1;
        }

        IsConnected = true;
        return null;
    }

    /// <inheritdoc />
    public string? Disconnect()
    {
        if (settings.Delay != 0)
        {
            Thread.Sleep(settings.Delay);
        }

        IsConnected = false;
        currentPosition = 0;

        return null;
    }

    /// <inheritdoc />
    public string? Ping()
    {
        if (settings.Delay != 0)
        {
            Thread.Sleep(settings.Delay);
        }

        if (IsConnected)
        {
            return null;
        }

        return "The filter wheel device is not connected.";
    }

    /// <inheritdoc />
    public string? Move(int position)
    {
        // The range check comes before the delay, so with FilterCount 6 a move to 7 returns at
        // once. Move does not check IsConnected, so a position set while disconnected is replaced
        // by 1 on the next Connect.
        if (position < 1 || position > settings.FilterCount)
        {
            return $"Filter position must be larger or equal to 1 and smaller or equal to {settings.FilterCount}.";
        }
        if (settings.Delay != 0)
        {
            Thread.Sleep(settings.Delay);
        }

        // The position and connection stay unchanged.
        if (position == settings.CommandErrorPosition)
        {
            return "Software simulated command error occurred.";
        }

        // Disconnect resets the position to 0 and sleeps the delay again, so this path waits
        // twice.
        if (position == settings.DeviceErrorPosition)
        {
            Disconnect();
            return "Software simulated device error occurred.";
        }

        currentPosition = position;

        return null;
    }

    /// <inheritdoc />
    public string? GetPosition(out int position)
    {
        if (IsConnected)
        {
            position = currentPosition;
            return null;
        }

        position = 0;
        return "The filter wheel device is not connected.";
    }

    /// <inheritdoc />
    public string? Update()
    {
        if (!IsConnected)
        {
            return "The filter wheel device is not connected.";
        }

        return null;
    }
}
