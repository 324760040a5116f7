/*
 * Simulates an XYZ stage entirely in memory, with no hardware behind it. Initialize loads the
 * settings, whose Delay is slept in milliseconds at the start of Connect, Disconnect, Ping, Move
 * and MoveZ to mimic device latency. The position fields and per-axis limits are the shared state:
 * moves are accepted only while connected and inside the limits, and Disconnect puts both back to
 * a zero position and unbounded limits.
 */
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using System.Text.Json.Serialization;
using System.Threading;

namespace StageXYZ.Services.Drivers.SoftwareStageXYZDriver
{
    class SoftwareStageXYZDriver : IStageXYZDriver
    {
        private SoftwareStageXYZDriverSettings _settings;




        private double _currentPositionX;
        private double _currentPositionY;
        private double _currentPositionZ;
        public bool IsConnected { get; private set; }

        public string? Initialize(string name, MicroscopeAppServices services)
        {
            string? errorMessage = services.SettingsManager.LoadDriverSettings<SoftwareStageXYZDriverSettings>(name, out _settings);
            if (errorMessage != null)
            {
                return $"Configuration file of software stage driver is not valid. {errorMessage}";
            }
            // The position is zeroed here, but limits are left as they are.
            _currentPositionX = 0.0;
            _currentPositionY = 0.0;
            _currentPositionZ = 0.0;
            return null;
        }

        public string? Connect()
        {
            // The position resets only when coming from the disconnected state, so calling Connect
            // twice keeps the current position; limits set earlier are kept.
            if (_settings.Delay != 0) Thread.Sleep(_settings.Delay);

            if (!IsConnected)
            {
                _currentPositionX = 0.0;
                _currentPositionY = 0.0;
                _currentPositionZ = 0.0; 
            }
            IsConnected = true;
            return null;
        }

        public string? Disconnect()
        {
            if (_settings.Delay != 0) Thread.Sleep(_settings.Delay);

            _currentPositionX = 0.0;
            _currentPositionY = 0.0;
            _currentPositionZ = 0.0;
            // Limits go back to the full double range, so any limits set before must be set again
            // after reconnecting.
            _minX = double.MinValue;
            _minY = double.MinValue;
            _minZ = double.MinValue;
            _maxX = double.MaxValue;
            _maxY = double.MaxValue;
            _maxZ = double.MaxValue;
            IsConnected = false;
            return null;
        }

        public string? Ping()
        {
            if (_settings.Delay != 0)
            {
                Thread.Sleep(_settings.Delay);
            }
            // The delay is slept even when disconnected, then the flag is reported.
            return IsConnected ? null : "The stage device is not connected.";
        }

        public string? Move(double x, double y, double z, string moveOrder)
        {
            if (_settings.Delay != 0) Thread.Sleep(_settings.Delay);

            if (!IsConnected) return "The stage device is not connected.";

            // The negated comparisons also reject NaN, since every comparison with NaN is false.
            // All three axes are checked before any position changes, so a rejected move leaves
            // the stage where it was; moveOrder is ignored.
            if (!(_minX <= x) || !(x <= _maxX))
            {
                return $"X position {x} is out of limits [{_minX}, {_maxX}].";
            }
            if (!(_minY <= y) || !(y <= _maxY))
            {
                return $"Y position {y} is out of limits [{_minY}, {_maxY}].";
            }
            if (!(_minZ <= z) || !(z <= _maxZ))
            {
                return $"Z position {z} is out of limits [{_minZ}, {_maxZ}].";
            }

            _currentPositionX = x;
            _currentPositionY = y;
            _currentPositionZ = z;
            return null;
        }

        public string? MoveZ(double z)
        {
            if (_settings.Delay != 0) Thread.Sleep(_settings.Delay);
            
            if (!IsConnected) return "The stage device is not connected.";

            // Only Z is checked and changed; X and Y keep their values.
            if (!(_minZ <= z) || !(z <= _maxZ))
            {
                return $"Z position {z} is out of limits [{_minZ}, {_maxZ}].";
            }

            _currentPositionZ = z;
            return null;
        }

        public string? SetSpeedX(double speedX)
        {
            // Not implemented.
            return null;
        }

        public string? SetSpeedY(double speedY)
        {
            // Not implemented.
            return null;
        }

        public string? SetSpeedZ(double speedZ)
        {
            // Not implemented.
            return null;
        }

        public string? GetPosition(out double x, out double y, out double z)
        {
            // No delay is applied here, unlike Move and Ping.
            if (!IsConnected)
            {
                x = 0; y = 0; z = 0;
                return "The stage device is not connected.";
            }
            x = _currentPositionX;
            y = _currentPositionY;
            z = _currentPositionZ;
            return null;
        }

        /// <summary>
        /// The defaults leave each axis unbounded until a SetLimit call narrows it.
        /// </summary>
        private double _minX = double.MinValue;
        private double _maxX = double.MaxValue;
        private double _minY = double.MinValue;
        private double _maxY = double.MaxValue;
        private double _minZ = double.MinValue;
        private double _maxZ = double.MaxValue;

        public string? SetLimitX(double minX, double maxX)
        {
            // Limits are stored with no connection or ordering check; with min greater than max,
            // for example [5, 1], every Move on that axis is rejected.
            _minX = minX;
            _maxX = maxX;

            return null;
        }

        public string? SetLimitY(double minY, double maxY)
        {
            _minY = minY;
            _maxY = maxY;

            return null;
        }

        public string? SetLimitZ(double minZ, double maxZ)
        {
            _minZ = minZ;
            _maxZ = maxZ;

            return null;
        }

        public string? Update()
        {
            if (!IsConnected) return "The stage device is not connected.";
            return null;
        }
    }
}
