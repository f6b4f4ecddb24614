// Stands in for the Z-Wave USB stick and its nodes (the SDK's serial-port device,
// Zensys.ZWave.SerialPortApplication.Devices.Device), read from a plain text stick file:
//
//   # comment; node ids are decimal, all other numbers are hex bytes
//   controller 1                         the stick's own node id (a static controller node)
//   node 2 listening basic=04 generic=11 specific=01 classes=20,26,72 type=Multilevel Switch
//   node 3 sleeping dead neighbors=1,2 classes=80,84 type=Sensor Multilevel
//   include 5 listening classes=20,25 type=Binary Switch    a node waiting to be included
//   exclude 3                            a node waiting to be excluded
//   reply 2 26 02 -> 26 03 32            node 2, sent a frame starting 26 02, answers 26 03 32
//
// "dead" nodes take no frame; "type=" takes the rest of the line. Several reply rules may match one
// frame: the node then answers each, in file order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IHAZensys.ZWave.CommandClasses;
using Zensys.PCController.Controllers;
using Zensys.ZWave.Devices;
using Zensys.ZWave.Enums;
using Zensys.ZWave.Events;
using Zensys.ZWave.SerialPortApplication.Devices;
using Zensys.ZWave.ZWaveHAL.Actions;

namespace ZWaveStick
{
    /// <summary>A frame sent to a node.</summary>
    public class Frame
    {
        public byte NodeId { get; set; }
        public byte[] Bytes { get; set; }
        public override string ToString() { return "node " + NodeId + ": " + Stick.Hex(Bytes); }
    }

    /// <summary>
    /// The opened stick: what was sent to its nodes, what else it was asked, and the way in for frames
    /// that nodes send.
    /// </summary>
    public static class Stick
    {
        static readonly List<Frame> sent = new List<Frame>();
        static readonly List<string> log = new List<string>();
        static Task answers = Task.FromResult(0);

        public static Device Current { get; private set; }

        /// <summary>Every frame sent since the stick was opened, in order.</summary>
        public static Frame[] Sent { get { lock (sent) return sent.ToArray(); } }

        /// <summary>The other serial requests since the stick was opened, e.g. "StopRequest 4A".</summary>
        public static string[] Log { get { lock (log) return log.ToArray(); } }

        public static string Hex(byte[] bytes) { return string.Join(" ", bytes.Select(b => b.ToString("X2"))); }

        /// <summary>Reads the stick file; gives null and the error text when it cannot.</summary>
        public static Device Open(string path, out string errorMessage)
        {
            errorMessage = "";
            if (!File.Exists(path))
            {
                errorMessage = "No Z-Wave stick at " + path;
                return null;
            }
            try
            {
                Device device = new Device(File.ReadAllLines(path));
                lock (sent) sent.Clear();
                lock (log) log.Clear();
                Current = device;
                return device;
            }
            catch (Exception e)
            {
                errorMessage = "Bad stick file " + path + ": " + e.Message;
                return null;
            }
        }

        /// <summary>A node sends a frame (command class, command, parameters): it reaches the host now.</summary>
        public static void Receive(byte nodeId, params byte[] frame)
        {
            Console.WriteLine("stick: node {0} sent {1}", nodeId, Hex(frame));
            CustomLoader.Instance.ProcessApplicationCommand(new DeviceAppCommandHandlerEventArgs
            {
                SourceNodeId = nodeId,
                CommandClassKey = frame[0],
                CommandKey = frame.Length > 1 ? frame[1] : (byte)0,
                CommandBuffer = frame.Skip(2).ToArray()
            });
            if (frame.Length > 1 && frame[0] == 0x84 && frame[1] == 0x07 && Current != null)
                Current.SendHeld(nodeId);
        }

        /// <summary>Waits until every answer that reply rules gave so far has reached the host.</summary>
        public static void Flush()
        {
            Task pending;
            lock (sent) pending = answers;
            pending.Wait();
        }

        internal static void Record(byte nodeId, byte[] data)
        {
            var frame = new Frame { NodeId = nodeId, Bytes = (byte[])data.Clone() };
            lock (sent) sent.Add(frame);
            Console.WriteLine("stick: sent to " + frame);
        }

        internal static void Note(string text)
        {
            lock (log) log.Add(text);
        }

        /// <summary>The answer arrives after the send, on its own thread, in order.</summary>
        internal static void Answer(byte nodeId, byte[] frame)
        {
            lock (sent) answers = answers.ContinueWith(t => Receive(nodeId, frame));
        }
    }
}

