/*
 * Drives a physical XYZ stage through an ISmarActMCS controller, turning the caller's double
 * coordinates into integers scaled by 1000 for each controller call and scaling readings back by
 * 1000. Initialize must run first: it loads and checks the settings and builds the controller that
 * Connect then uses with the reference options from those settings. IsConnected is the shared
 * gate, since every motion, speed, limit and position call returns a not-connected message while
 * it is false. Any controller error triggers Disconnect, so later calls fail fast until Connect
 * succeeds again.
 */
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Services;
using StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver.Models;
using System.Net;
using StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver.Utilities;


namespace StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver
{
    class SmarActMCSStageXYZDriver : IStageXYZDriver
    {
        private SmarActMCSStageXYZDriverSettings _settings;
        private ISmarActMCS _mcsController;


        public bool IsConnected { get; private set; }

        public string? Initialize(string name, MicroscopeAppServices services)
        {
            // On failure the loader's message is appended to a driver-specific prefix; the checks
            // below run only on a loaded settings object.
            string? errorMessage = services.SettingsManager.LoadDriverSettings<SmarActMCSStageXYZDriverSettings>(name, out _settings);
            if (errorMessage != null)
            {
                return $"Configuration file of SmarActMCS XYZ Stage is not valid. {errorMessage}";
            }
            //check the settings
            if (_settings.Port < 0 || _settings.Port > 65535)
            {
                return "Configuration file of SmarActMCS XYZ Stage driver is not valid. Port value must be between 0 and 65535.";
            }
            if (!IPAddress.TryParse(_settings.IPAddress, out _))
            {
                return $"Configuration file of SmarActMCS XYZ Stage driver is not valid. IP address '{_settings.IPAddress}' is not valid.";
            }
            // The comparison is exact and case-sensitive, so any value other than 'MCS2' is
            // rejected.
            if (_settings.Controller == "MCS2")
            {
                _mcsController = new SmarActMCS2(_settings.IPAddress, _settings.Port, services);
            }
            else
            {
                return "Configuration file of SmarActMCS XYZ Stage driver is not valid. Controller value must be 'MCS2'.";
            }
            if(_settings.ReferenceOrder != "XYZ" && _settings.ReferenceOrder != "ZYX")
            {
                return "Configuration file of SmarActMCS XYZ Stage driver is not valid. ReferenceOrder value must be 'XYZ' or 'ZYX'.";
            }
            return null;
        }

        public string Connect()
        {
            // The driver marks itself connected only when this returns null; the prompt text,
            // reverse flag, hold times and reference order are passed through unchanged.
            string errorMessage = _mcsController.Connect(true, 
                "Sample stage will now find reference mark. Sample holder must be removed from the stage!",
                _settings.ReverseRefDirection, _settings.HoldTimes, _settings.ReferenceOrder);
            if (errorMessage != null)
            {
                return errorMessage;
            }
            IsConnected = true;
            return null;
        }

        public string Disconnect()
        {
            // Any controller outcome is ignored: IsConnected is always cleared and null returned.
            _mcsController.Disconnect();
            IsConnected = false;
            return null;
        }

        public string? Ping()
        {
            if (IsConnected)
                return null;
            else
            {
                return "The device is not connected.";
            }
        }

