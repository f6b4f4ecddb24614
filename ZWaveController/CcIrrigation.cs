/*
 * Builds raw request byte arrays for three irrigation commands: valve run, system info get and
 * valve info get. Each static method looks up version 1 of a command definition in the XML data
 * manager and creates one ParamValue per defined parameter. It then overwrites the bytes of the
 * parameter names it knows, packs the list and turns it into the final request. Parameters whose
 * names are not matched keep whatever bytes CreateParamValue gave them, and no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zensys.ZWave.Application;
using Zensys.ZWave.ZWaveHAL;
using Zensys.ZWave;

namespace InControlZWaveController
{
    public class CcIrrigation
    {
        public static byte[] prepareValveRun(XmlDataManager xmlDataManager, Zensys.ZWave.Devices.IDeviceInfo device, byte valveNumber, int durationSeconds)
        {
            String actionGroupName = "COMMAND_CLASS_IRRIGATION";
            String commandName = "IRRIGATION_VALVE_RUN";

            // The Param list of the returned definition decides which values are built and in what
            // order, since paramValueList is filled while walking it.
            Zensys.ZWave.Application.Command command = xmlDataManager.FindCommand(actionGroupName, 1, commandName);
            List<ParamValue> paramValueList = new List<ParamValue>();

            foreach (Param param in command.Param)
            {
                ParamValue paramValue = ParamValue.CreateParamValue(param);
                paramValueList.Add(paramValue);

                switch (param.Name.ToLower())
                {
                    case "valve_id":
                        // The value list may arrive empty or already holding a byte; either way
                        // valve_id ends up with the valve number as its first byte.
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(valveNumber);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = valveNumber;
                        }
                        break;
                    // Always written as 0, using the same fill-or-replace pattern as valve_id.
                    case "master_valve":
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add((byte)0);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = (byte)0;
                        }
                        break;
                    case "duration":
                        {
                            // The duration is cut to 16 bits and sent high byte first. On a
                            // little-endian host, 300 seconds (0x012C) gives bytes [0x2C, 0x01],
                            // so 0x01 replaces entry 0 and 0x2C is appended. This needs the list
                            // to already hold one byte, and values above 32767 wrap when cast to
                            // short.
                            var durationBytes = BitConverter.GetBytes((short)durationSeconds);
                            paramValue.ByteValueList[0] = durationBytes[1];
                            paramValue.ByteValueList.Add(durationBytes[0]);
                            break;
                        }
                }
            }

            // The packed bytes follow the list order; FillCommand then builds the full request
            // from the class name, the command name and these bytes.
            byte[] parameters = xmlDataManager.FillParameters(paramValueList);
            byte[] request = xmlDataManager.FillCommand(actionGroupName, commandName, parameters);
            return request;
        }


        public static byte[] prepareIrrigationGet(XmlDataManager xmlDataManager, Zensys.ZWave.Devices.IDeviceInfo device)
        {
            String actionGroupName = "COMMAND_CLASS_IRRIGATION";
            String commandName = "IRRIGATION_SYSTEM_INFO_GET";

            Zensys.ZWave.Application.Command command = xmlDataManager.FindCommand(actionGroupName, 1, commandName);
            List<ParamValue> paramValueList = new List<ParamValue>();
            // The system info get carries no parameters, so an empty list is packed.
            byte[] parameters = xmlDataManager.FillParameters(paramValueList);
            byte[] request = xmlDataManager.FillCommand(actionGroupName, commandName, parameters);
            return request;
        }

        public static byte[] prepareIrrigationValveGet(XmlDataManager xmlDataManager, Zensys.ZWave.Devices.IDeviceInfo device, byte valveNumber)
        {
            String actionGroupName = "COMMAND_CLASS_IRRIGATION";
            String commandName = "IRRIGATION_VALVE_INFO_GET";

            Zensys.ZWave.Application.Command command = xmlDataManager.FindCommand(actionGroupName, 1, commandName);
            List<ParamValue> paramValueList = new List<ParamValue>();

            foreach (Param param in command.Param)
            {
                ParamValue paramValue = ParamValue.CreateParamValue(param);
                paramValueList.Add(paramValue);

                switch (param.Name.ToLower())
                {
                    // scale keeps the default bytes from CreateParamValue; only valve_id is
                    // overwritten.
                    case "scale":
                        break;

                    case "valve_id":
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(valveNumber);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = valveNumber;
                        }
                        break;
                }
            }

            byte[] parameters = xmlDataManager.FillParameters(paramValueList);
            byte[] request = xmlDataManager.FillCommand(actionGroupName, commandName, parameters);
            return request;
        }
    }
}
