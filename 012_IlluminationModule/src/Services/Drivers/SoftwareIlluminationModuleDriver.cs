/*
 * Simulates an illumination module with no hardware. Initialize loads the settings, then Connect,
 * Disconnect, Ping and Set each sleep for Delay milliseconds before acting, and the connection
 * state is only a flag. Every method returns null on success and an error message otherwise.
 * Initialize must succeed before the other methods are called, because they read settings.
 */
using IlluminationModule.Services.Drivers.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using System.Threading;

namespace IlluminationModule.Services.Drivers
{
    internal class SoftwareIlluminationModuleDriver : IIlluminationModuleDriver
    {
        SoftwareIlluminationModuleDriverSettings settings;

        public bool IsConnected { get; private set; }

        public string Initialize(string name, MicroscopeAppServices services)
        {
            string err = services.SettingsManager.LoadDriverSettings(name, out settings);

            if (err is not null)
            {
                return $"Configuration file of software illumination module driver is not valid. {err}";
            }

            return null;
        }

        public string Connect()
        {
            // A Delay of 0 skips sleeping entirely.
            if(settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }

            IsConnected = true;

            return null;
        }

        public string Disconnect()
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }

            IsConnected = false;

            return null;
        }

        public string Ping()
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }

            // Ping reports an error after Disconnect or before any Connect.
            if (IsConnected)
            {
                return null;
            }
            else
            {
                return "The illumination module is not connected.";
            }
        }

        public string Set(int branch, double translX, double rotX, double translY, double translZ, double rotZ)
        {
            // Branches are 1-based: with BranchCount 4, values 1 to 4 pass, while 0 or 5 are
            // rejected at once without the delay. The motion arguments are not used.
            if (branch < 1 || branch > settings.BranchCount)
            {
                return $"Branch must be larger or equal to 1 and smaller or equal to {settings.BranchCount}.";
            }

            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            
            return null;
        }

        public string Update()
        {
            // Update answers immediately, with no delay, based only on the connection flag.
            if (IsConnected)
            {
                return null;
            }
            else
            {
                return "The illumination module is not connected.";
            }
        }
    }
}
