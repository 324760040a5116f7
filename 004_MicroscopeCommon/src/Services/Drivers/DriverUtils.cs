/*
 * Turns a driver type into its short name by removing every occurrence of Driver, so CameraDriver
 * becomes Camera.
 */
using System;

namespace MicroscopeCommon.Services.Drivers
{
    public static class DriverUtils
    {
        // Internal constants
        private const string DriverTypeSuffix = "Driver";

        // Public methods
        public static string GetDriverTypeName(Type driverType)
        {
            return driverType.Name.Replace(DriverTypeSuffix, "");
        }
    }
}
