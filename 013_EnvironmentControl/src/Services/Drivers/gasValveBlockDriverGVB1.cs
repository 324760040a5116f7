/*
 * Drives a gas valve block over serial. The base thread sends "S" about every half second, and
 * each reply line of the form "CO2 n N2 n LID 0|1" updates the CO2 flow, the N2 flow and the lid
 * state. SetCO2Flow and SetN2Flow clamp a percentage to 0..100 and send it multiplied by 100. Any
 * line that does not parse clears all three readings to null.
 */
using System;
using System.Text.RegularExpressions;

namespace EnvironmentControl.Services.Drivers
{
    /// <summary>
    /// Driver for Valve & Manifold Server V2 (GVB1).
    /// </summary>
    public class GasValveBlockDriverGVB1 : SerialPortDeviceDriver
    {
        #region Private Fields 

        int? flowCO2 = null;
        int? flowN2 = null;
        bool? lidStatus = null;

        Regex regexParseData = new Regex(@"CO2 (?<CO2>[0-9]+) N2 (?<N2>[0-9]+) LID (?<LID>[0-9]+)");

        object updatingDataLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Accepts either of two vendor IDs with one product ID; the null serial-number list makes
        /// detection take the first matching device when no port name is given.
        /// </summary>
        public GasValveBlockDriverGVB1(string serialPortName)
                : base(new() { "2A03", "2341" }, new() { "0043" }, null, serialPortName)
        {
        }

        #endregion

        #region Public Properties

        public int? FlowCO2 { get { return flowCO2; } }
        public int? FlowN2 { get { return flowN2; } }
        public bool? LidStatus { get { return lidStatus; } }

        #endregion

        #region Private Methods

        /// <summary>
        /// Process data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected override bool IncomingData(string data)
        {
            // Check for matches
            var m = regexParseData.Match(data);

            // Extract data
            if (m.Success &&
                int.TryParse(                                  m.Groups["CO2"].Value, out int co2) &&
                int.TryParse(                                  m.Groups["N2" ].Value, out int n2 ) &&
                int.TryParse(                                  m.Groups["LID"].Value, out int lid) &&
                (lid == 0 || lid == 1))
            {
                lock (updatingDataLock)
                {
                    flowCO2 = co2;
                    flowN2  = n2;
                    // For "CO2 250 N2 0 LID 1", flowCO2 becomes 250, flowN2 becomes 0 and
                    // lidStatus becomes true; a LID value other than 0 or 1 takes the else branch.
                    lidStatus = (lid == 1);
                }
            }
            else
            {
                lock (updatingDataLock)
                {
                    flowCO2   = null;
                    flowN2    = null;
                    lidStatus = null;
                }
            }

            // Always return OK
            return true;
        }

        protected override void ClearData()
        {
            flowCO2 = null;
            flowN2  = null;
            lidStatus = null;
        }

        protected override void SendData() => Send("S");

        #endregion

        #region Public Methods

        public void SetCO2Flow(double flowCO2)
        {
            if (flowCO2 > 100d) { flowCO2 = 100; }
            if (flowCO2 <   0d) { flowCO2 =   0; }

            // For 42.5 the command is "CO2 4250"; 150 is clamped and sent as "CO2 10000". When not
            // connected, nothing is sent and no error is reported.
            if (Connected) { Send($"CO2 {Math.Round(flowCO2 * 100, 0).ToString()}"); };
        }

        public void SetN2Flow(double flowN2)
        {
            if (flowN2 > 100d) { flowN2 = 100; }
            if (flowN2 <   0d) { flowN2 =   0; }

            if (Connected) { Send($"N2 {Math.Round(flowN2 * 100, 0).ToString()}"); };
        }

        #endregion
    }
}
