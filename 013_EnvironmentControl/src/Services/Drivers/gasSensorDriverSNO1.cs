/*
 * Reads O2 concentration from a serial gas sensor as a moving average. The base driver thread
 * calls SendData about every half second to send the configured request, and it passes each
 * received line to IncomingData, which parses the number with the configured regex, scales it and
 * averages the recent readings. ClearData runs on disconnect and resets the published value to
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EnvironmentControl.Services.Drivers
{
    /// <summary>
    /// Driver for SNO-1 O2 gas sensors.
    /// </summary>
    public class GasSensorDriverSNO1 : SerialPortDeviceDriver
    {
        #region Private Fields 

        private Regex regexO2Concentration;

        private int averagingCount;

        private string requestO2;
        private int factorO2;

        private double? concentrationO2;
        /// <summary>
        /// Holds at most averagingCount scaled readings, oldest first; only the driver thread
        /// touches it, while the lock guards the averaged value read from other threads.
        /// </summary>
        private List<double> concentrationsO2 = new List<double>();

        private object updatingDataLock = new object();

        #endregion

        #region Constructor

        public GasSensorDriverSNO1(int averagingCount, string requestO2, int factorO2, string regExO2, string serialPortName)
                : base(new() { "0403" }, new() { "6001" }, new() { "SNO1" }, serialPortName)
        {
            if (averagingCount <= 0) { throw new ArgumentException("Argument averagingCount must be larger than zero."); }
            this.averagingCount = averagingCount;

            this.requestO2 = requestO2;
            this.factorO2 = factorO2;

            regexO2Concentration = new Regex(regExO2);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// O2 concentration in % (the raw reading divided by the factor).
        /// </summary>
        public double? ConcentrationO2 { get { lock (updatingDataLock) { return concentrationO2; } } }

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
            var matchO2Concentration = regexO2Concentration.Match(data);
            // The regex must define a group named O2Conc. Parsing uses the invariant culture, so
            // "20.9" reads as 20.9 under any locale; with factorO2 10, a raw 209 becomes 20.9.
            if (matchO2Concentration.Success && double.TryParse(matchO2Concentration.Groups["O2Conc"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double o2Concentration))
            {
                concentrationsO2.Add(o2Concentration / factorO2);

                // With averagingCount 3 and readings 20, 21, 22, 23, the list drops 20 and the
                // average becomes 22.
                if (concentrationsO2.Count > averagingCount) { concentrationsO2.RemoveAt(0); }

                lock (updatingDataLock) { concentrationO2 = concentrationsO2.Average(); }
            }

            // Always return true to stay connected
            return true;
        }

        /// <summary>
        /// Send request data messages.
        /// </summary>
        protected override void SendData()
        {
            // An empty request string means nothing is sent, but received lines are still parsed.
            if (requestO2 != "") { Send(requestO2); }
        }

        protected override void ClearData()
        {
            lock (updatingDataLock) { concentrationO2 = null; }
            base.ClearData();
        }
        #endregion
    }
}
