using SoftwareCommon.Models.Settings;
using System.ComponentModel;
using System.Reflection;

namespace EnvironmentControl.Models.Settings
{
    /// <summary>
    /// Settings class for <see cref="EnvironmentControl"/>.
    /// 
    /// This class inherits from <see cref="IApplicationSettings"/> for serialization functionality.
    /// 
    /// Constants, obsolete properties (for backwards compatibility when deserializing), or serialization for local use only
    /// members with [DefaultValue] decorator MUST NOT be declared here.
    /// </summary>
    public class ApplicationSettings : IApplicationSettings
    {
        #region CO2 sensor
        /// <summary>
        /// Selects which driver to use for the CO2 sensor.
        /// </summary>
        public required string DriverCO2Sensor { get; init; }
        /// <summary>
        /// Sent every 0.5 s; an empty string disables polling.
        /// </summary>
        public required string RequestCO2 { get; init; }
        /// <summary>
        /// Must contain the named group "CO2Conc".
        /// </summary>
        public required string RegExCO2 { get; init; }
        /// <summary>
        /// Divisor applied to each raw reading; must be nonzero.
        /// </summary>
        public required int FactorCO2 { get; init; }

        /// <summary>
        /// Null means the port is found by USB identification.
        /// </summary>
        [DefaultValue(null)]
        public string COMCO2 { get; init; }
        #endregion

        #region O2 sensor
        public required string DriverO2Sensor { get; init; }
        public required string RequestO2 { get; init; }
        /// <summary>
        /// Must contain the named group "O2Conc".
        /// </summary>
        public required string RegExO2 { get; init; }
        public required int FactorO2 { get; init; }

        [DefaultValue(null)]
        public string COMO2 { get; init; }
        #endregion

        #region Gas valve block
        public required string DriverGasValveBlock { get; init; }

        /// <summary>
        /// Null means the valve block is found by its VID and PID.
        /// </summary>
        [DefaultValue(null)]
        public string COMGasValveBlock { get; init; }
        #endregion

        /// <summary>
        /// Version.
        /// </summary>
        public string Version { get { return Assembly.GetEntryAssembly().GetName().Version.ToString(); } }

    }
}
