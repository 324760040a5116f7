using EnvironmentControl.Services.Drivers.Models;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;

namespace EnvironmentControl.Services.Drivers
{
    /// <summary>
    /// Base driver for USB Serial Port devices.
    /// </summary>
    public class SerialPortDeviceDriver : IDisposable
    {
        #region Private Fields

        Thread driverThread;
        bool driverThreadTerminate;
        bool driverThreadConnect = false;
        bool driverThreadDisconnect = false;

        HashSet<string> VIDs = null;
        HashSet<string> PIDs = null;
        List<string> SNs = null;

        SerialPort serialPort = null;
        string serialPortName = null;

        object lockSerialWrite = new object();

        #endregion

            #region Constructors

        /// <summary>
        /// VIDs and PIDs are required; a null SNs list matches any serial number.
        /// </summary>
        public SerialPortDeviceDriver(List<string> VIDs, List<string> PIDs, List<string> SNs, string serialPortName)
        {
            // Check arguments
            if (VIDs == null || PIDs == null) { throw new ArgumentNullException(); }

            // Save settings
            this.VIDs                = new HashSet<string>(VIDs);
            this.PIDs                = new HashSet<string>(PIDs);
            this.SNs                 = SNs;
            this.serialPortName      = serialPortName;

            // Start driver if newly instantiate driver
            if (driverThread == null)
            {
                // The run thread starts inside the base constructor, before the derived
                // constructor body has run.
                driverThread = new Thread(Run)
                {
                    Priority     = ThreadPriority.AboveNormal,
                    IsBackground = true
                };
                driverThread.Start();
            }
        }
        #endregion

        #region Public Properties

        public bool Connected { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only sets a flag; the connect itself happens on the driver thread within about one loop
        /// pass.
        /// </summary>
        public void BeginConnect()
        {
            driverThreadConnect = true;
        }

        /// <summary>
        /// Only sets a flag; the driver thread closes the port.
        /// </summary>
        public void BeginDisconnect()
        {
            driverThreadDisconnect = true;
        }

        /// <summary>
        /// Derived implementation can override this function to process incoming serial port data.
        /// Derived implementation must return false to disconnect when incoming data is not recognized.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected virtual bool IncomingData(string data) => true;

        protected virtual void ClearData() { }

        protected virtual void SendData() { }

        /// <summary>
        /// Sends data over serial port.
        /// 
        /// Data will be transmitted in string format with "\r\n" appended,  i.e. to turn on LED0 of a LED tester server, call 
        /// 
        ///   Send("LED 0 1")
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Send(string data)
        {
            if (!Connected) { return false; }

            // The lock serialises writes coming from callers and from the driver thread's polling.
            try { lock (lockSerialWrite) { serialPort.Write(data + "\r\n"); } }
            catch (Exception) { return false; }

            return true;
        }

        #endregion

        #region Dispose Methods
        /// <summary>
        /// Stop internal run thread and close serial port.
        /// 
        /// This function must be manually called before program termination to cleanly terminate driver.
        /// OS will hold serial port open if the program is terminated without letting the COM port to close
        /// and will remain so until reboot.  The orphaned/open COM port cannot be detected or usable by other
        /// processes including re-launching of this program.
        /// </summary>
        public void Dispose()
        {
            // Waits at most 500 ms; the thread closes the port itself when its loop exits.
            if (driverThread != null)
            {
                driverThreadTerminate = true;
                driverThread.Join(500);
                driverThread = null;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Main program loop.
        /// Runs until the driver is terminated by the Dispose method, then disconnects.
        /// </summary>
        private void Run()
        {
            // Timer for 0.5 second interval tasks
            var timer = DateTime.Now;

            // Run loop until driver termination
            while (!driverThreadTerminate)
            {
                // Check for 0.5 second interval task
                if ((DateTime.Now - timer).TotalMilliseconds > 500) { timer = DateTime.Now; SendData(); }

                // Connect operations
                if (driverThreadConnect)
                {
                    // The flag is cleared first, so a failed connect is not retried until
                    // BeginConnect is called again.
                    driverThreadConnect = false;
                    if (!Connected) { Connect(); }
                }

                // Disconnect operations
                if (driverThreadDisconnect)
                {
                    // Clearing the flag makes one request cause one disconnect.
                    driverThreadDisconnect = false;
                    if (Connected) { Disconnect(); }
                }

                // Connected operations
                if (Connected)
                {
                    // Read incoming
                    if (Read(out string incomingData))
                    {
                        // Null means no line was waiting; a false return from the derived parser
                        // drops the connection.
                        if (incomingData != null && IncomingData(incomingData) == false) { Disconnect(); }
                    }
                    // On error or unprivileged use (resource owned by other process), connection will be dropped.
                    else { Disconnect(); }
                }

                // The 100 ms pause sets the loop rate, and at most one line is read per pass.
                Thread.Sleep(100);
            }

            // Terminate driver
            Disconnect();
        }

        /// <summary>
        /// Connects to serial port device.
        /// </summary>
        private void Connect()
        {
            // Do nothing if already connected
            if (Connected) { return; }

            // Determine COM port name
            string comPortName;
            // A configured port name skips USB detection entirely.
            if (serialPortName != null) { comPortName = serialPortName; }
            else { comPortName = DetectSerialPort(); }

            // Cancel connection if no port found
            if (comPortName == null) { return; } 

            // Attempt to open serial port
            try
            {
                // Setup serial port
                serialPort = new SerialPort(comPortName, 9600, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 50
                };

                // Opening fails if another process holds the port; the connect then fails silently
                // and Connected stays false.
                serialPort.Open();
                // Drops bytes that were buffered before this connection so the first parsed line
                // is fresh.
                serialPort.DiscardInBuffer();
            }
            catch (Exception) { return; }

            // Connection completed, return
            Connected = true;
        }

        /// <summary>
        /// Returns the first port whose VID and PID both match and, if SNs is given, whose serial
        /// starts with one of them; null if none.
        /// </summary>
        private string DetectSerialPort()
        {
            foreach (var item in SerialPortInfo.ListSerialPorts())
            {
                if(VIDs.Contains(item.VID) && PIDs.Contains(item.PID))
                {
                    // Without a serial filter the first VID/PID match wins.
                    if(SNs == null) { return item.COM; }

                    foreach (var sn in SNs) { if (item.SN.StartsWith(sn)) { return item.COM; } }
                }
            }
            return null;
        }

        /// <summary>
        /// Disconnect serial port connection.
        /// </summary>
        private void Disconnect()
        {
            // Attempt serial port disconnection, ignore error if it fails.
            try { serialPort?.Close(); serialPort?.Dispose(); } catch(Exception) { }

            // Disconnect and cleanup serial port
            serialPort = null;
            // Cleared before ClearData so derived drivers see the disconnected state.
            Connected = false;

            // Clear recorded data
            ClearData();
        }

        /// <summary>
        /// Reads serial port.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>False when error.</returns>
        private bool Read(out string data)
        {
            // Initialize
            data = null;

            // Execute read
            try
            {
                // Read a line when data is waiting
                if (serialPort.BytesToRead > 1) { data = serialPort.ReadLine();  return true; }
            }
            // If no data to read, return true
            catch (TimeoutException) { return true; }
            // On any other error, return with failure
            catch (Exception) { return false; }

            // Return success
            return true;
        }
        #endregion
    }
}
