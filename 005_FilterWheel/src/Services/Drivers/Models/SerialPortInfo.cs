/*
 * Finds serial devices through WMI and pairs each port name with the VID, PID and serial number
 * parsed from the device's Plug and Play ID. ListSerialPorts queries Win32_PnPEntity for one
 * device class, selected by ClassGuid, and passes each result to GetSerialPortInfo. That method
 * keeps only devices where a VID, a PID and a COM name were all found.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace FilterWheel.Services.Drivers.Models;

internal class SerialPortInfo
{
    public string COM { get; }
    
    public string VID { get; }
    
    public string PID { get; }
    
    public string SN { get; }

    private SerialPortInfo(string com, string vid, string pid, string serial)
    {
        COM = com;
        VID = vid;
        PID = pid;
        SN = serial;
    }

    public static List<SerialPortInfo> ListSerialPorts()
    {
        List<SerialPortInfo> serialPorts = new List<SerialPortInfo>();
        try
        {
            // A ManagementException ends the search, and the ports gathered so far are returned,
            // possibly none.
            ManagementObjectSearcher devices = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_PnPEntity WHERE ClassGuid=""{4d36e978-e325-11ce-bfc1-08002be10318}""");
            foreach (ManagementObject serialPort in devices.Get())
            {
                SerialPortInfo? serialPortInfo = GetSerialPortInfo(serialPort);
                if (serialPortInfo != null)
                {
                    serialPorts.Add(serialPortInfo);
                }
            }
        }
        catch (ManagementException)
        {
        }
        return serialPorts;
    }
    
    private static SerialPortInfo? GetSerialPortInfo(ManagementObject serialPort)
    {
        string? vid = null;
        string? pid = null;
        string? serial = null;
        string? com = null;
        // Example: "USB\VID_1234&PID_5678\ABC01" splits into four parts, giving vid "1234" and pid
        // "5678". The first other part after both IDs have been seen becomes the serial, here
        // "ABC01".
        foreach (string subItem in serialPort.GetPropertyValue("PNPDeviceID").ToString()!.Split('+', '&', '\\'))
        {
            if (subItem.StartsWith("VID_"))
            {
                vid = subItem[4..];
            }
            else if (subItem.StartsWith("PID_"))
            {
                pid = subItem[4..];
            }
            else if (vid != null && pid != null)
            {
                serial = subItem;
                break;
            }
        }

        string serialPortLabel = serialPort.GetPropertyValue("Name").ToString()!;
        // Example: the name "Device (COM7)" gives "COM7". The greedy prefix makes the last such
        // group win.
        Regex regexComPortFinder = new Regex(@".*\((?<COMPort>COM[0-9]+)\)");
        Match match = regexComPortFinder.Match(serialPortLabel);
        if (match.Success)
        {
            com = match.Groups[@"COMPort"].Value;
        }

        // Devices without a COM name, a VID or a PID are dropped.
        if (vid != null && pid != null && com != null)
        {
            return new SerialPortInfo(com, vid, pid, serial!);
        }

        return null;
    }
    
}
