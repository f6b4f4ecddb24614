// Stands in for the SDK's enumerations (Zensys.ZWave.Enums) and event arguments (Zensys.ZWave.Events).
namespace Zensys.ZWave.Enums
{
    public static class SerialApi
    {
        /// <summary>Serial API function ids.</summary>
        public enum Function : byte
        {
            SEND_DATA = 0x13,
            ADD_NODE_TO_NETWORK = 0x4A,
            REQUEST_NODE_INFO = 0x60
        }
    }

    public enum ConnectionStatuses { Disconnected, Connected }

    public enum Libraries { Static_Controller_Library, Portable_Controller_Library }

    public enum Mode { AddNodeAny }

    public enum RequestNeighborUpdateStatuses { Done, Failed }

    public enum CommandTypes { CONTROLLER_COMMAND }

    public enum NodeStatuses { NODE_INCLUDE_STATIC_UPDATE_CONTROLLER_DONE }
}

namespace Zensys.ZWave.Events
{
    using System;
    using Zensys.ZWave.Enums;

    /// <summary>A frame that a node sent: its command class and command bytes, then the rest.</summary>
    public class DeviceAppCommandHandlerEventArgs : EventArgs
    {
        public byte SourceNodeId { get; set; }
        public byte CommandClassKey { get; set; }
        public byte CommandKey { get; set; }
        public byte[] CommandBuffer { get; set; }
    }

    public class NodeStatusChangedEventArgs : EventArgs
    {
        public CommandTypes CommandType { get; set; }
        public NodeStatuses Status { get; set; }
        public byte SourceNodeId { get; set; }
    }

    /// <summary>Status 0xFF: the node took the image; 1: it failed.</summary>
    public class FirmwareMDUpdateCompletedEventArgs : EventArgs
    {
        public byte Status { get; set; }
        public string Message { get; set; }
    }

    public class FirmwareMDUpdateProgressChangedEventArgs : EventArgs
    {
        public int Current { get; set; }
        public int Maximum { get; set; }
    }

    public class FirmwareMetaDataErrorReceivedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
