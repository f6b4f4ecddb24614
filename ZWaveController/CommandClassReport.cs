/*
 * Base record for a stored command class value, holding a key, class name, display name and last
 * update time. Setting displayValue or val stamps lastUpdate with the local clock, even when the
 * new value equals the old one.
 */
using System;

namespace InControlZWaveController
{
    public class CommandClassReport
    {
        public String keyName { get; set; }
        public String commandClassName { get; set; }
        public DateTime lastUpdate { get; set; }
        private string _displayValue;
        public string displayValue
        {
            get
            {
                return _displayValue;
            }
            set
            {
                this._displayValue = value;
                lastUpdate = DateTime.Now;
            }
        }
        private double _val;
        public double val
        {
            get
            {
                return _val;
            }
            set
            {
                this._val = value;
                lastUpdate = DateTime.Now;
            }
        }

        public String displayName { get; set; }

    }
}
