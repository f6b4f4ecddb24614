// Stands in for the SDK's framework helpers (Zensys.Framework): hex conversions, the serial-port
// listing, and the log and exception managers that are handed around.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Zensys.Framework
{
    public static class Tools
    {
        /// <summary>Two hex digits per byte, no separators: { 0x20, 0x01 } gives "2001".</summary>
        public static string ToHexString(byte[] data)
        {
            return data == null ? "" : string.Concat(data.Select(b => b.ToString("X2")));
        }

        public static string ToHexString(byte value) { return value.ToString("X2"); }
        public static string ToHexString(ushort value) { return value.ToString("X4"); }
        public static string ToHexString(uint value) { return value.ToString("X8"); }

        /// <summary>Reads hex digit pairs, skipping spaces: "01 0F" gives { 0x01, 0x0F }.</summary>
        public static byte[] FromHexString(string hex)
        {
            hex = (hex ?? "").Replace(" ", "");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }

    public class Win32PnPEntityClass
    {
        public string DeviceID { get; set; }
        public string Caption { get; set; }
    }

    public static class ComputerSystemHardwareHelper
    {
        /// <summary>The serial ports of this machine, each named by its port name.</summary>
        public static List<Win32PnPEntityClass> GetWin32PnPEntityClassSerialPortDevices()
        {
            return SerialPort.GetPortNames().Select(p => new Win32PnPEntityClass { DeviceID = p, Caption = p }).ToList();
        }
    }

    public class LogManager
    {
    }

    public class ExceptionManager
    {
    }
}