namespace Zensys.ZWave.SerialPortApplication.Devices
{
    using ZWaveStick;

    public class Device : IController
    {
        class ReplyRule { public byte NodeId; public byte[] Prefix; public byte[] Answer; }

        readonly List<ReplyRule> rules = new List<ReplyRule>();
        readonly List<DeviceInfo> toInclude = new List<DeviceInfo>();
        readonly List<byte> toExclude = new List<byte>();

        public Device(string[] lines)
        {
            IncludedNodes = new List<IDeviceInfo>();
            SessionLayer = new SessionLayer(this);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (words[0])
                {
                    case "controller":
                        Id = byte.Parse(words[1]);
                        IncludedNodes.Add(new DeviceInfo(Id) { IsListening = true, Basic = 0x02, Generic = 0x02, Specific = 0x01, Type = "Static Controller" });
                        break;
                    case "node":
                        IncludedNodes.Add(ParseNode(line));
                        break;
                    case "include":
                        toInclude.Add(ParseNode(line));
                        break;
                    case "exclude":
                        toExclude.Add(byte.Parse(words[1]));
                        break;
                    case "reply":
                        int arrow = Array.IndexOf(words, "->");
                        rules.Add(new ReplyRule { NodeId = byte.Parse(words[1]), Prefix = Bytes(words.Skip(2).Take(arrow - 2)), Answer = Bytes(words.Skip(arrow + 1)) });
                        break;
                    default:
                        throw new FormatException("unknown line: " + line);
                }
            }
            if (Id == 0)
                throw new FormatException("no controller line");
            ConnectionStatus = ConnectionStatuses.Connected;
        }

        static byte[] Bytes(IEnumerable<string> hex)
        {
            return hex.Select(h => byte.Parse(h, NumberStyles.HexNumber)).ToArray();
        }

