/*
 * Holds the per-node state kept for each Z-Wave device. Identity and listening status are read
 * straight from the wrapped IDeviceInfo. The node also stores command class reports, configuration
 * parameters, associations, commands waiting to be sent, error counters and an ErrorType bit set.
 * The report and queued-command dictionaries are guarded by locking the dictionary itself, and
 * adds overwrite any entry with the same key. createZNode chooses EntryControlZNode,
 * ThermostatZNode or IrrigationZNode by the device's Type string and falls back to plain ZNode,
 * and ThermostatZNode derives its temperatures from a sensor report stored through addCCReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using SELNERIO.Common;

namespace InControlZWaveController
{

    /// <summary>
    /// Base Z-Wave node class
    /// </summary>
    public class ZNode
    {

        /// <summary>
        /// Bit set of ErrorType values. Example: setting PollError (1) and then NoAckError (4)
        /// gives 5, and clearing PollError then gives 4. Setting a flag that is already set leaves
        /// the value unchanged.
        /// </summary>
        public int errorFlags = 0;

        /// <summary>
        /// Z-Wave device associated with this node
        /// </summary>
        internal Zensys.ZWave.Devices.IDeviceInfo deviceInfo { get; set; }

        /// <summary>
        /// Reads and writes pass straight through to deviceInfo, so the flag is held on the device
        /// object, not on this node.
        /// </summary>
        public bool isSecuredDevice { get { return this.deviceInfo.isSecuredDevice; } set { this.deviceInfo.isSecuredDevice = value; } }

        public List<byte> associatedNodeIds { get; set; }

        /// <summary>
        /// The Z-Wave node id
        /// </summary>
        public byte nodeId
        {
            get
            {
                return this.deviceInfo.Id;
            }
        }

        /// <summary>
        /// The Z-Wave device type
        /// </summary>
        public string type
        {
            get
            {
                return this.deviceInfo.Type;
            }
        }

        /// <summary>
        /// Manufacturer id
        /// </summary>
        public int manufacturerId { get; set; }

        /// <summary>
        /// Product id
        /// </summary>
        public int productId { get; set; }

        public Dictionary<byte, ConfigParam> configParameters { get; set; }

        /// <summary>
        /// Stores a report under key, replacing any earlier report with the same key, so each key
        /// holds only the latest report.
        /// </summary>
        public void addCCReport(CommandClassReport ccReport, string key)
        {

            lock (this.ccReports)
            {
                if (this.ccReports.ContainsKey(key))
                {
                    this.ccReports[key] = ccReport;
                }
                else
                {
                    this.ccReports.Add(key, ccReport);
                }
            }

        }

        /// <summary>
        /// Returns null when no report has been stored under key.
        /// </summary>
        public CommandClassReport getCCReport(string key)
        {
            lock (this.ccReports)
            {
                if (this.ccReports.ContainsKey(key))
                {
                    return this.ccReports[key];
                }
            }
            return null;
        }

        /// <summary>
        /// The thermostat temperature lookup reads this dictionary through getCCReport, under the lock.
        /// </summary>
        public Dictionary<string, CommandClassReport> ccReports { get; set; }

        /// <summary>
        /// Keyed by the first two command bytes, so at most one command per pair of those bytes is
        /// pending.
        /// </summary>
        public Dictionary<string, ZWaveCommandQueueItem> queuedCommands { get; set; }

        /// <summary>
        /// Builds the key from the first two bytes as decimal numbers; for example, data {0x25,
        /// 0x01, 0xFF} gives "37_1". A later command with the same two bytes replaces the queued
        /// one. Data shorter than two bytes is dropped without any signal to the caller.
        /// </summary>
        public void enqueueCommand(ZWaveCommandQueueItem command)
        {
            if (command.commandData.Length >= 2)
            {

                var key = command.commandData[0] + "_" + command.commandData[1];

                lock (this.queuedCommands)
                {
                    if (this.queuedCommands.ContainsKey(key))
                    {
                        this.queuedCommands[key] = command;
                    }
                    else
                    {
                        this.queuedCommands.Add(key, command);
                    }
                }
            }
        }

        /// <summary>
        /// Removes and returns the entry for the first key the dictionary enumerates, or returns
        /// null when the dictionary is empty. Dictionary documents no enumeration order, so this is
        /// not defined to be the oldest command.
        /// </summary>
        public ZWaveCommandQueueItem deQueueCommand()
        {
            lock (this.queuedCommands)
            {
                if (this.queuedCommands.Count > 0)
                {

                    var key = this.queuedCommands.Keys.First<string>();

                    var rtVal = this.queuedCommands[key];

                    this.queuedCommands.Remove(key);

                    return rtVal;
                }
            }
            return null;
        }

        /// <summary>
        /// Level of a dimming device
        /// </summary>
        public byte level { get; set; }

        /// <summary>
        /// Constructor for the ZNode class.  Initializes a new instance of the ZNode class.
        /// </summary>
        /// <param name="deviceInfo">Device</param>
        public ZNode(Zensys.ZWave.Devices.IDeviceInfo deviceInfo)
        {
            this.deviceInfo = deviceInfo;
            this.ccReports = new Dictionary<string, CommandClassReport>();
            this.configParameters = new Dictionary<byte, ConfigParam>();
            this.associatedNodeIds = new List<byte>();
            this.queuedCommands = new Dictionary<string, ZWaveCommandQueueItem>();
        }

        /// <summary>
        /// Matches Type exactly: "Thermostat" yields a ThermostatZNode, and any string not listed,
        /// including a different casing, yields a plain ZNode.
        /// </summary>
        public static ZNode createZNode(Zensys.ZWave.Devices.IDeviceInfo deviceInfo)
        {

            switch (deviceInfo.Type)
            {

                case "Entry Control":
                    return new EntryControlZNode(deviceInfo);

                case "Thermostat":
                    return new ThermostatZNode(deviceInfo);


                // Only this exact device type string produces an IrrigationZNode, which
                // getIrrigationData requires before it can return a report.
                case "Switch ON/OFF (Z-Wave+, Role Type: AOS)":
                    return new IrrigationZNode(deviceInfo);

            }

            return new ZNode(deviceInfo);
        }

        /// <summary>
        /// Defines the last time a message was received from a node.  Used by the app to
        /// monitor how long nodes have been communication.
        /// </summary>
        public DateTime lastCommunication { get; set; }

        /// <summary>
        /// Total number of errors
        /// </summary>
        public int errorCount { get; set; }

        /// <summary>
        /// Number of errors that occurred consecutively (no messages received in between)
        /// </summary>
        public int consequtiveErrorCount { get; set; }

        /// <summary>
        /// The number of TRANSMIT_COMPLETE_FAIL errors
        /// </summary>
        public int abortedErrorCount { get; set; }

        /// <summary>
        /// Nodes will return an APP_BUSY if they are polled too often.  This counter
        /// defines the number of times that occurs.
        /// </summary>
        public int appBusyError { get; set; }

        /// <summary>
        /// If ratio is less than 1:1 it could indicate that the node isn't polling correctly
        /// </summary>
        public int pollsToResponseRatio { get; set; }

        public DateTime lastAppBusyError { get; set; }

        public bool queueCommandUntilWake { get; set; }

        public DateTime lastQueueCommandUntilWakeCheck { get; set; }

        [XmlIgnore]
        public bool hasPollError { get; set; }

        /// <summary>
        /// Adds the value only when hasErrorFlag reports it absent, so repeated calls with one flag
        /// never push errorFlags past that bit.
        /// </summary>
        public void setErrorFlag(ErrorType error)
        {
            if (!this.hasErrorFlag(error))
            {
                this.errorFlags += (int)error;
            }


        }

        /// <summary>
        /// Subtracts only when the flag is set, so clearing an absent flag leaves errorFlags
        /// unchanged.
        /// </summary>
        public void clearErrorFlag(ErrorType error)
        {
            if (this.hasErrorFlag(error))
            {
                this.errorFlags -= (int)error;
            }
        }

        /// <summary>
        /// True only when every bit of error is set in errorFlags; a combined value such as
        /// PollError|DelayError (3) needs both bits.
        /// </summary>
        public bool hasErrorFlag(ErrorType error)
        {
            return (this.errorFlags & (int)error) == (int)error;
        }

        public bool IsListening
        {
            get
            {
                return this.deviceInfo.IsListening;
            }
        }

        public byte genericType { get; set; }

        public byte specificType { get; set; }

        /// <summary>
        /// Creates the "user_code_entry" report on first use. Every call then updates it in place
        /// with the current local time in the sortable "s" format (yyyy-MM-ddTHH:mm:ss) and with
        /// the alarm level.
        /// </summary>
        public void setUserCodeDisengagedReport(byte alarmLevel)
        {
            var key = "user_code_entry";
            CommandClassReport report = this.getCCReport(key);

            if (report == null)
            {
                report = new CommandClassReport();
                report.commandClassName = "ALARM_REPORT";
                this.addCCReport(report, key);
            }

            report.displayValue = string.Format("{0:s}", DateTime.Now);
            report.displayName = "User code entry";
            report.val = alarmLevel;

        }

        /// <summary>
        /// Same pattern as setUserCodeDisengagedReport, but stored under "user_lock_entry" with its
        /// own class name and display name.
        /// </summary>
        public void setUserCodeEnagedReport(byte alarmLevel)
        {
            var key = "user_lock_entry";
            CommandClassReport report = this.getCCReport(key);

            if (report == null)
            {
                report = new CommandClassReport();
                report.commandClassName = "ALARM_REPORT_lock_entry";
                this.addCCReport(report, key);
            }

            report.displayValue = string.Format("{0:s}", DateTime.Now);
            report.displayName = "User Lock Entry";
            report.val = alarmLevel;

        }

        public string productTypeId { get; set; }

        public int checksum { get; set; }

        public string firmwareId { get; set; }

        public string manufacturerIdString { get; set; }

        public string productIdString { get; set; }

        public string checksumString { get; set; }

    }

    public class EntryControlZNode : ZNode
    {

        public Dictionary<byte, string> entryCodes { get; set; }

        public EntryControlZNode(Zensys.ZWave.Devices.IDeviceInfo deviceInfo) : base(deviceInfo)
        {
            this.entryCodes = new Dictionary<byte, string>();
        }

        public int maxEntryCodes { get; set; }

    }

    public static class IDeviceInfoExtended
    {
        /// <summary>
        /// Returns false for a null device or a null class list, and returns true as soon as
        /// COMMAND_CLASS_SWITCH_BINARY appears among the supported classes.
        /// </summary>
        public static bool supportsBinarySwitchCC(this Zensys.ZWave.Devices.IDeviceInfo deviceInfo)
        {
            if (deviceInfo != null && deviceInfo.SupportedCommandClasses != null)
            {
                foreach (byte cc in deviceInfo.SupportedCommandClasses)
                {
                    switch (cc)
                    {
                        case Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_SWITCH_BINARY.ID:
                            return true;
                    }
                }
            }
            return false;
        }
    }

    public class IrrigationZNode : ZNode
    {

        /// <summary>
        /// Null until something assigns it; getIrrigationData returns null while it is null.
        /// </summary>
        public CcIrrigationReport irrigationReport { get; set; }

        public IrrigationZNode(Zensys.ZWave.Devices.IDeviceInfo deviceInfo) : base(deviceInfo)
        {
        }
    }

    public class ThermostatZNode : ZNode
    {

        public Dictionary<ThermostatZNodeSetPointTypes, ThermostatZNodeSetPoint> setpoints { get; set; }

        public ThermostatZNodeOperatingStates operatingState { get; set; }

        public ThermostatZNodeSystemMode operatingMode { get; set; }

        public ThermostatZNodeFanMode fanMode { get; set; }

        public TheremostatZNodeFanState fanState { get; set; }

        public bool hasQueriedSetpoints { get; set; }

        /// <summary>
        /// Scale 0 is returned as stored, and any other scale is passed through
        /// Temperature.toCelcius. Returns 0 when no temperature report has been stored, so a
        /// missing reading and a real 0 look the same.
        /// </summary>
        public double currentTemperatureC
        {

            get
            {
                SensorMultiLevelReport sensorMultiLevelReport = this.getSensorMultiLevelReport();
                if (sensorMultiLevelReport != null)
                {
                    if (sensorMultiLevelReport.precisionScaleValue.scale != 0)
                    {
                        return Temperature.toCelcius(sensorMultiLevelReport.precisionScaleValue.calculatedValue);
                    }
                    else
                    {
                        return sensorMultiLevelReport.precisionScaleValue.calculatedValue;
                    }
                }

                return 0;
            }

        }

        /// <summary>
        /// Mirrors currentTemperatureC: scale 1 is returned as stored, and any other scale,
        /// including 0, goes through Temperature.toFahrenheit. Also returns 0 when there is no
        /// report.
        /// </summary>
        public double currentTemperatureF
        {

            get
            {
                SensorMultiLevelReport sensorMultiLevelReport = this.getSensorMultiLevelReport();
                if (sensorMultiLevelReport != null)
                {
                    if (sensorMultiLevelReport.precisionScaleValue.scale != 1)
                    {
                        return Temperature.toFahrenheit(sensorMultiLevelReport.precisionScaleValue.calculatedValue);
                    }
                    else
                    {
                        return sensorMultiLevelReport.precisionScaleValue.calculatedValue;
                    }

                }

                return 0;
            }

        }

        public ThermostatZNode(Zensys.ZWave.Devices.IDeviceInfo deviceInfo) : base(deviceInfo)
        {
            this.setpoints = new Dictionary<ThermostatZNodeSetPointTypes, ThermostatZNodeSetPoint>();
        }

        /// <summary>
        /// Keeps one setpoint per setpointType, replacing any existing one, while holding a lock on
        /// the setpoints dictionary.
        /// </summary>
        public void addSetpoint(ThermostatZNodeSetPoint setPoint)
        {

            lock (this.setpoints)
            {
                if (!this.setpoints.ContainsKey(setPoint.setpointType))
                {
                    this.setpoints.Add(setPoint.setpointType, setPoint);
                }
                else
                {
                    this.setpoints[setPoint.setpointType] = setPoint;
                }
            }

        }

        /// <summary>
        /// Looks up the report under the key built from SENSOR_MULTILEVEL_REPORT and "Temperature
        /// (version 1)". The as cast turns a report of another type under that key into null, as
        /// does a missing key.
        /// </summary>
        private SensorMultiLevelReport getSensorMultiLevelReport()
        {
            string _key = SensorMultiLevelReport.getKey("SENSOR_MULTILEVEL_REPORT", "Temperature (version 1)");

            SensorMultiLevelReport sensorMultiLevelReport = this.getCCReport(_key) as SensorMultiLevelReport;
            if (sensorMultiLevelReport != null)
            {
                return sensorMultiLevelReport;
            }

            return null;
        }

    }

    public enum ThermostatZNodeSetPointTypes
    {
        Heating1 = 1,
        Cooling1 = 2,
        Furnace = 7,
        DryAir = 8,
        MoistAir = 9,
        AutoChangeOver = 10,
        EnergyHeat = 11,
        EnergyCool = 12,
        AwayHeating = 13
    }

    public class ThermostatZNodeSetPoint
    {

        public ThermostatZNodeSetPointTypes setpointType { get; set; }

        public string setpointName { get; set; }

        public PrecisionScaleValue precisionScaleValue { get; set; }

        /// <summary>
        /// Creates precisionScaleValue up front, so a new setpoint never has it null.
        /// </summary>
        public ThermostatZNodeSetPoint()
        {
            this.precisionScaleValue = new PrecisionScaleValue();
        }

    }

    public class ConfigParam
    {

        public int size { get; set; }

        public byte[] values { get; set; }

        public int intValue { get; set; }

    }

}
