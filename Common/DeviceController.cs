using System;
using SELNERIO.Common;

namespace SELNERIO.HA.DeviceController.Common
{
    /// <summary>
    /// High and HIGH are one priority under two spellings.
    /// </summary>
    public enum QueuePriority
    {
        Low,
        DefaultCommand,
        High,
        HIGH = High,
        IMMEDIATE,
        Critical
    }

    public class CommandResult
    {
        public bool success { get; set; }
        public string message { get; set; }
    }

    public class ConfigurationCommandResult : CommandResult
    {
        public int size { get; set; }
        public byte[] paramValue { get; set; }

        /// <summary>
        /// The parameter value read as a signed big-endian number of its size, as the device reports it.
        /// </summary>
        public int paramIntValue
        {
            get { return paramValue == null ? 0 : BitHelper.getSignedValue(paramValue); }
        }
    }

    public enum DeviceEventTypes
    {
        SceneActivated,
        LevelChanged,
        LevelReported,
        WakeUpNotification,
        DoorStatusReported
    }

    public class DeviceEventArgs : EventArgs
    {
        public byte deviceId { get; set; }
        public DeviceEventTypes eventType { get; set; }
        public object eventValue { get; set; }
    }

    public delegate void DeviceEventHandler(DeviceEventArgs args);

    /// <summary>
    /// Keys of the values that the host keeps for each node.
    /// </summary>
    public enum DeviceMetaDataKeys
    {
        MarkOfflineOnFailedPolls,
        SecurelySupportedCommandClasses,
        HoldCommandsUntilWake
    }

    /// <summary>
    /// The host's store of per-node values; getData gives null for a value never saved.
    /// </summary>
    public interface IDataAccessor
    {
        void saveData(byte nodeId, string key, string value);
        string getData(byte nodeId, string key);
    }

    public interface IHealNetworkStatusUpdates
    {
        void statusUpdate(string message, int percent);
    }

    public enum FirmwareStatus
    {
        IN_PROGRESS,
        COMPLETE,
        ERROR
    }

    public enum InclusionStatus
    {
        STARTED
    }

    public enum ThermoFanMode
    {
        Auto,
        On
    }

    /// <summary>
    /// Values are the Z-Wave thermostat mode codes.
    /// </summary>
    public enum ThermoSystemMode
    {
        Heat = 1,
        EnergyHeat = 11,
        EnergyCool = 12
    }

    public class TopologyMapItem
    {
        public TopologyMapItem(byte nodeId, byte[] routing)
        {
            this.nodeId = nodeId;
            this.routing = routing;
        }

        public byte nodeId { get; }
        public byte[] routing { get; }
    }

    public class IrrigationData
    {
        public int supportedValveCount { get; set; }
        public bool supportsMasterValve { get; set; }
        public int tableMaxSize { get; set; }
        public int valveTables { get; set; }
    }

    /// <summary>
    /// A message between the automation server and its clients: its kind and its values.
    /// </summary>
    public class HaCommand
    {
        public string commandType { get; set; }
        public object commandData { get; set; }
    }

    public class HistoryDto
    {
    }

    public class ManufacturerInfo
    {
    }

    public class SceneTriggerLogDto
    {
    }
}
