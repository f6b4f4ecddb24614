/*
 * Wraps one Z-Wave USB controller, named by the device URI given to the constructor, and exposes
 * its node list, connection state and notification events. The constructor creates a high-priority
 * and a low-priority concurrent command queue, then starts a background thread that runs
 * processQueuedCommands. The device list is built lazily from the shared ControllerManager
 * document model under its own lock. Manufacturer and firmware queries send their request on a
 * separate thread, then block the caller on a wait handle tied to the name of the expected report,
 * for at most 35 seconds.
 */
namespace InControlZWaveController
{
    using System;
    using System.Collections.Generic;
    using Zensys.ZWave.Devices;
    using Zensys.ZWave.Enums;
    using Zensys.PCController.Controllers;
    using Zensys.ZWave.ZWaveHAL;
    using Zensys.ZWave;
    using SELNERIO.HA.DeviceController.Common;
    using Zensys.ZWave.ZWaveHAL.Actions;
    using System.Threading;
    using System.Linq;
    using System.Xml.Serialization;

    using SELNERIO.Common;
    using System.Collections.Concurrent;
    
    public partial class Controller
    {
        private const short POLY = 4129;

        /// <delegate name="NodeDelayedEventHandler">
        /// A Node's ping has timed out.
        /// <param name="nodeId">The ID of the node that delayed</param>        
        /// <param name="delayMs">The duration that the Node delayed in milliseconds</param>
        /// </delegate>
        public event NodeDelayedEventHandler onNodeDelayed;

        /// <delegate name="NodeCommsFailed"> 
        /// The Node's communication with the network has failed.
        /// </delegate> 
        public event NodeCommsFailed nodeCommunicationFailed;

        /// <delegate name="ControllerErrorEventHandler"> 
        /// The controller has reported an Error.
        /// <param name="errorMessage">The controller provided error message (if any)</param>        
        /// </delegate> 
        public event ControllerErrorEventHandler onControllerError;

        /// <delegate name="DeviceEventHandler"> 
        /// The Controller Device has changed something that will need to be exchanged with the Master   
        /// </delegate> 
        /// 
        public event DeviceEventHandler onDeviceEvent;

        /// <summary>
        /// Holds the serial-port device ID; getComName looks for a PnP serial-port entry whose
        /// DeviceID equals this value.
        /// </summary>
        public string controllerUri { get; set; }
        /// <summary>
        /// Caption of the port this controller was meant to use; an empty value turns off the port
        /// check in isConnected and makes isComAvailable false.
        /// </summary>
        private string originalComPortDeviceName { get; set; }

