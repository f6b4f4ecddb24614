using System;
using WebSocket4Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using SELNERIO.Common;
using SELNERIO.HA.DeviceController.Common;
using SELNERIO.HA.DeviceController.Common.Device;

namespace InControl.SocketClient
{
    public class SocketClient
    {
        /// <summary>
        /// Replaced by rebuildSocket; read under lock(this) in sendMessage and isConnected, but not
        /// in connect or disconnect.
        /// </summary>
        WebSocket socket;
        string server;
        int port;
        string password;

        public delegate void DevicesChangedEventHandler(List<HaDevice> changedDevices);
        public event DevicesChangedEventHandler onDevicesChanged;

        public delegate void SceneActivationButtonPressed(Guid deviceId, byte sceneButtonId);
        public event SceneActivationButtonPressed onSceneActivationButtonPressed;

        public delegate void DeviceErrorEventDelegate(Guid deviceId, String message);
        public event DeviceErrorEventDelegate onDeviceError;

        public delegate void DeviceRecoveredEventDelegate(Guid deviceId);
        public event DeviceRecoveredEventDelegate onDeviceRecovered;

        public delegate void RaiseMessageEventHandler(string message, string title);
        public event RaiseMessageEventHandler onRaiseMessage;

        public event EventHandler onDismissMessage;

        public delegate void RaiseHistoryReceivedEventHandler(HistoryDto history);
        public event RaiseHistoryReceivedEventHandler onHistoryItemReceived;
        public delegate void TopologyReceivedEventHandler(List<TopologyMapItem> topology);
        public event TopologyReceivedEventHandler onTopologyReceived;
        public delegate void ManufacturerInfoEventHandler(ManufacturerInfo info);
        public event ManufacturerInfoEventHandler onManufacturerInfoReceived;
        public delegate void NodeHealedEventHandler(byte nodeId, bool success);
        public event NodeHealedEventHandler onNodeHealed;
        public delegate void RecoveryModeStartedEventHandler(bool started);
        public event RecoveryModeStartedEventHandler onRecoveryModeStarted;
        public delegate void StatusUpdateEventHandler(Guid? deviceId, string message, double percent, bool showPercent, bool showStatus);
        public event StatusUpdateEventHandler onStatusUpdate;
        public delegate void RoomChangedOccupancyStatusEventHandler(Guid roomId, bool isOccupied, DateTime? occupanyTimerStartTime, TimeSpan occupanyTimeout, DateTime? occupancyStartTime);
        public event RoomChangedOccupancyStatusEventHandler onRoomOccupancyChange;

        public delegate void SceneTriggerLogEventHandler(List<SceneTriggerLogDto> logs);
        public event SceneTriggerLogEventHandler onSceneTriggerLogReceived;

        public delegate void IrrigationDataReceivedEventHandler(Guid deviceId, IrrigationData data);
        public event IrrigationDataReceivedEventHandler onIrrigationDataReceived;
        
        /// <summary>
        /// Set by each "topologydevices" message to the last list received, before
        /// onTopologyReceived is raised.
        /// </summary>
        public List<TopologyMapItem> topology { get; set; }

        /// <summary>
        /// Lets a message name only the types the server sends: the value dictionary and the common library's classes.
        /// </summary>
        class MessageTypeBinder : DefaultSerializationBinder
        {
            /// <summary>
            /// Runs for every $type name in an incoming message, nested ones included. The base
            /// binder resolves the name, and the check rejects any type that is neither
            /// Dictionary&lt;String, Object&gt; nor from the assembly that defines HaCommand. For
            /// example, a List&lt;HaDevice&gt; comes from the core library, so it throws here. The
            /// throw aborts the whole deserialization, and socket_MessageReceived logs it.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = base.BindToType(assemblyName, typeName);
                if (type != typeof(Dictionary<String, Object>) && type.Assembly != typeof(HaCommand).Assembly)
                    throw new JsonSerializationException("Type not allowed in a message: " + type);
                return type;
            }
        }

        public SocketClient(string server, int port, string password)
        {
            this.server = server;
            this.port = port;
            this.password = password;            
            // The constructor only builds the socket; no connection is made until connect() is
            // called.
            rebuildSocket();
        }
       