        static DeviceInfo ParseNode(string line)
        {
            int typeAt = line.IndexOf("type=");
            string[] words = (typeAt < 0 ? line : line.Substring(0, typeAt)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var node = new DeviceInfo(byte.Parse(words[1])) { Type = typeAt < 0 ? "" : line.Substring(typeAt + 5).Trim() };
            foreach (string word in words.Skip(2))
            {
                string[] kv = word.Split('=');
                switch (kv[0])
                {
                    case "listening": node.IsListening = true; break;
                    case "sleeping": node.IsListening = false; break;
                    case "dead": node.Dead = true; break;
                    case "basic": node.Basic = Bytes(kv.Skip(1))[0]; break;
                    case "generic": node.Generic = Bytes(kv.Skip(1))[0]; break;
                    case "specific": node.Specific = Bytes(kv.Skip(1))[0]; break;
                    case "classes": node.SupportedCommandClasses = Bytes(kv[1].Split(',')); break;
                    case "neighbors": node.Neighbors = kv[1].Split(',').Select(byte.Parse).ToList(); break;
                    default: throw new FormatException("unknown word " + word);
                }
            }
            return node;
        }

        DeviceInfo Node(byte nodeId)
        {
            lock (IncludedNodes)
                return IncludedNodes.Cast<DeviceInfo>().FirstOrDefault(n => n.Id == nodeId);
        }

        public byte Id { get; private set; }
        public ConnectionStatuses ConnectionStatus { get; private set; }
        public List<IDeviceInfo> IncludedNodes { get; private set; }
        public CommandClassesStore CommandClassesStore { get; } = new CommandClassesStore();
        public SessionLayer SessionLayer { get; private set; }
        public event Action<NodeStatusChangedEventArgs> NodeStatusChanged;
        public event Action<byte, string> communicationFailed;

        /// <summary>
        /// Puts the frame on the air: recorded; a node that is missing or dead takes nothing (the
        /// failure is reported); otherwise each matching reply rule makes the node answer.
        /// </summary>
        public bool Send(byte nodeId, byte[] data)
        {
            Stick.Record(nodeId, data);
            DeviceInfo node = Node(nodeId);
            if (node == null || node.Dead)
            {
                communicationFailed?.Invoke(nodeId, ControllerManager.Instance.XmlDataManager.ToString(data));
                return false;
            }
            foreach (ReplyRule rule in rules.Where(r => r.NodeId == nodeId && r.Prefix.Length <= data.Length && r.Prefix.SequenceEqual(data.Take(r.Prefix.Length))))
                Stick.Answer(nodeId, rule.Answer);
            return true;
        }

        /// <summary>Sends the frames held for a node that woke up.</summary>
        internal void SendHeld(byte nodeId)
        {
            List<QueueAction> held;
            var framesToSend = ControllerManager.Instance.FramesToSend;
            lock (framesToSend)
            {
                if (!framesToSend.TryGetValue(nodeId, out held))
                    return;
                framesToSend.Remove(nodeId);
            }
            foreach (QueueAction action in held)
                Send(nodeId, (byte[])action.ActionHandlerParameters[2]);
        }

        public IDeviceInfo RequestNodeInfo(byte nodeId)
        {
            Stick.Note("RequestNodeInfo " + nodeId);
            DeviceInfo node = Node(nodeId);
            return node == null || node.Dead ? null : node.Copy();
        }

        /// <summary>The node's neighbours as a bit mask: bit 0 of byte 0 is node 1.</summary>
        public byte[] GetRoutingInfo(byte nodeId, byte removeBad, byte removeNonRepeaters)
        {
            var mask = new byte[29];
            DeviceInfo node = Node(nodeId);
            if (node != null)
                foreach (byte n in node.Neighbors)
                    mask[(n - 1) / 8] |= (byte)(1 << ((n - 1) % 8));
            return mask;
        }

        public bool AssignReturnRoute(byte sourceNodeId, byte destinationNodeId)
        {
            Stick.Note("AssignReturnRoute " + sourceNodeId + " " + destinationNodeId);
            DeviceInfo node = Node(sourceNodeId);
            return node != null && !node.Dead;
        }

        public void StopRequest(byte functionId)
        {
            Stick.Note("StopRequest " + functionId.ToString("X2"));
        }

        /// <summary>Resets the stick: it keeps only its own node.</summary>
        public void SetDefault()
        {
            Stick.Note("SetDefault");
            lock (IncludedNodes)
                IncludedNodes.RemoveAll(n => n.Id != Id);
        }

        public string GetVersion()
        {
            return "Z-Wave stick stand-in";
        }

        /// <summary>Includes the first node waiting to be included; null when none waits.</summary>
        public IDeviceInfo AddNodeToNetwork(Mode mode)
        {
            Stick.Note("AddNodeToNetwork");
            DeviceInfo node;
            lock (toInclude)
            {
                node = toInclude.FirstOrDefault();
                if (node == null)
                    return null;
                toInclude.RemoveAt(0);
            }
            lock (IncludedNodes)
                IncludedNodes.Add(node);
            NodeStatusChanged?.Invoke(new NodeStatusChangedEventArgs { CommandType = CommandTypes.CONTROLLER_COMMAND, Status = NodeStatuses.NODE_INCLUDE_STATIC_UPDATE_CONTROLLER_DONE, SourceNodeId = node.Id });
            return node;
        }

        public IDeviceInfo GetProtocolInfo(byte nodeId, bool checkIfVirtual)
        {
            DeviceInfo node = Node(nodeId);
            return node == null ? null : node.Copy();
        }

        public void NodeAddedProtocolDone()
        {
            Stick.Note("NodeAddedProtocolDone");
        }

        /// <summary>Excludes the first node waiting to be excluded; null when none waits.</summary>
        public IDeviceInfo RemoveNodeFromNetwork()
        {
            Stick.Note("RemoveNodeFromNetwork");
            DeviceInfo node;
            lock (toExclude)
            {
                node = toExclude.Select(Node).FirstOrDefault(n => n != null);
                if (node == null)
                    return null;
                toExclude.Remove(node.Id);
            }
            lock (IncludedNodes)
                IncludedNodes.Remove(node);
            return node;
        }

        /// <summary>The node finds its neighbours again: only those still in the network and alive remain.</summary>
        public RequestNeighborUpdateStatuses RequestNodeNeighborUpdate(byte nodeId)
        {
            Stick.Note("RequestNodeNeighborUpdate " + nodeId);
            DeviceInfo node = Node(nodeId);
            if (node == null || node.Dead)
                return RequestNeighborUpdateStatuses.Failed;
            node.Neighbors = node.Neighbors.Where(n => { DeviceInfo other = Node(n); return other != null && !other.Dead; }).ToList();
            return RequestNeighborUpdateStatuses.Done;
        }

        public void Close()
        {
            ConnectionStatus = ConnectionStatuses.Disconnected;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class SessionLayer
    {
        readonly Device device;

        internal SessionLayer(Device device) { this.device = device; }

        /// <summary>A raw serial request: recorded as the function id and its payload.</summary>
        public bool ExecuteRequest(byte functionId, byte[] payload)
        {
            Stick.Note("ExecuteRequest " + functionId.ToString("X2") + " " + Stick.Hex(payload));
            return true;
        }
    }
}