        private List<ZNode> _devices;
        /// <summary>
        /// Loads the list on first use by wrapping each document-model device with
        /// ZNode.createZNode, and caches it in _devices.
        /// </summary>
        public List<ZNode> devices 
        { 
            get 
            {
                lock (devicesLocked)
                {
                    // An empty list counts as not loaded, so each access retries while the stick
                    // reports no devices.
                    if (_devices == null || _devices.Count == 0) // aka: not initialized
                    {
                        try
                        {
                            _devices = ControllerManager.DocumentModel.Devices.Select(n => { return ZNode.createZNode(n); }).ToList();

                            if (_devices.Count == 0)
                            {
                                // With no devices, the controller is set up again with the stored
                                // network key; this runs on every access that finds the list
                                // empty.
                                ControllerManager.Actions.CommonActions.SetUpController(this.networkKey);

                                // For example, if the connection started two minutes ago, no error
                                // is raised; after three minutes, each empty access raises
                                // onControllerError again.
                                if ((DateTime.Now - this.controllerConnectionStarted).TotalMinutes > 3)
                                {
                                    if (this.onControllerError != null)
                                    {
                                        this.onControllerError("USB stick did not load devices.");
                                    }                                    
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // This fresh empty list is not stored, so _devices stays as it was and
                            // the next access tries again.
                            return new List<ZNode>();
                        }
                    }
                }

                // Callers get the shared cached list itself, and use it outside devicesLocked.
                return _devices;
            }
        }
        /// <summary>
        /// Returns the current onDeviceLevelChanged delegate, which is null when no handler is
        /// subscribed.
        /// </summary>
        private DeviceLevelChangedEventHandler MarkedDeviceChanged { get { return onDeviceLevelChanged; } }
        public event DeviceLevelChangedEventHandler onDeviceLevelChanged;

        public event SceneActivatedEventHandler onSceneActivated;

        public event DeviceLogEventHandler onDeviceLog;

        public event DeviceErrorEventHandler onDeviceError;

        //This occurs when a device goes from a Timeout status to being functional
        public event DeviceOkEventHandler onDeviceRecovered;

        public event NodeCCReportChangedEventHandler onDeviceCCReportChanged;

        public event FirmwareStatusChange onFirmwareStatusChange;

        public event DeviceInclusionStatusChange onDeviceIncludeStatusChange;

        /// <summary>
        /// Each of these properties reads through the ControllerManager singleton on every access;
        /// nothing is cached in this class.
        /// </summary>
        private XmlDataManager xmlDataManager { get { return ControllerManager.Instance.XmlDataManager; } }

        private ControllerManager ControllerManager { get { return ControllerManager.Instance; } }

        private IController controller { get { return ControllerManager.DocumentModel.Controller; } }
        public IDataAccessor dataAccessor { get; set; }

        private DateTime controllerConnectionStarted;
        private string networkKey;
        /// <summary>
        /// Guards only the lazy load inside devices, not later reads or changes to the list.
        /// </summary>
        private object devicesLocked = new object();
        private DateTime lastSecurityCommunication;
        public CommandClassViewActions CommandClassHAL;
        private NodesViewActions NodesHAL;
        private List<byte> auditNodes;
        private byte firmwareUpdatingNodeId; // 0 = no firmware updating is on-going
        private bool didPriorPollTimeOut;
        private bool isWaitingForNodeInfoResponse;
        private DateTime nodeInfoResponseStarted;

        /// <summary>
        /// Both queues are created in the constructor before the worker thread starts, so the
        /// thread never sees them null.
        /// </summary>
        private ConcurrentQueue<SendCommandData> sendDataHighPriorityQueue;
        private ConcurrentQueue<SendCommandData> sendDataLowPriorityQueue;
        private Dictionary<byte, CommandQueueItem> queueWaitHandles = new Dictionary<byte, CommandQueueItem>();
        private Thread queueProcessor;
        private bool shouldProcessCommands; // used to abort processing commands
        private bool isFinishedProcessingCommands;
        private byte currentZWaveCommand;

        /// <summary>
        /// Returns true only for the static or portable controller library; any other value gives
        /// false.
        /// </summary>
        public bool IsControllerLibrary(Libraries library)
        {
            return
                library == Libraries.Static_Controller_Library ||
                library == Libraries.Portable_Controller_Library;

        }


        /// <summary>
        /// Each instance starts its own background worker at construction, so creating a Controller
        /// begins command processing at once.
        /// </summary>
        public Controller(string usbStickUri)
        {
            this.controllerUri = usbStickUri;

            sendDataHighPriorityQueue = new ConcurrentQueue<SendCommandData>();
            sendDataLowPriorityQueue = new ConcurrentQueue<SendCommandData>();

            this.startQueueProcessor();

        }

        private void startQueueProcessor()
        {
           
            // The flag is set before the thread starts, so a stop that follows at once is not undone.
            // Any exception ends the thread silently, and after that queued commands are no longer processed.
            this.shouldProcessCommands = true;
            this.queueProcessor = new Thread(() => { try { this.processQueuedCommands(); } catch { } });
            this.queueProcessor.IsBackground = true;
            this.isFinishedProcessingCommands = false;
            this.queueProcessor.Start();

        }

        /// <summary>
        /// Only clears the flag; the thread is neither joined nor aborted here, and
        /// isFinishedProcessingCommands is not changed.
        /// </summary>
        private void stopQueueProcessor()
        {
            this.shouldProcessCommands = false;
        }
        

        public byte id { get { return controller.Id; } }//Also its nodeId


        /// <summary>
        /// Returns false when the manager, its document model or its controller is missing, so the
        /// properties below never dereference null.
        /// </summary>
        public bool isConnected
        {
            get
            {
                if (ControllerManager == null || ControllerManager.DocumentModel == null || ControllerManager.DocumentModel.Controller == null)
                {
                    return false;
                }

                if (this.originalComPortDeviceName != "" && ControllerManager.DocumentModel.Controller.ConnectionStatus == ConnectionStatuses.Connected && this.originalComPortDeviceName != this.getComName())
                { //If the com this controller was originally intended to connect to is not available, then it is considered disconnected, even if there is a different controller on the same port.
                    return false;
                }

                // For example, if the caption recorded at connection time matches the current one,
                // the result depends only on the reported connection status.
                return controller.ConnectionStatus == ConnectionStatuses.Connected;
            }
        }

        /// <summary>
        /// True only when an original caption was recorded and the port with this URI still shows
        /// that same caption.
        /// </summary>
        public bool isComAvailable
        {
            get
            {
                return this.originalComPortDeviceName != "" && this.originalComPortDeviceName == this.getComName();
            }
        }

        /// <summary>
        /// Returns the Caption of the PnP serial-port device whose DeviceID equals controllerUri,
        /// or an empty string.
        /// </summary>
        private string getComName()
        {
            string comName = this.controllerUri;

            var serialPorts = Zensys.Framework.ComputerSystemHardwareHelper.GetWin32PnPEntityClassSerialPortDevices();

            if (serialPorts != null && serialPorts.Count > 0)
            {
                Zensys.Framework.Win32PnPEntityClass comentr = serialPorts.Where(d => d.DeviceID == comName).FirstOrDefault();
                if (comentr != null)
                {
                    return comentr.Caption;
                }
                // Ports exist but none matches the URI; this gives the same empty result as when
                // no ports are found.
                return "";
            }

            return "";
        }

        /// <summary>
        /// Locks on the instance and creates the list on first use; duplicate node IDs are added
        /// again, not merged.
        /// </summary>
        public void addAuditNode(byte nodeId)
        {
            lock (this)
            {
                if (auditNodes == null)
                {
                    auditNodes = new List<byte>();
                }

                auditNodes.Add(nodeId);
            }
        }

        /// <summary>
        /// Returns at once for a null node; otherwise blocks the calling thread until the report
        /// arrives or the timeout passes.
        /// </summary>
        public void populateManufactureDetails(ZNode node)
        {
            if (node == null)
            {
                return;
            }

            using (EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                CommandQueueItem qItem = new CommandQueueItem();
                qItem.eventWaitHandle = eventWaitHandle;
                // The queued item is keyed to the report name, so the handle is meant to be set
                // when a matching report comes back.
                qItem.waitTriggerCommandName = "MANUFACTURER_SPECIFIC_REPORT";

                // The request is sent on a background thread, so this thread is free to wait on
                // the handle with a timeout.
                new Thread(() => this.sendManufacturerGet(node.nodeId, qItem)) { IsBackground = true }.Start();

                // Returns after the handle is signalled or 35000 ms pass, whichever comes first;
                // the caller is not told which one happened.
                eventWaitHandle.WaitOne(35000); // wait X number of seconds
            }
        }

        /// <summary>
        /// Uses the same send-and-wait pattern as populateManufactureDetails, but waits for
        /// FIRMWARE_MD_REPORT.
        /// </summary>
        public void populateFirmwareDetails(ZNode node)
        {

            if (node == null)
            {
                return;
            }


            using (EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                CommandQueueItem qItem = new CommandQueueItem();
                qItem.eventWaitHandle = eventWaitHandle;
                qItem.waitTriggerCommandName = "FIRMWARE_MD_REPORT";

                new Thread(() => this.sendFirmwareGet(node.nodeId, qItem)) { IsBackground = true }.Start();

                eventWaitHandle.WaitOne(35000);
            }
        }


        /// <summary>
        /// Forwards to the two-argument overload with false as the second argument.
        /// </summary>
        public CommandResult autoConfigureDevice(byte nodeId)
        {
            return this.autoConfigureDevice(nodeId, false);
        }

    }
}
