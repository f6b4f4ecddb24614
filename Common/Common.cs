using System;
using System.Collections.Generic;
using System.IO;

namespace SELNERIO.Common
{
    /// <summary>
    /// Appends time-stamped lines to log.txt beside the running program.
    /// </summary>
    public static class Logger
    {
        static readonly object fileLock = new object();
        static readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");

        public static void writeLog(string message)
        {
            lock (fileLock)
            {
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }

        public static void writeLog(string message, Exception ex)
        {
            writeLog(message + " " + ex);
        }

        /// <summary>
        /// Writes the line, and with showInConsole also prints it.
        /// </summary>
        public static void writeLog(string message, bool showInConsole)
        {
            writeLog(message);
            if (showInConsole)
                Console.WriteLine(message);
        }
    }

    public static class Temperature
    {
        public static double toCelcius(double fahrenheit)
        {
            return (fahrenheit - 32) * 5 / 9;
        }

        public static double toFahrenheit(double celcius)
        {
            return celcius * 9 / 5 + 32;
        }
    }

    public static class BitHelper
    {
        /// <summary>
        /// "11100001" gives 225: the text is read as a binary number, most significant bit first.
        /// </summary>
        public static int getBitValueOfBinaryString(string bits)
        {
            return Convert.ToInt32(bits, 2);
        }

        /// <summary>
        /// The bytes read as one big-endian two's complement number of their size: FF D3 gives -45.
        /// </summary>
        public static int getSignedValue(IList<byte> bytes)
        {
            int value = bytes.Count > 0 && bytes[0] >= 0x80 ? -1 : 0;
            foreach (byte b in bytes)
                value = (value << 8) | b;
            return value;
        }
    }
}
