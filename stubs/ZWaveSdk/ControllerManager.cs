// Stands in for the SDK's PC-controller application layer: the controller manager with its document
// model and actions (Zensys.PCController.Controllers, .Models) and the Intel HEX reader (.Classes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SELNERIO.HA.DeviceController.Common;
using Zensys.Framework;
using Zensys.PCController.Models;
using Zensys.ZWave;
using Zensys.ZWave.Devices;
using Zensys.ZWave.Enums;
using Zensys.ZWave.Events;
using Zensys.ZWave.SerialPortApplication.Devices;
using Zensys.ZWave.ZWaveHAL.Actions;

namespace Zensys.PCController.Controllers
{
    public class ControllerManager
    {
        public static ControllerManager Instance { get; } = new ControllerManager();

        public XmlDataManager XmlDataManager { get; } = new XmlDataManager();
        public DocumentModel DocumentModel { get; } = new DocumentModel();
        public ActionsCollection Actions { get; } = new ActionsCollection();
        public LogManager LogManager { get; } = new LogManager();
        public ExceptionManager ExceptionManager { get; } = new ExceptionManager();

        /// <summary>Frames held for sleeping nodes, by node id, until the node wakes up.</summary>
        public Dictionary<byte, List<QueueAction>> FramesToSend { get; } = new Dictionary<byte, List<QueueAction>>();
        public bool ProgressActionCanceled { get; set; }

        public void Start(object mainForm)
        {
        }

        public void stop()
        {
            lock (FramesToSend)
                FramesToSend.Clear();
        }

        /// <summary>Runs the action with its arguments (missing ones as null) and returns its result.</summary>
        public object DoAction(Delegate action, object[] args, string progressText, bool isCancelable, byte functionId)
        {
            try
            {
                return action.DynamicInvoke(args ?? new object[action.GetType().GetMethod("Invoke").GetParameters().Length]);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public object DoAction(Delegate action, object[] args, string progressText, bool isCancelable, QueuePriority priority, byte functionId = 0)
        {
            return DoAction(action, args, progressText, isCancelable, functionId);
        }

        public object DoAction(QueueAction action)
        {
            return DoAction(action.ActionHandler, action.ActionHandlerParameters, action.Name, true, action.FunctionId);
        }

        /// <summary>Holds a send for its device (the second action argument) until that node wakes up.</summary>
        public void AddQueueCommand(QueueAction action)
        {
            byte nodeId = ((IDeviceInfo)action.ActionHandlerParameters[1]).Id;
            lock (FramesToSend)
            {
                if (!FramesToSend.ContainsKey(nodeId))
                    FramesToSend[nodeId] = new List<QueueAction>();
                FramesToSend[nodeId].Add(action);
            }
        }

        public object ExecuteQueueCommand(QueueAction action)
        {
            return DoAction(action);
        }
    }

    public class ActionsCollection
    {
        public CommonActions CommonActions { get; } = new CommonActions();
        public ControllerFormActions ControllerFormActions { get; } = new ControllerFormActions();
        public NodeFormActions NodeFormActions { get; } = new NodeFormActions();
    }

    public class CommonActions
    {
        public void FinalizeEntryPointHAL()
        {
        }

        /// <summary>
        /// Opens the stick named by the URI (a stick file; "socket:///path" names one too). Gives null
        /// and the error text when it cannot be opened.
        /// </summary>
        public IController DetectDevice(string uri, bool isSocket, out string errorMessage)
        {
            return ZWaveStick.Stick.Open(isSocket ? uri.Substring(uri.IndexOf("socket:///") + 10) : uri, out errorMessage);
        }

        public void SetUpController(string networkKey)
        {
        }

        public void SetUpController()
        {
        }
    }

    public class ControllerFormActions
    {
        public ControllerHAL ControllerHAL { get; } = new ControllerHAL();
    }

    public class ControllerHAL
    {
        public event EventHandler<FirmwareMetaDataErrorReceivedEventArgs> FirmwareMetaDataErrorReceived;
        public event EventHandler<FirmwareMDUpdateProgressChangedEventArgs> FirmwareMetaDataUpdateProgressChanged;
        public event EventHandler<FirmwareMDUpdateCompletedEventArgs> FirmwareMetaDataUpdateCompleted;

