/*
 * Turns the parameters of an irrigation valve info report into properties. Each parameter name is
 * matched without regard to case, and only the first byte of its value is read. Unknown names are
 * skipped, and missing ones leave 0 or false.
 */
using System;
using System.Collections.Generic;
using Zensys.ZWave.Application;

namespace InControlZWaveController
{
    public class CcIrrigationValveInfoReport
    {
        public const string COMMAND = "IRRIGATION_VALVE_INFO_REPORT";

        public CcIrrigationValveInfoReport(List<ParamValue> values)
        {
            foreach (ParamValue value in values)
            {
                switch (value.ParamDefinition.Name.ToLower())
                {
                    case "connected":
                        // connected is true only when the byte equals 1.
                        this.connected = value.ByteValueList[0] == 1;
                        break;
                    case "master_valve":
                        // masterValve keeps the raw byte instead of reducing it to a flag as
                        // connected does.
                        this.masterValve = value.ByteValueList[0];
                        break;
                    case "valve_id":
                        this.valveId = value.ByteValueList[0];
                        break;
                    case "nominal_current":
                        this.nominalCurrent = value.ByteValueList[0];
                        break;
                    case "valve_error_status":
                        this.valveErrorStatus = value.ByteValueList[0];
                        break;
                }
            }
        }
        public bool connected { get; set; }
        public byte masterValve { get; set; }
        public byte valveId { get; set; }
        public byte nominalCurrent { get; set; }
        public byte valveErrorStatus { get; set; }
    }
}
