// Stands in for the SDK's device model (Zensys.ZWave.Devices): a node's information, the controller
// interface that the Z-Wave controller drives, and the store of the command classes each node supports.
using System;
using System.Collections.Generic;
using Zensys.ZWave.Enums;
using Zensys.ZWave.Events;

namespace Zensys.ZWave.Devices
{
    public interface IDeviceInfo
    {
        byte Id { get; }
        string Type { get; }
        byte Basic { get; set; }
        byte Generic { get; set; }
        byte Specific { get; set; }
        byte[] SupportedCommandClasses { get; set; }
        bool IsListening { get; }
        bool CommandQueueOverrided { get; set; }
        bool IsCommandQueueOverrided { get; }
        byte Security { get; set; }
        byte Capability { get; set; }
        byte Reserved { get; set; }
        bool isSecuredDevice { get; set; }
    }

    /// <summary>
    /// A node as the stick knows it (from the stick file).
    /// </summary>
    public class DeviceInfo : IDeviceInfo
    {
        public DeviceInfo(byte id) { Id = id; SupportedCommandClasses = new byte[0]; Type = ""; }

        public byte Id { get; private set; }
        public string Type { get; set; }
        public byte Basic { get; set; }
        public byte Generic { get; set; }
        public byte Specific { get; set; }
        public byte[] SupportedCommandClasses { get; set; }
        public bool IsListening { get; set; }
        public bool CommandQueueOverrided { get; set; }
        public bool IsCommandQueueOverrided { get { return CommandQueueOverrided; } }
        public byte Security { get; set; }
        public byte Capability { get; set; }
        public byte Reserved { get; set; }
        public bool isSecuredDevice { get; set; }

        /// <summary>Stick-file extras: a dead node never acknowledges; its neighbours give the routing info.</summary>
        public bool Dead { get; set; }
        public List<byte> Neighbors { get; set; } = new List<byte>();

        /// <summary>A fresh copy, as a node information frame would give it.</summary>
        public DeviceInfo Copy()
        {
            var copy = (DeviceInfo)MemberwiseClone();
            copy.SupportedCommandClasses = (byte[])SupportedCommandClasses.Clone();
            return copy;
        }
    }

    public interface IController
    {
        byte Id { get; }
        ConnectionStatuses ConnectionStatus { get; }
        List<IDeviceInfo> IncludedNodes { get; }
        CommandClassesStore CommandClassesStore { get; }
        event Action<NodeStatusChangedEventArgs> NodeStatusChanged;
        event Action<byte, string> communicationFailed;
        IDeviceInfo RequestNodeInfo(byte nodeId);
        byte[] GetRoutingInfo(byte nodeId, byte removeBad, byte removeNonRepeaters);
        bool AssignReturnRoute(byte sourceNodeId, byte destinationNodeId);
        void StopRequest(byte functionId);
        void SetDefault();
        string GetVersion();
        IDeviceInfo AddNodeToNetwork(Mode mode);
        IDeviceInfo GetProtocolInfo(byte nodeId, bool checkIfVirtual);
        void NodeAddedProtocolDone();
        IDeviceInfo RemoveNodeFromNetwork();
        RequestNeighborUpdateStatuses RequestNodeNeighborUpdate(byte nodeId);
        void Close();
        void Dispose();
    }

    public class CommandClassesStore
    {
        readonly Dictionary<byte, HashSet<byte>> store = new Dictionary<byte, HashSet<byte>>();

        public void Store(byte nodeId, byte commandClass)
        {
            lock (store)
            {
                if (!store.ContainsKey(nodeId))
                    store[nodeId] = new HashSet<byte>();
                store[nodeId].Add(commandClass);
            }
        }

        public bool IsSupported(byte nodeId, byte commandClass)
        {
            lock (store)
                return store.ContainsKey(nodeId) && store[nodeId].Contains(commandClass);
        }

        public void ClearEEPROMData()
        {
            lock (store)
                store.Clear();
        }
    }
}