        public string? Move(double x, double y, double z, string moveOrder)
        {

            if (!IsConnected)
            {
                return "The device is not connected.";
            }
            // Scaling truncates toward zero: x = 2.5 gives 2500, and x = 0.0004 gives 0.
            int x_int = (int)(x*1000);
            int y_int = (int)(y * 1000);
            int z_int = (int)(z * 1000);

            // Settings are restored before any motion; if that fails, every axis case below is
            // skipped and the error leads to Disconnect.
            string errorMessage = _mcsController.RestoreSettings();

            // Axes move one at a time in the order given, X to axis 0, Y to 1 and Z to 2; after
            // the first error the remaining letters are only validated. A repeated letter moves
            // that axis again, and an empty string moves nothing.
            foreach (char c in moveOrder)
            {
                switch (c)
                {
                    case 'X':
                        if (errorMessage == null)
                            errorMessage = _mcsController.MovePositionAbsolute(x_int, 0);
                        break;
                    case 'Y':
                        if (errorMessage == null)
                            errorMessage = _mcsController.MovePositionAbsolute(y_int, 1);
                        break;
                    case 'Z':
                        if (errorMessage == null)
                            errorMessage = _mcsController.MovePositionAbsolute(z_int, 2);
                        break;
                    default:
                        // An invalid letter returns at once without Disconnect, even if earlier
                        // letters already moved their axes; for 'XQ', X moves and then this
                        // message is returned.
                        return "Invalid move order string. It must contain only characters 'X', 'Y' and 'Z'.";
                }
            }
            if (errorMessage != null)
            {
                Disconnect();
                return errorMessage;
            }

            return null;
        }

        public string? MoveZ(double z)
        {

            if (!IsConnected)
            {
                return "The device is not connected.";
            }

            // Unlike Move, no RestoreSettings call comes first.
            int z_int = (int)(z * 1000);

            string errMess = _mcsController.MovePositionAbsolute(z_int, 2);

            if (errMess != null)
            {
                Disconnect();
                return errMess;
            }
            return null;
        }

        public string? SetSpeedX(double speedX)
        {
            return SetSpeedAxis(speedX, 0);
        }

        public string? SetSpeedY(double speedY)
        {
            return SetSpeedAxis(speedY, 1);
        }

        public string? SetSpeedZ(double speedZ)
        {
            return SetSpeedAxis(speedZ, 2);
        }

        private string? SetSpeedAxis(double speed, int axis)
        {
            if (!IsConnected)
            {
                return "The device is not connected.";
            }
            // Speed is scaled and truncated as in Move, and a controller error disconnects.
            int speed_um = (int)(speed * 1000);

            string errMess = _mcsController.SetSpeed(speed_um, axis);
            if (errMess != null)
            {
                Disconnect();
                return errMess;
            }
            return null;
        }

        public string? GetPosition(out double x, out double y, out double z)
        {
            // Outputs are zeroed first so every return path assigns them; callers see 0, 0, 0 on
            // failure.
            x = 0;
            y = 0; z = 0;

            if (!IsConnected)
            {
                return "The device is not connected.";
            }
            else
            {
                string tmpMessage;
                tmpMessage = _mcsController.GetPosition(out int x_int, out int y_int, out int z_int);
                if (tmpMessage != null)
                {
                    Disconnect();
                    return tmpMessage;
                }
                // Dividing by 1000.0 keeps the fraction: a reading of 2500 becomes 2.5.
                x = x_int / 1000.0;
                y = y_int / 1000.0;
                z = z_int / 1000.0;
            }
            return null;
        }

        public string SetLimitX(double minX, double maxX)
        {
            return SetLimitAxis(minX, maxX, 0);
        }

        public string SetLimitY(double minY, double maxY)
        {
            return SetLimitAxis(minY, maxY, 1);
        }

        public string SetLimitZ(double minZ, double maxZ)
        {
            return SetLimitAxis(minZ, maxZ, 2);
        }

        private string? SetLimitAxis(double min, double max, int axis)
        {
            if (!IsConnected)
            {
                return "The device is not connected.";
            }
            // Each bound is truncated separately, so min 0.0009 and max 1.0009 reach the
            // controller as 0 and 1000.
            int _min = (int)(min * 1000);
            int _max = (int)(max * 1000);

            string errMess = _mcsController.SetLimit(_min, _max, axis);
            if (errMess != null)
            {
                Disconnect();
                return errMess;
            }
            return null;
        }

        
        public string? Update()
        {
            // Only the cached flag is checked; the controller is not queried.
            if (!IsConnected) return "The stage device is not connected.";
            return null;
        }
    }
}
