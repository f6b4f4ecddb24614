/*
 * Parses an irrigation system info report into typed fields. It matches each ParamValue's
 * definition name without regard to case and takes the first byte of its value list. Unmatched
 * names are ignored, and a field whose parameter is absent keeps its default of 0 or false.
 */
using System;
using System.Collections.Generic;
using Zensys.ZWave.Application;

namespace InControlZWaveController
{
    public class CcIrrigationReport
    {
        public const string COMMAND = "IRRIGATION_SYSTEM_INFO_REPORT";

        public int supportedValveCount { get; set; }
        public int valveTables { get; set; }
        public int tableMaxSize { get; set; }
        public bool supportsMasterValve { get; set; }

        public CcIrrigationReport(List<ParamValue> values)
        {

            foreach (ParamValue value in values)
            {
                switch (value.ParamDefinition.Name.ToLower())
                {
                    case "master_valve":
                        // Only a byte of exactly 1 counts as master valve support; any other value
                        // reads as false.
                        this.supportsMasterValve = value.ByteValueList[0] == 1;
                        break;
                    case "total_number_of_valves":
                        this.supportedValveCount = value.ByteValueList[0];
                        break;
                    case "total_number_of_valve_tables":
                        this.valveTables = value.ByteValueList[0];
                        break;
                    case "valve_table_max_size":
                        this.tableMaxSize = value.ByteValueList[0];
                        break;
                }
            }
        }
    }
}
