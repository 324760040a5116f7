using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EnvironmentControl.Services.Drivers
{
    /// <summary>
    /// Driver for SNC-1 CO2 gas sensors.
    /// </summary>
    public class GasSensorDriverSNC1 : SerialPortDeviceDriver
    {
        #region Private Fields 

        /// <summary>
        /// The pattern must define a named group "CO2Conc" whose text parses as an integer,
        /// otherwise every line is ignored.
        /// </summary>
        private Regex regexCO2Concentration;

        private int averagingCount;

        private string requestCO2;
        private int factorCO2;

        private double? concentrationCO2;
        private List<double> concentrationsCO2 = new List<double>();

        private object updatingDataLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Unless serialPortName is given, the base looks for VID 0403, PID 6001 and a serial
        /// number starting with "SNC1".
        /// </summary>
        public GasSensorDriverSNC1(int averagingCount, string requestCO2, int factorCO2, string regExCO2, string serialPortName)
                : base(new() { "0403" }, new() { "6001" }, new() { "SNC1" }, serialPortName)
        {
            // At least one sample is always in the window before averaging, so Average never runs
            // on an empty list.
            if (averagingCount <= 0) { throw new ArgumentException("Argument averagingCount must be larger than zero."); }
            this.averagingCount = averagingCount;

            this.requestCO2 = requestCO2;
            this.factorCO2 = factorCO2;

            regexCO2Concentration = new Regex(regExCO2);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// CO2 concentration in % (the raw reading divided by the factor).
        /// </summary>
        public double? ConcentrationCO2 { get { lock (updatingDataLock) { return concentrationCO2; } } }

        #endregion

        #region Public Methods
        /// <summary>
        /// Calibrate this sensor.
        /// This will zero the sensor reading given the gas supplied is N2 (100%).  Gas is expected to be supplied for at least 3 minutes before this function is called.
        /// </summary>
        /// <returns>Error message as string on failure.  Null for success.</returns>
        public string Calibrate()
        {
            // If disconnected, cancel calibration
            if (ConcentrationCO2 == null) { return "Sensor not connected, calibration cannot be executed."; }
            // If reading more than 1%, cancel calibration
            if (ConcentrationCO2 != null && ConcentrationCO2 > 1) { return "Sensor reading more than 1%, calibration cancelled."; }
            // Send calibration command
            if (!Send("G")) { return "Error while communicating with sensor, calibration failed."; }

            return null;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Parse incoming data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected override bool IncomingData(string data)
        {
            // Check for data
            var matchCO2Concentration = regexCO2Concentration.Match(data);
            // Lines that don't match, or whose group isn't an integer, leave the published average
            // unchanged.
            if (matchCO2Concentration.Success && int.TryParse(matchCO2Concentration.Groups["CO2Conc"].Value, out int co2Concentration))
            {
                // Raw value divided by the factor, e.g. 2500 with factor 100000 gives 0.025.
                concentrationsCO2.Add((double)co2Concentration / factorCO2);

                // Sliding window: with averagingCount 5, the sixth reading drops the oldest one.
                if (concentrationsCO2.Count > averagingCount) { concentrationsCO2.RemoveAt(0); }

                // The sample list is only touched on the driver thread, so only the published
                // value needs the lock.
                lock (updatingDataLock) { concentrationCO2 = concentrationsCO2.Average(); }
            }

            // The base always returns true, so unrecognised lines never cause a disconnect.
            return base.IncomingData(data);
        }

        /// <summary>
        /// Send request data messages.
        /// </summary>
        protected override void SendData()
        {
            // An empty request disables polling, and only lines the sensor sends on its own are
            // parsed.
            if (requestCO2 != "") { Send(requestCO2); }
        }

        /// <summary>
        /// Runs on disconnect so readers see null, which Calibrate treats as not connected; the
        /// sample list is kept and still counts after a reconnect.
        /// </summary>
        protected override void ClearData()
        {
            lock (updatingDataLock) { concentrationCO2 = null; }
            base.ClearData();
        }
        #endregion
    }
}
