/*
 * Builds a time parameters set request that carries a given moment as UTC date and time fields.
 * The command definition is looked up in the XML data manager, and each defined parameter gets a
 * ParamValue. Recognised names are overwritten with the matching part of the converted time, and
 * the list is packed and turned into request bytes. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zensys.ZWave.Application;
using Zensys.ZWave.ZWaveHAL;
using Zensys.ZWave;    

namespace InControlZWaveController
{
    public class CcTimeParameters
    {
        public static byte[] prepareValveRun(XmlDataManager xmlDataManager, Zensys.ZWave.Devices.IDeviceInfo device, DateTime time)
        {
            String actionGroupName = "COMMAND_CLASS_TIME_PARAMETERS";
            String commandName = "TIME_PARAMETERS_SET";

            Zensys.ZWave.Application.Command command = xmlDataManager.FindCommand(actionGroupName, 1, commandName);
            List<ParamValue> paramValueList = new List<ParamValue>();

            //make it all UTC
            time = time.ToUniversalTime();

            // Every field below comes from the converted value; ToUniversalTime treats a DateTime
            // of Unspecified kind as local time and leaves one of Utc kind unchanged.
            foreach (Param param in command.Param)
            {
                ParamValue paramValue = ParamValue.CreateParamValue(param);
                paramValueList.Add(paramValue);

                switch (param.Name.ToLower())
                {
                    case "year_1":
                        // The year is written high byte first: 2024 = 0x07E8 is sent as 0x07 in year_1 and
                        // 0xE8 in year_2. This expects year_1's value list to already hold one byte.
                        var yearBytes = BitConverter.GetBytes((short)time.Year);
                        paramValue.ByteValueList[0] = yearBytes[1];
                        break;
                    case "year_2":
                        // year_2 takes the low byte of the same 16-bit year that year_1 splits,
                        // and unlike year_1 it also fills an empty list.
                        byte m_year2 = BitConverter.GetBytes((short)time.Year)[0];
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(m_year2);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = m_year2;
                        }
                        break;
                    case "month":
                        // GetBytes on an int gives four bytes with the least significant first on
                        // a little-endian host, so month 12 yields 0x0C. Day, hour, minute and
                        // second use the same pattern and all fit in that one byte.
                        byte m_month = BitConverter.GetBytes(time.Month)[0];
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(m_month);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = m_month;
                        }
                        break;
                    case "day":
                        byte m_day = BitConverter.GetBytes(time.Day)[0];
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(m_day);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = m_day;
                        }
                        break;
                    case "hour_utc":
                        byte m_hour = BitConverter.GetBytes(time.Hour)[0];
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(m_hour);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = m_hour;
                        }
                        break;
                    case "minute_utc":
                        byte m_minute = BitConverter.GetBytes(time.Minute)[0];
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(m_minute);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = m_minute;
                        }
                        break;
                    case "second_utc":
                        byte m_seconds = BitConverter.GetBytes(time.Second)[0];
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(m_seconds);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = m_seconds;
                        }
                        break;
                }
            }

            // Parameters are packed in definition order, since the list was filled while walking
            // command.Param; unmatched names keep the default bytes from CreateParamValue.
            byte[] parameters = xmlDataManager.FillParameters(paramValueList);
            byte[] request = xmlDataManager.FillCommand(actionGroupName, commandName, parameters);
            return request;
        }
    }
}
