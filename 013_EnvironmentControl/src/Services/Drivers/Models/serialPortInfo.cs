/*
 * Enumerates serial-port devices through WMI and keeps those whose Plug and Play device ID yields
 * a USB vendor and product ID and whose display name ends with a COM port in parentheses.
 * ListSerialPorts queries Win32_PnPEntity for one device class, passes each result to
 * ExtractSeialPortInfo and collects the non-null results. A ManagementException ends the scan and
 * returns whatever was found up to that point.
 */
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace EnvironmentControl.Services.Drivers.Models
{
    /// <summary>
    /// USB serial port device information.
    /// </summary>
    public class SerialPortInfo
    {
        #region Public Properties

        public string COM { get; set; }
        public string VID { get; set; }
        public string PID { get; set; }
        public string SN { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Private so that instances come only from ExtractSeialPortInfo, which requires com, vid
        /// and pid to be set; serial may still be null.
        /// </summary>
        private SerialPortInfo(string com, string vid, string pid, string serial)
        {
            COM = com;
            VID = vid;
            PID = pid;
            SN  = serial;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Lists all serial ports with their USB identification.
        /// </summary>
        /// <returns></returns>
        public static List<SerialPortInfo> ListSerialPorts()
        {
            var serialPorts = new List<SerialPortInfo>();

            try
            {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"");
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    var info = ExtractSeialPortInfo((ManagementObject)item);
                    if (info != null) { serialPorts.Add(info); }
                }
            }
            catch (ManagementException) { }

            return serialPorts;
        }

        #endregion

        #region Private Methods

        private static SerialPortInfo ExtractSeialPortInfo(ManagementObject serialPort)
        {
            string vid = null;
            string pid = null;
            string serial = null;

            // Parse device ID for VID, PID and serial number
            foreach (var part in ((string)serialPort["PNPDeviceID"]).Split(new char[] { '+', '&', '\\' }))
            {
                // For an ID like USB\VID_1234&PID_5678\ABC, splitting on '+', '&' and '\' gives
                // VID_1234, PID_5678 and ABC, so vid is 1234, pid is 5678, and the first later
                // part becomes the serial.
                if (part.StartsWith("VID_")) { vid = part.Substring(4); }
                else if (part.StartsWith("PID_")) { pid = part.Substring(4); }
                else if (vid != null && pid != null) { serial = part; break; }
            }

            // Parse name for COM port
            var name = (string)serialPort["Name"];
            // Matches names such as "USB Serial Port (COM3)" and captures COM3; a name without
            // that suffix leaves com null, and the device is skipped.
            var regexCOMPort = new Regex(@".*\((?<COMPort>COM[0-9]+)\)");
            string com;
            if (regexCOMPort.Match(name).Success) { com = regexCOMPort.Match(name).Groups["COMPort"].Value; }
            else { com = null; }

            if (vid != null && pid != null && com != null) { return new SerialPortInfo(com, vid, pid, serial); }

            return null;
        }

        #endregion
    }
}
