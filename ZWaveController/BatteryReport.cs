/*
 * Holds a battery percentage stamped with the local time of construction; its key is the command
 * class name returned unchanged.
 */
using System;

namespace InControlZWaveController
{
    public class BatteryReport : CommandClassReport
    {
        public int batteryLevelPercent { get; set; }
        public DateTime dateReported { get; set; }
        public BatteryReport()
        {
            dateReported = DateTime.Now;
        }

        public static string createKey(string commandClassName)
        {
            return commandClassName;
        }
    }
}
