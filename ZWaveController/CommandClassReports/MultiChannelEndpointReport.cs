/*
 * Endpoint level report whose key is "mcep" followed by the endpoint number, so endpoint 2 gets
 * "mcep2".
 */
using System;

namespace InControlZWaveController.CommandClassReports
{
    public class MultiChannelEndpointReport : CommandClassReport
    {
        public static String getKey(int epNumber)
        {
            return "mcep" + epNumber;
        }
        public int level { get; set; }
        public int epNum { get; set; }
    }
}
