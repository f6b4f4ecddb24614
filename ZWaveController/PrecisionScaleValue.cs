/*
 * Holds a raw integer reading with its precision and scale, and raises onValueChanged on each set
 * of val.
 */
using System;

namespace InControlZWaveController
{
    public class PrecisionScaleValue
    {
        public int precision { get; set; }
        public int scale { get; set; }
        private int _value;
        public event ValueChangedEventHandler onValueChanged;
        public int val
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
                if (this.onValueChanged != null)
                {
                    onValueChanged();
                }
            }
        }
        public double calculatedValue
        {
            get
            {
                // precision counts decimal places: a raw 2345 with precision 2 gives 23.45, while
                // zero or negative precision returns the raw value as is.
                if (precision > 0)
                {
                    return val / Math.Pow(10, precision);
                }
                else
                {
                    return val;
                }
                
            }
        }

        public delegate void ValueChangedEventHandler();
    }
}
