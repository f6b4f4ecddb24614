/*
 * Stores one multilevel sensor reading whose number lives in a PrecisionScaleValue created by the
 * constructor. The constructor subscribes to that object's change event, so every set of its val
 * refreshes lastUpdate. label turns the sensor type text and the scale, or for barriers the raw
 * value, into a unit or state word. The static getKey overloads build underscore-joined keys from
 * class name and sensor type, with or without the scale.
 */
using System;
using System.Linq;

namespace InControlZWaveController
{
    public class SensorMultiLevelReport : CommandClassReport
    {
        public String sensorType { get; set; }
        public PrecisionScaleValue precisionScaleValue { get; set; }

        public SensorMultiLevelReport(string keyName)
        {
            this.keyName = keyName;
            this.precisionScaleValue = new PrecisionScaleValue( );
            // Without this subscription, changes to precisionScaleValue.val would not touch
            // lastUpdate, since the base class stamps it only when its own displayValue or val is
            // set.
            this.precisionScaleValue.onValueChanged += new PrecisionScaleValue.ValueChangedEventHandler(precisionScaleValue_onValueChanged);

        }

        void precisionScaleValue_onValueChanged()
        {
            this.lastUpdate = DateTime.Now;
        }

        public string label
        {
            get
            {
                // Types are matched by substring and in this order, so a type containing both
                // "Temperature" and "Power" is labelled as temperature; a null sensorType throws
                // here.
                if (sensorType.Contains("Temperature"))
                {
                    // Scale 0 is Celsius; every other scale reads as F.
                    if (this.precisionScaleValue.scale == 0)
                    {
                        return "C";
                    }
                    else
                    {
                        return "F";
                    }
                }
                else if (sensorType.Contains("Electric"))
                {
                    // Scales 0 to 6 map to energy and electrical units, and anything else gives
                    // "?".
                    switch (this.precisionScaleValue.scale)
                    {
                        case 0:
                            return "kWh";
                        case 1:
                            return "kVAh";
                        case 2:
                            return "W";
                        case 3:
                            return "Pulse Count";
                        case 4:
                            return "V";
                        case 5:
                            return "A";
                        case 6:
                            return "Power Factor";
                        default:
                            return "?";
                    }
                }
                else if (sensorType.Contains("Gas"))
                {
                    // Gas scales above 1 give "Reserved" instead of an empty label.
                    if (this.precisionScaleValue.scale == 0)
                    {
                        return "Cubic meters";
                    }
                    else if (this.precisionScaleValue.scale == 1)
                    {
                        return "Cubic feet";
                    }
                    else
                    {
                        return "Reserved";
                    }
                }
                else if (sensorType.Contains("Water"))
                {
                    // A water scale outside 0 to 2 falls through to the empty string at the end.
                    if (this.precisionScaleValue.scale == 0)
                    {
                        return "Cubic meters";
                    }
                    else if (this.precisionScaleValue.scale == 1)
                    {
                        return "Cubic feet";
                    }
                    else if (this.precisionScaleValue.scale == 2)
                    {
                        return "US Gallons";
                    }
                }
                else if (sensorType.Contains("Power"))
                {
                    // Power scales other than 0 and 1 also fall through to the empty label.
                    if (this.precisionScaleValue.scale == 0)
                    {
                        return "W";
                    }
                    else if (this.precisionScaleValue.scale == 1)
                    {
                        return "Btu/h";
                    }
                }
                else if (sensorType.Contains("Barrier"))
                {
                    // Barrier readings switch on the raw value instead of the scale: 0 is Open,
                    // 255 is Closed and anything else is Unknown.
                    switch (this.precisionScaleValue.val)
                    {
                        case 0 :
                            return "Open";
                        case 255:
                            return "Closed";
                        default:
                            return "Unknown";

                    }
                }
                // Reached when no type substring matches, or when a water or power scale has no
                // unit.
                return "";
            }
        }


        /// <summary>
        /// Class "SENSOR", type "Power" and scale 2 give "SENSOR_Power_2"; the overload below
        /// leaves off the scale and gives "SENSOR_Power".
        /// </summary>
        public static string getKey(string className, string sensorType, int scale)
        {
            return String.Format("{0}_{1}_{2}", className, sensorType, scale);
        }
        public static string getKey(string className, string sensorType)
        {
            return String.Format("{0}_{1}", className, sensorType);
        }
    }
}