        /// <summary>
        /// Creates a fresh, unopened socket for the stored server and port and attaches this
        /// client's handlers to it. The lock keeps sendMessage and isConnected from seeing the
        /// field while it is being swapped.
        /// </summary>
        public void rebuildSocket()
        {
            lock (this)
            {
                socket = new WebSocket(
                                               string.Format("ws://{0}:{1}/websocket", server, port)
                                                 , "", null, null, "", "", WebSocketVersion.None);
                socket.Security.AllowUnstrustedCertificate = false;
                socket.Opened += socket_Opened;
                socket.Closed += socket_Closed;
                socket.Error += socket_Error;
                socket.MessageReceived += socket_MessageReceived;
            }
        }
      
        void socket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            // Only an exact SocketException triggers a rebuild; other errors are ignored. The
            // rebuilt socket is not opened here.
            if (e.Exception.GetType() == typeof(System.Net.Sockets.SocketException))
            {
                rebuildSocket();
            }
        }

        public void connect()
        {
            socket.Open();
        }

        public void disconnect()
        {
            socket.Close();
        }

        /// <summary>
        /// TypeNameHandling.All writes $type names so the receiver can restore concrete types. A
        /// command sent while the socket is not Open is dropped, with no exception and no queueing.
        /// The lock stops rebuildSocket from swapping the socket between the state check and Send.
        /// </summary>
        public void sendMessage(HaCommand command)
        {
            lock (this)
            {
                string data;
                if (socket.State == WebSocketState.Open)
                {
                    data = JsonConvert.SerializeObject(command, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All });
                    socket.Send(data);
                }
            }
        }

        void socket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Any exception in parsing or dispatch, including one thrown by an event handler or a
            // missing dictionary key, ends here and is only logged. One bad message therefore does
            // not stop later ones.
            try
            {
                String data = e.Message;
                // The binder is applied only on receive, so the server's message can name only
                // permitted types.
                HaCommand incomingCommand = JsonConvert.DeserializeObject<HaCommand>(data, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All, SerializationBinder = new MessageTypeBinder() });
                // Messages without a commandType are ignored, and so are unknown types, because
                // the switch has no default.
                if (incomingCommand.commandType == null)
                    return;
                // Matching is case-insensitive: "SceneActivatedByDevice" and
                // "sceneactivatedbydevice" reach the same case.
                switch (incomingCommand.commandType.ToLowerInvariant())
                {
                    case "sceneactivatedbydevice":
                        {
                            String sceneNumber = ((Dictionary<String, Object>)incomingCommand.commandData)["sceneId"].ToString();
                            String deviceId = ((Dictionary<String, Object>)incomingCommand.commandData)["deviceId"].ToString();
                            Guid deviceGuid;
                            // If parsing fails, the TryParse calls here leave Guid.Empty and 0.
                            // For example, sceneId "300" overflows a byte, so the handler receives
                            // 0 instead of the message being dropped.
                            Guid.TryParse(deviceId, out deviceGuid);
                            byte sceneId;
                            byte.TryParse(sceneNumber, out sceneId);
                            if (onSceneActivationButtonPressed != null)
                                onSceneActivationButtonPressed(deviceGuid, sceneId);
                        }
                        break;

                    case "devicereportserror":
                        {
                            // Unlike the scene case, Guid.Parse throws on a malformed id, so the
                            // event is not raised and the outer catch logs it.
                            Guid deviceId = Guid.Parse(((Dictionary<String, Object>)incomingCommand.commandData)["deviceId"].ToString());
                            string errorMessage = ((Dictionary<String, Object>)incomingCommand.commandData)["message"].ToString();
                            if (onDeviceError != null)
                                onDeviceError(deviceId, errorMessage);
                        }
                        break;

                    case "devicereportsrecovery":
                        {
                            Guid deviceId = Guid.Parse(((Dictionary<String, Object>)incomingCommand.commandData)["deviceId"].ToString());
                            if (onDeviceRecovered != null)
                                onDeviceRecovered(deviceId);
                        }
                        break;

                    // Both command names expect a "devices" array, which Json.NET keeps as a
                    // JArray inside an object dictionary. Each element is converted separately,
                    // and all of them are delivered in one list.
                    case "devices":
                    case "device":
                    {
                        List<HaDevice> changedDevices = new List<HaDevice>();
                        JArray deviceList = (JArray)((Dictionary<String, Object>)incomingCommand.commandData)["devices"];
                        foreach (JToken jdevice in deviceList)
                        {
                            HaDevice device = jdevice.ToObject<HaDevice>();
                            changedDevices.Add(device);
                        }
                        if (onDevicesChanged != null)
                            onDevicesChanged(changedDevices);
                    }
                        break;
                    case "dismisscontrollermessage":
                        if (onDismissMessage != null)
                            onDismissMessage(null, null);
                        break;

                    case "raisecontrollermessage":
                        {
                            String message = ((Dictionary<String, Object>)incomingCommand.commandData)["message"].ToString();
                            String messageTitle = "Message";
                            // The title is optional and falls back to "Message"; the "message" key
                            // is required.
                            if(((Dictionary<String, Object>)incomingCommand.commandData).ContainsKey("title"))
                                messageTitle = ((Dictionary<String, Object>)incomingCommand.commandData)["title"].ToString();
                            if (onRaiseMessage != null)
                                onRaiseMessage(message, messageTitle);
                        }
                        break;
                    case "events":
                        {
                            List<HistoryDto> events = new List<HistoryDto>();

                            JArray eventList = (JArray)((Dictionary<String, Object>)incomingCommand.commandData)["events"];
                            // The handler is raised once per array element, in array order, rather
                            // than once with a batch.
                            foreach (JToken jevent in eventList)
                            {
                                if (onHistoryItemReceived != null)
                                    onHistoryItemReceived(jevent.ToObject<HistoryDto>());
                            }
                        }
                        break;
                    case "topologydevices":
                        {
                            // The "topology" token is turned back into JSON text and parsed as a
                            // list of TopologyMapItem.
                            topology = JsonConvert.DeserializeObject<List<TopologyMapItem>>(((Dictionary<String, Object>)incomingCommand.commandData)["topology"].ToString());

                            if (onTopologyReceived != null)
                                onTopologyReceived(topology);
                        }
                        break;

                    case "startedrecoverymode":
                        if (onRecoveryModeStarted != null)
                        {
                            // The "started" key is read only when a handler is attached; the
                            // direct unboxing cast throws if the value is not a boxed bool.
                            bool started = (bool)((Dictionary<String, Object>)incomingCommand.commandData)["started"];
                            onRecoveryModeStarted(started);
                        }
                        break;
                    case "manufacturerinfo":
                        {
                            // The cast with as yields a ManufacturerInfo only if the value was
                            // materialized as that type through its $type name. Any other value,
                            // such as a JObject, gives null, and the handler still receives it.
                            ManufacturerInfo info = ((Dictionary<String, Object>)incomingCommand.commandData)["manufacturerInfo"] as ManufacturerInfo;
                            if (onManufacturerInfoReceived != null)
                                onManufacturerInfoReceived(info);
                        }
                        break;
                    case "nodehealed":
                        byte nodeId = 0;
                        bool success = false;
                        // Keys missing from this message are not errors: nodeId stays 0 and
                        // success stays false. Values that fail to parse also leave those
                        // defaults. Exceptions, including ones from the handler, are logged here
                        // with a more specific message.
                        try
                        {
                            if (((Dictionary<String, Object>)incomingCommand.commandData).ContainsKey("nodeId"))
                            {
                                byte.TryParse(((Dictionary<String, Object>)incomingCommand.commandData)["nodeId"].ToString(), out nodeId);
                            }
                            if (((Dictionary<String, Object>)incomingCommand.commandData).ContainsKey("success"))
                            {
                                bool.TryParse(((Dictionary<String, Object>)incomingCommand.commandData)["success"].ToString(), out success);
                            }
                            if (onNodeHealed != null)
                            {
                                onNodeHealed(nodeId, success);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.writeLog("SocketClient: node healed not handled", ex);
                        }
                        break;
                    case "statusmessage":
                        {
                            try
                            {
                                string message = ((Dictionary<String, Object>)incomingCommand.commandData)["message"].ToString();
                                double percent = (double)((Dictionary<String, Object>)incomingCommand.commandData)["percent"];
                                bool showPercent = (bool)((Dictionary<String, Object>)incomingCommand.commandData)["showPercent"];
                                bool showMessage = (bool)((Dictionary<String, Object>)incomingCommand.commandData)["showMessage"];
                                string deviceId = (string)((Dictionary<String, Object>)incomingCommand.commandData)["deviceId"];
                                // new Guid() is Guid.Empty, which stays in place if TryParse
                                // fails.
                                Guid deviceid = new Guid();
                                if (deviceId != null)
                                {
                                    Guid.TryParse(deviceId, out deviceid);
                                }
                                if (onStatusUpdate != null)
                                {
                                    // A JSON null deviceId reaches handlers as a null Guid?. A
                                    // present but malformed id reaches them as Guid.Empty instead.
                                    onStatusUpdate(deviceId != null ? (Guid?)deviceid : null, message, percent, showPercent, showMessage);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.writeLog("SocketClient: status message not handled", ex);
                            }
                        }
                        break;
                    case "roomupdate":
                        {
                            try
                            {
                                string roomId = ((Dictionary<String, Object>)incomingCommand.commandData)["roomId"].ToString();
                                Guid roomGuid;
                                Guid.TryParse(roomId, out roomGuid);
                                bool isOccupied = (bool)((Dictionary<String, Object>)incomingCommand.commandData)["isOccupied"];
                                // The timestamps are cast straight to DateTime?, so a JSON null
                                // gives null. A value that Json.NET did not read as a date throws,
                                // and the catch below logs it.
                                DateTime? occupanyTimerStartTime = (DateTime?)((Dictionary<String, Object>)incomingCommand.commandData)["occupanyTimerStartTime"];
                                string occupanyTimeout = ((Dictionary<String, Object>)incomingCommand.commandData)["occupanyTimeout"].ToString();
                                TimeSpan timeout;
                                // The timeout is text parsed as a TimeSpan. For example,
                                // "00:15:00" gives 15 minutes, and unparseable text gives
                                // TimeSpan.Zero.
                                TimeSpan.TryParse(occupanyTimeout, out timeout);
                                DateTime? occupancyStartTime = (DateTime?)((Dictionary<String, Object>)incomingCommand.commandData)["occupancyStartTime"];
                                if (onRoomOccupancyChange != null)
                                    onRoomOccupancyChange(roomGuid, isOccupied, occupanyTimerStartTime, timeout, occupancyStartTime);
                            }
                            catch (Exception ex)
                            {
                                Logger.writeLog("SocketClient: room update not handled", ex);
                            }
                        }
                        break;
                    case "scenetriggerlogs":
                        {
                            try
                            {
                                // The "logs" token is turned back into JSON text and parsed again
                                // as a typed list, in the same way as topology.
                                List<SceneTriggerLogDto> logs = JsonConvert.DeserializeObject<List<SceneTriggerLogDto>>(((Dictionary<String, Object>)incomingCommand.commandData)["logs"].ToString());
                                if (onSceneTriggerLogReceived != null)
                                    onSceneTriggerLogReceived(logs);
                            }
                            catch (Exception ex)
                            {
                                Logger.writeLog("SocketClient: scene trigger logs not handled", ex);
                            }
                        }
                        break;
                    case "irrigationdata":
                        {
                            try
                            {
                                // If deviceId is JSON null, this gives null and then Guid.Empty.
                                // Unlike the status message, handlers never receive a null id.
                                string deviceIdString = (string)((Dictionary<String, Object>)incomingCommand.commandData)["deviceId"];
                                Guid deviceId = new Guid();
                                if (deviceIdString != null)
                                {
                                    Guid.TryParse(deviceIdString, out deviceId);
                                }
                                // Like manufacturerInfo, the value is null unless it was
                                // materialized as IrrigationData from its $type name.
                                IrrigationData irrigationData = ((Dictionary<String, Object>)incomingCommand.commandData)["irrigationData"] as IrrigationData;

                                if (onIrrigationDataReceived != null)
                                {
                                    onIrrigationDataReceived(deviceId, irrigationData);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.writeLog("SocketClient: irrigation data not handled", ex);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.writeLog("SocketClient: message not handled", ex);
            }
        }

        void socket_Closed(object sender, EventArgs e)
        {
            int a = 0;
            a++;
        }

        void socket_Opened(object sender, EventArgs e)
        {
            int a = 0;
            a++;
        }

        /// <summary>
        /// Connecting counts as connected here, so this can be true while sendMessage would still
        /// drop commands because the state is not yet Open.
        /// </summary>
        public bool isConnected
        {
            get
            {
                bool isConnected;
                lock (this)
                {
                    isConnected = socket.State == WebSocketState.Open || socket.State == WebSocketState.Connecting;
                }
                return isConnected;
            }
        }
    }
}