        /// <summary>CRC-16 CCITT: polynomial 0x1021, initial value 0x1D0F, most significant bit first.</summary>
        public ushort CalcCrc16(List<byte> data)
        {
            ushort crc = 0x1D0F;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// Sends the node the update request (ids and CRC), then the image in numbered fragments,
        /// reporting progress after each and completion at the end; a node that does not take a
        /// frame ends the update with an error.
        /// </summary>
        public void FirmwareMetaDataUpdateAction(IController controller, IDeviceInfo device, byte[] data,
            byte manufacturerId1, byte manufacturerId2, byte firmwareId1, byte firmwareId2, byte crc1, byte crc2)
        {
            const int fragmentSize = 40;
            Device stick = controller as Device;
            if (stick == null || !stick.Send(device.Id, new byte[] { 0x7A, 0x03, manufacturerId1, manufacturerId2, firmwareId1, firmwareId2, crc1, crc2 }))
            {
                FirmwareMetaDataErrorReceived?.Invoke(this, new FirmwareMetaDataErrorReceivedEventArgs { Message = "Node " + device.Id + " did not take the update request" });
                return;
            }
            int sent = 0;
            for (int report = 1; sent < data.Length; report++)
            {
                int count = Math.Min(fragmentSize, data.Length - sent);
                bool last = sent + count == data.Length;
                var frame = new List<byte> { 0x7A, 0x06, (byte)((last ? 0x80 : 0) | (report >> 8)), (byte)report };
                frame.AddRange(data.Skip(sent).Take(count));
                if (!stick.Send(device.Id, frame.ToArray()))
                {
                    FirmwareMetaDataUpdateCompleted?.Invoke(this, new FirmwareMDUpdateCompletedEventArgs { Status = 1, Message = "Node " + device.Id + " stopped taking fragments at byte " + sent });
                    return;
                }
                sent += count;
                FirmwareMetaDataUpdateProgressChanged?.Invoke(this, new FirmwareMDUpdateProgressChangedEventArgs { Current = sent, Maximum = data.Length });
            }
            FirmwareMetaDataUpdateCompleted?.Invoke(this, new FirmwareMDUpdateCompletedEventArgs { Status = 0xFF, Message = "Node " + device.Id + " took " + data.Length + " bytes" });
        }
    }

    public class NodeFormActions
    {
        public NodeActionsHAL ActionsHAL { get; } = new NodeActionsHAL();
    }

    public class NodeActionsHAL
    {
        /// <summary>Hands the primary role to the controller node waiting to be included.</summary>
        public IDeviceInfo ShiftControllerAction(IController controller)
        {
            return controller.AddNodeToNetwork(Mode.AddNodeAny);
        }
    }
}

namespace Zensys.PCController.Models
{
    public class DocumentModel
    {
        public IController Controller { get; set; }

        /// <summary>The nodes of the open controller (none when no controller is open).</summary>
        public IEnumerable<IDeviceInfo> Devices { get { return Controller == null ? new List<IDeviceInfo>() : Controller.IncludedNodes; } }

        public TopologyMapItemCollection TopologyMapItemCollection { get; } = new TopologyMapItemCollection();

        public void SetUpController(IController controller)
        {
            Controller = controller;
        }
    }

    public class TopologyMapItem
    {
        public TopologyMapItem(IDeviceInfo device, byte[] deviceRoutingInfo, XmlDataManager xmlDataManager)
        {
            Device = device;
            DeviceRoutingInfo = deviceRoutingInfo;
        }

        public IDeviceInfo Device { get; private set; }
        public byte[] DeviceRoutingInfo { get; private set; }
    }

    public class TopologyMapItemCollection : List<TopologyMapItem>
    {
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }
    }
}

namespace Zensys.PCController.Classes
{
    public static class HexFileHelper
    {
        /// <summary>
        /// Reads an Intel HEX file into 64 KB segments keyed by the upper address word; each segment
        /// runs from offset 0 to its highest byte written, unwritten bytes being the fill byte.
        /// </summary>
        public static SortedList<short, List<byte>> ReadIntelHexFile(string fileName, byte fill)
        {
            var segments = new SortedList<short, List<byte>>();
            int baseAddress = 0;
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line[0] != ':')
                    throw new FormatException("Not an Intel HEX line: " + line);
                byte[] record = Tools.FromHexString(line.Substring(1));
                if (record.Length < 5 || record.Length != record[0] + 5 || record.Aggregate(0, (s, b) => s + b) % 256 != 0)
                    throw new FormatException("Bad Intel HEX record: " + line);
                int offset = (record[1] << 8) | record[2];
                switch (record[3])
                {
                    case 0x00:
                        for (int i = 0; i < record[0]; i++)
                        {
                            int address = baseAddress + offset + i;
                            short key = (short)(address >> 16);
                            if (!segments.ContainsKey(key))
                                segments[key] = new List<byte>();
                            List<byte> segment = segments[key];
                            while (segment.Count <= (address & 0xFFFF))
                                segment.Add(fill);
                            segment[address & 0xFFFF] = record[4 + i];
                        }
                        break;
                    case 0x01:
                        return segments;
                    case 0x02:
                        baseAddress = ((record[4] << 8) | record[5]) << 4;
                        break;
                    case 0x04:
                        baseAddress = ((record[4] << 8) | record[5]) << 16;
                        break;
                }
            }
            return segments;
        }

        /// <summary>The image from address 0 to its last byte written, gaps filled with the fill byte.</summary>
        public static byte[] GetBytes(SortedList<short, List<byte>> segments, byte fill)
        {
            var image = new List<byte>();
            foreach (var segment in segments)
            {
                int start = (ushort)segment.Key << 16;
                while (image.Count < start)
                    image.Add(fill);
                image.AddRange(segment.Value);
            }
            return image.ToArray();
        }
    }
}
