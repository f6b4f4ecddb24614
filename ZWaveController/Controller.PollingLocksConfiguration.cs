/*
 * Polls Z-Wave nodes by device type and by the command classes they list, and wraps
 * request-and-reply exchanges (configuration, associations, lock user codes) in blocking calls.
 * Requests are built from XML command definitions through xmlDataManager (FindCommand,
 * FillParameters, FillCommand) and passed to sendCommand with an optional CommandQueueItem and
 * priority. The blocking calls attach an EventWaitHandle to the queue item, mostly with a
 * waitTriggerCommandName. They send or start the request, wait a fixed 10 to 30 seconds, then read
 * the answer back from the ZNode that getNode returns. getNode works on the shared devices list
 * and adds a ZNode built from the controller's document model when the list has none for that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InControlZWaveController.CommandClassReports;
using IHAZensys.ZWave.CommandClasses;
using SELNERIO.Common;
using SELNERIO.HA.DeviceController.Common;
using Zensys.PCController.Controllers;
using Zensys.Framework;
using Zensys.ZWave;
using Zensys.ZWave.Application;
using Zensys.ZWave.Devices;
using Zensys.ZWave.ZWaveXml.Generated;
using System.Threading.Tasks;
using System.Text;

namespace InControlZWaveController
{
    public partial class Controller
    {
        /// <summary>
        /// This maps a color component id to a display name. Ids above 8 fall through to "Unknown".
        /// </summary>
        private string getColorComponentName(int componentId)
        {
            // Negative ids also reach the default branch, so any id outside 0..8 yields "Unknown".
            switch (componentId)
            {
                case 0: return "Warm White";
                case 1: return "Cool White";
                case 2: return "Red";
                case 3: return "Green";
                case 4: return "Blue";
                case 5: return "Amber";
                case 6: return "Cyan";
                case 7: return "Purple";
                case 8: return "Index";
                default: return "Unknown";
            }
        }        

        /// <summary>
        /// Sends the requests that fit the node's device type, then a level request, then one
        /// request per supported command class. With HIGH priority a queue item carrying a
        /// manual-reset handle goes with several of these requests, and the method blocks up to 10
        /// seconds and returns the node's level. With any other priority cqItem stays null, nothing
        /// is awaited and the result is always null.
        /// </summary>
        public byte? pollDevice(byte nodeId, QueuePriority queuePriority)
        {            
            IDeviceInfo dev = getNode(nodeId).deviceInfo;
            EventWaitHandle eweh = null;
            CommandQueueItem cqItem = null;
            if (queuePriority == QueuePriority.HIGH)
            {
                eweh = new EventWaitHandle(false, EventResetMode.ManualReset);
                cqItem = new CommandQueueItem() { eventWaitHandle = eweh };
            }

            bool isGarageDoor = false;
            // A device counts as a garage door only for generic type 0x40 together with specific
            // type 0x07; that choice sends it to the barrier request instead of the lock request.
            if (dev.Generic == 0x40 && dev.Specific == 0x07)
            {
                isGarageDoor = true;
            }

            // result is reassigned by the level request further down, so the values set in this
            // switch do not reach the timeout flag below.
            bool result = true;

            switch (dev.Type)
            {
                // These types need nothing type-specific; the shared level request below covers
                // them.
                case "Switch Remote":
                case "Switch Binary":                
                case "Switch Multilevel":                                                    
                    break;

                case "Sensor Multilevel":
                    result = requestSensorMultiLevel(nodeId, cqItem, queuePriority);                    
                    break;

                case "Entry Control":
                    if (!isGarageDoor)
                    {
                        result = requestDoorLockStatus(nodeId, cqItem, queuePriority);
                        requestBatteryUpdate(nodeId, queuePriority);
                    }
                    else
                    {
                        result = requestBarrierState(nodeId, cqItem, queuePriority);
                    }
                    break;

                case "Thermostat":
                    try
                    {
                        // Failures of the level read are ignored so the setpoint and mode requests
                        // still go out.
                        getDeviceLevel(dev, queuePriority);
                    }
                    catch (Exception ex)
                    {
                    }

                    ThermostatZNode tz = getNode(dev.Id) as ThermostatZNode;
                    if (tz != null)
                    {
                        tz.deviceInfo.CommandQueueOverrided = true;

                        // With no setpoints held in memory, the setpoint types are restored from
                        // the stored "setpoints" value. That value is a pipe-separated list of
                        // enum names; for "A|B|" the empty trailing piece is dropped by
                        // RemoveEmptyEntries.
                        if (tz.setpoints.Count == 0)
                        {
                            try
                            {

                                string setpointsSaved = dataAccessor.getData(dev.Id, "setpoints");

                                if (setpointsSaved != null)
                                {
                                    string[] splitSetpoints = setpointsSaved.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string ss in splitSetpoints)
                                    {
                                        ThermostatZNodeSetPointTypes parsedType;

                                        // Entries that do not parse as a
                                        // ThermostatZNodeSetPointTypes name or number are skipped
                                        // rather than stopping the restore.
                                        if (Enum.TryParse(ss, out parsedType))
                                        {
                                            ThermostatZNodeSetPoint tNodeSp = new ThermostatZNodeSetPoint();
                                            tNodeSp.setpointType = parsedType;
                                            tz.addSetpoint(tNodeSp);                                            
                                        }
                                    }
                                }
                            }
                            catch { }

                            // The supported setpoints are asked for when none were ever queried or
                            // when the restore found nothing. Restored setpoints are not read one
                            // by one in this poll; that happens in the else branch on a later
                            // poll.
                            if (!tz.hasQueriedSetpoints || tz.setpoints.Count == 0)
                            {                                
                                getThermostatSetpointSupported(nodeId, null, queuePriority);
                            }
                        }                                                
                        else
                        {
                            // Each known setpoint type is requested with the shared queue item;
                            // result keeps only the outcome of the last request.
                            foreach (KeyValuePair<ThermostatZNodeSetPointTypes, ThermostatZNodeSetPoint> kvp in tz.setpoints)
                            {
                                byte setpointType = (byte)kvp.Value.setpointType;
                                result = getThermostatSetpoint(nodeId, setpointType, cqItem, queuePriority);
                            }                            
                        }

                    }

                    requestSensorMultiLevel(nodeId, cqItem, queuePriority);
                    getThermostatOpState(nodeId, cqItem, queuePriority);
                    getThermostatFanState(nodeId, cqItem, queuePriority);

                    // Fan mode and system mode are requested without the queue item or the
                    // caller's priority.
                    getThermostatFanMode(nodeId);
                    getThermostatSysMode(nodeId);
                    try
                    {
                        // A battery update is sent at HIGH priority only for nodes that are not
                        // listening. If the node is not a ThermostatZNode, tz is null, the access
                        // throws and the empty catch skips the battery request.
                        if (!tz.deviceInfo.IsListening) { requestBatteryUpdate(nodeId, QueuePriority.HIGH); }
                    }
                    catch
                    {

                    }
                    break;

                case "Sensor Binary":
                    // Binary sensors use the overload with an extra byte argument, called with 1,
                    // 3 and 5, each sharing the same queue item.
                    requestSensorMultiLevel(nodeId, 1, cqItem, queuePriority);
                    requestSensorMultiLevel(nodeId, 3, cqItem, queuePriority);
                    requestSensorMultiLevel(nodeId, 5, cqItem, queuePriority);                    
                    break;
            }

            // The trigger name is set only when a queue item exists. That is the same item already
            // handed to the type-specific requests above.
            if (cqItem != null) { cqItem.waitTriggerCommandName = "BASIC_REPORT"; }
            // After this line result reflects only the level request.
            result = requestLevelUpdate(nodeId, cqItem, queuePriority);            

            ZNode snode = getNode(nodeId);

            // Configuration parameter 90 is read only for nodes whose manufacturerId is 0x86 and
            // productId is 0x0B. The read blocks for up to 10 seconds.
            SELNERIO.HA.DeviceController.Common.ConfigurationCommandResult dsFpSetting = snode.manufacturerId == 0x86 && snode.productId == 0x0B ? getConfigurationValue(nodeId, 90) : null;
            // Only paramValue is checked, not success. A value cached by an earlier report is
            // therefore used even when the read timed out. BitConverter needs at least two bytes
            // in paramValue.
            if (dsFpSetting != null && dsFpSetting.paramValue != null)
            {

                UInt16 valD = BitConverter.ToUInt16(dsFpSetting.paramValue, 0);
                float valC = BitConverter.ToInt16(dsFpSetting.paramValue, 0) / 256.0f;
                float valF = BitConverter.ToUInt16(dsFpSetting.paramValue, 0) / 256.0f;

                // The first byte is taken as a signed whole part and the second as 1/256
                // fractions. Example: {0x15, 0x80} gives 21 + 128/256 = 21.5, and {0xFF, 0x80}
                // gives -1 + 0.5 = -0.5.
                float realSingedValue = (sbyte)dsFpSetting.paramValue[0] + (dsFpSetting.paramValue[1] / 256.0f);

                string configTempCCName = "config_temp";
                                
                // One report per node is kept under the "config_temp" key. It is created on the
                // first read and updated in place afterwards, so listeners see a single entry.
                CommandClassReport ccReportNodeTemp = snode.getCCReport(configTempCCName);
                
                if (ccReportNodeTemp == null)
                {
                    ccReportNodeTemp = new CommandClassReport();
                    ccReportNodeTemp.commandClassName = "config_temp";
                    ccReportNodeTemp.displayValue = "degrees";
                    ccReportNodeTemp.displayName = "Temperature";
                    ccReportNodeTemp.val = realSingedValue;
                    
                    snode.addCCReport(ccReportNodeTemp, configTempCCName);                    
                }
                else
                {
                    ccReportNodeTemp.displayValue = "degrees";
                    ccReportNodeTemp.val = realSingedValue;
                }

                if (onDeviceLevelChanged != null)
                {
                    // Listeners are told the node changed whenever a temperature value was stored,
                    // even if it equals the old one.
                    onDeviceLevelChanged(snode);
                }
            }

            if (!result)
            {
                // A failed level request sets didPriorPollTimeOut; this method never clears it.
                if (!didPriorPollTimeOut)
                {
                    didPriorPollTimeOut = true;
                }
            }

            if (dev.SupportedCommandClasses != null)
            {
                // These requests go out without the queue item, so they are not part of what the
                // wait below depends on. A node listing several of these ids gets each matching
                // request in list order.
                foreach (byte cc in dev.SupportedCommandClasses)
                {
                    switch (cc)
                    {
                        case COMMAND_CLASS_SWITCH_BINARY.ID:
                            requestLevelUpdateBinarySwitch(nodeId, null, queuePriority);
                            break;

                        case COMMAND_CLASS_METER.ID:
                            requestMeterGet(nodeId, null, queuePriority);
                            break;

                        case 0x60:
                            // sentEpCommand records whether any endpoint report was already stored
                            // on the node. Only when none was stored are the endpoints asked for.
                            bool sentEpCommand = false;

                            try
                            {
                                foreach (KeyValuePair<string, CommandClassReport> kvp in snode.ccReports)
                                {
                                    if (kvp.Value.GetType() == typeof(MultiChannelEndpointReport))
                                    {
                                        sentEpCommand = true;
                                        MultiChannelEndpointReport mcEp = (MultiChannelEndpointReport)kvp.Value;                                                                                

                                        // The support check is made on the device as a whole.
                                        // Every endpoint gets either a binary switch get or a
                                        // basic get.
                                        if (dev.supportsBinarySwitchCC())
                                        {
                                            sendMcEndPointCommand(nodeId, (byte)mcEp.epNum, queuePriority, COMMAND_CLASS_SWITCH_BINARY.ID, COMMAND_CLASS_SWITCH_BINARY.SWITCH_BINARY_GET.ID, 0x00);
                                        }
                                        else
                                        {
                                            sendMcEndPointCommand(nodeId, (byte)mcEp.epNum, queuePriority, COMMAND_CLASS_BASIC.ID, COMMAND_CLASS_BASIC.BASIC_GET.ID, 0x00);
                                        }
                                    }
                                }
                            }
                            catch { }

                            // This break leaves the switch case only, so the foreach over the
                            // remaining command classes continues.
                            if (sentEpCommand) { break; }

                            // Endpoint discovery always uses HIGH priority, whatever priority the
                            // caller passed.
                            sendMultiChannelEndPointGet(nodeId, QueuePriority.HIGH);
                            break;

                        case 0x33: // color cc
                            sendColorColorSwitchGet(nodeId, 1, queuePriority);
                            sendColorColorSwitchGet(nodeId, 2, queuePriority);
                            sendColorColorSwitchGet(nodeId, 3, queuePriority);
                            sendColorColorSwitchGet(nodeId, 4, queuePriority);
                            break;

                        case 0x8B: // time cc
                            // The node's time is set from the local clock at HIGH priority, on
                            // every poll of a node that lists this class.
                            sendTime(snode.nodeId, DateTime.Now, QueuePriority.HIGH);
                            break;

                        case 0x26:
                            sendMultiLevelGet(nodeId, queuePriority);
                            break;
                    }
                }
            }

            // using with a null variable is allowed and simply skips Dispose, so the non-HIGH path
            // falls through to return null.
            using (eweh)
            {
                // A ten-second wait on the manual-reset handle. Once it is signalled the current
                // level is returned; on timeout the result is null.
                if (eweh != null && eweh.WaitOne(10000))
                {
                    ZNode nd = getNode(dev.Id);

                    if (nd != null)
                    {
                        return snode.level;
                    }
                }
            }

            return null;
        }

        private IDeviceInfo getNativeDevice(byte nodeId)
        {
            // FirstOrDefault yields null when the document model has no device with that id.
            return ControllerManager.DocumentModel.Devices.Where(n => n.Id == nodeId).FirstOrDefault();
        }

        private ZNode getNode(byte nodeId)
        {
            ZNode snode = null;
            try
            {
                // First throws when no cached node matches; the catch turns that into null so the
                // fallback below runs.
                snode = devices.Where(n => n.nodeId == nodeId).First();
            }
            catch (System.Exception ex)
            {
                snode = null;
            }

            if (snode == null)
            {
                // A missing cache entry is rebuilt from the document model and added to devices,
                // so later calls find it without rebuilding. With no device in the model either,
                // null is returned.
                IDeviceInfo dev = getNativeDevice(nodeId);

                if (dev != null)
                {
                    snode = ZNode.createZNode(dev);
                    snode.genericType = dev.Generic;
                    snode.specificType = dev.Specific;
                    devices.Add(snode);
                }
            }

            return snode;
        }

        public bool setAssociation(byte nodeId, byte associatedDevice, byte groupId)
        {
            return sendAssociation(nodeId, associatedDevice, groupId);
        }

        public bool removeAssociation(byte nodeId, byte removedNodeId, byte groupId)
        {
            return sendAssociationRemove(nodeId, removedNodeId, groupId);
        }

        public List<byte> getGroupAssociations(byte nodeId, byte groupId)
        {
            ZNode ndN = getNode(nodeId);
            EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset);

            using (ewh)
            {
                CommandQueueItem qItem = new CommandQueueItem() { eventWaitHandle = ewh, waitTriggerCommandName = "ASSOCIATION_REPORT"};

                // The request runs on a task so the wait below starts at once. Exceptions on that
                // task are only logged, and the caller then sees the timeout path.
                Task.Factory.StartNew(() =>
                {
                    try
                    {    
                        requestAssociations(nodeId, groupId, qItem);
                    }
                    catch (Exception ex)
                    {
                        Logger.writeLog("Error with requestAssociations", ex);
                    }
                });

                // Up to 15 seconds for the association report. The node's associatedNodeIds list
                // is returned as it stands when signalled; on timeout the result is null.
                if (ewh.WaitOne(15000))
                {                    
                    return ndN.associatedNodeIds;
                }
                else
                {
                    return null;
                }
            }
        }

        public ConfigurationCommandResult getConfigurationValue(byte nodeId, byte parameter)
        {
            ZNode ndN = getNode(nodeId);
            EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset);
           
            using (ewh)            
            {
                CommandQueueItem qItem = new CommandQueueItem() { waitTriggerCommandName = "CONFIGURATION_REPORT", eventWaitHandle = ewh };

                // Like the association lookup, the request is started on a task and the wait
                // begins immediately.
                Task.Factory.StartNew(() =>
                    {
                        requestConfiguration(nodeId, parameter, qItem);
                    }
                );

                ConfigurationCommandResult ccr = new ConfigurationCommandResult();

                if (ewh.WaitOne(10000))
                {
                    ccr.success = true;
                }
                else
                {
                    ccr.success = false;
                }

                // The lookup runs even after a timeout. A parameter cached from an earlier report
                // still fills size and paramValue, while success stays false. A parameter never
                // seen forces success to false with the message below.
                if (ndN.configParameters.ContainsKey(parameter))
                {
                    ccr.size = ndN.configParameters[parameter].size;
                    ccr.paramValue = ndN.configParameters[parameter].values;
                }
                else
                {
                    ccr.success = false;
                    ccr.message = "No configuration parameter could be found. Unable to communicate with the device or the device does not support that configuration parameter.";
                }

                return ccr;
            }
        }

        public CommandResult setConfigurationValue(byte nodeId, byte parameter, int size, int value)
        {
            ZNode ndN = getNode(nodeId);

            // The write goes through setConfiguration without a queue item, and its CommandResult
            // is returned as is.
            return setConfiguration(nodeId, parameter, size, value);
        }

        /// <summary>
        /// With waitForSendOnly set, the handle is signalled once the frame is sent. The call
        /// returns after at most 10 seconds either way and reports nothing.
        /// </summary>
        public void setConfigurationValueAndWaitForSend(byte nodeId, byte parameter, int size, int value)
        {
            ZNode ndN = getNode(nodeId);
            CommandQueueItem qItem = new CommandQueueItem();

            // The handle is auto-reset and only this thread waits on it. It is disposed as soon as
            // the wait ends or times out.
            using (EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.AutoReset))            
            {
                qItem.eventWaitHandle = ewh;
                qItem.waitForSendOnly = true;

                Task.Factory.StartNew(() =>
                {
                    setConfiguration(nodeId, parameter, size, value, qItem);
                }
                );
                qItem.eventWaitHandle.WaitOne(10000);
            }
        }

        public bool setAssociationCommandConfiguration(byte nodeId, byte groupId, byte associatedNodeId, byte commandLength, byte commandClass, byte commandType, byte commandData)
        {
            IDeviceInfo nativeDevice = getNativeDevice(nodeId);

            // The command layout comes from version 1 of the class definition. Parameters not
            // named in the switch keep the defaults from CreateParamValue.
            Command command = xmlDataManager.FindCommand("COMMAND_CLASS_ASSOCIATION_COMMAND_CONFIGURATION", 1, "COMMAND_CONFIGURATION_SET");

            List<ParamValue> parameterValues = new List<ParamValue>();
            foreach (Param param in command.Param)
            {
                ParamValue pValue = ParamValue.CreateParamValue(param);
                parameterValues.Add(pValue);

                switch (param.Name)
                {
                    case "Grouping_identifier":
                        // Each named field holds a single byte. The first byte is overwritten if
                        // the default already has one; otherwise it is added.
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(groupId); }
                        else { pValue.ByteValueList[0] = groupId; }
                        break;

                    case "Node_ID":
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(associatedNodeId); }
                        else { pValue.ByteValueList[0] = associatedNodeId; }
                        break;

                    case "Command_length":
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(commandLength); }
                        else { pValue.ByteValueList[0] = commandLength; }
                        break;

                    case "Command_Class_identifier":
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(commandClass); }
                        else { pValue.ByteValueList[0] = commandClass; }
                        break;

                    case "Command_identifier":
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(commandType); }
                        else { pValue.ByteValueList[0] = commandType; }
                        break;

                    case "Command_byte":
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(commandData); }
                        else { pValue.ByteValueList[0] = commandData; }
                        break;
                }
            }

            // FillParameters turns the list into the payload bytes, and FillCommand then puts the
            // class and command header around them.
            byte[] data = xmlDataManager.FillParameters(parameterValues);
            string commandToSend = Tools.ToHexString(data);

            Console.WriteLine("Association Command data: " + commandToSend);
            byte[] cmdRaw = xmlDataManager.FillCommand("COMMAND_CLASS_ASSOCIATION_COMMAND_CONFIGURATION", "COMMAND_CONFIGURATION_SET", data.ToArray());

            return sendCommand(nativeDevice, cmdRaw);
        }

        public bool setSceneControllerConfSet(byte nodeId, byte groupId, byte sceneId)
        {
            IDeviceInfo nativeDevice = getNativeDevice(nodeId);

            string CLASS = "COMMAND_CLASS_SCENE_CONTROLLER_CONF";
            string COMMAND_TYPE = "SCENE_CONTROLLER_CONF_SET";
            // Same build pattern as the association command configuration above, with group and
            // scene ids as the only fields set.
            Command command = xmlDataManager.FindCommand(CLASS, 1, COMMAND_TYPE);
            
            List<ParamValue> parameterValues = new List<ParamValue>();
            foreach (Param param in command.Param)
            {
                ParamValue pValue = ParamValue.CreateParamValue(param);
                parameterValues.Add(pValue);

                switch (param.Name)
                {
                    case "Group_ID":
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(groupId); }
                        else { pValue.ByteValueList[0] = groupId; }
                        break;

                    case "Scene_ID":
                        if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(sceneId); }
                        else { pValue.ByteValueList[0] = sceneId; }
                        break;                                       
                }
            }

            byte[] data = xmlDataManager.FillParameters(parameterValues);             
            byte[] cmdRaw = xmlDataManager.FillCommand(CLASS, COMMAND_TYPE, data.ToArray());

            return sendCommand(nativeDevice, cmdRaw);
        }

        public bool requestBarrierState(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority queuePriority)
        {
            IDeviceInfo ndN = getNativeDevice(nodeId);
            // A get with no payload. The queue item and priority are passed through, so pollDevice
            // can wait on the reply.
            byte[] data = ControllerManager.XmlDataManager.FillCommand("COMMAND_CLASS_BARRIER_OPERATOR", "BARRIER_OPERATOR_GET", null);            
            return sendCommand(ndN, data, commandQueueItem, queuePriority);
        }

        public bool sendBarrierOperation(byte nodeId, bool opened, CommandQueueItem commandQueueItem, QueuePriority queuePriority)
        {
            IDeviceInfo ndN = getNativeDevice(nodeId);
            // The payload is one byte: 0xFF when opened is true, 0x00 otherwise.
            byte[] data = xmlDataManager.FillCommand("COMMAND_CLASS_BARRIER_OPERATOR", "BARRIER_OPERATOR_SET", new byte[] { (opened == true) ? (byte)0xff : (byte)0x00 });            
            return sendCommand(ndN, data, commandQueueItem, queuePriority);
        }

        public bool requestSensorMultiLevel(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo ndN = getNativeDevice(nodeId);
            // Sent with no sensor type byte; pollDevice uses this overload for thermostats and
            // multilevel sensors.
            byte[] data = ControllerManager.XmlDataManager.FillCommand("COMMAND_CLASS_SENSOR_MULTILEVEL", "SENSOR_MULTILEVEL_GET", null);
            return sendCommand(ndN, data, commandQueueItem, priority);
        }

        public bool requestDoorLockStatus(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority queuePriority)
        {            
            IDeviceInfo ndN = getNativeDevice(nodeId);
            byte[] data = ControllerManager.XmlDataManager.FillCommand("COMMAND_CLASS_DOOR_LOCK", "DOOR_LOCK_OPERATION_GET", null);                
            return sendCommand(ndN, data, commandQueueItem, queuePriority);            
        }

        public bool sendLockOperation(byte nodeId, bool secured)
        {
            // Always uses HIGH priority and no queue item, so the call does not wait for the lock
            // to answer.
            return sendDoorLockOperationCommand(nodeId, secured, null, QueuePriority.HIGH);
        }

        public int getMaxUserCodes(byte nodeId)
        {
            ZNode ndN = getNode(nodeId);

            using (EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                CommandQueueItem qItem = new CommandQueueItem() { waitTriggerCommandName = "USERS_NUMBER_REPORT", eventWaitHandle = ewh };
                // Sent directly rather than on a task; the wait begins after sendGetUserNumber
                // returns.
                sendGetUserNumber(nodeId, qItem);

                // Up to 20 seconds for the users-number report. -1 is returned on timeout or when
                // the node is not an EntryControlZNode.
                if (ewh.WaitOne(20000))
                {
                    EntryControlZNode ecZN = getNode(nodeId) as EntryControlZNode;

                    if (ecZN != null)
                    {
                        return ecZN.maxEntryCodes;
                    }
                }
            }

            return -1;
        }

        public CommandResult deleteUserCode(byte nodeId, byte codeNumber)
        {
            CommandResult cr = new CommandResult();
            cr.success = false;

            ZNode ndN = getNode(nodeId);
            EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset);

            using (ewh)
            {
                // No trigger name is set on this item, so what signals the handle is left to the
                // queue's default handling.
                CommandQueueItem qItem = new CommandQueueItem() { eventWaitHandle = ewh };
                sendClearUserCode(nodeId, codeNumber, qItem);

                // Success needs both a signal within 20 seconds and an EntryControlZNode. The
                // timeout message is set only when the wait runs out.
                if (ewh.WaitOne(20000))
                {
                    EntryControlZNode ecZN = getNode(nodeId) as EntryControlZNode;

                    if (ecZN != null)
                    {
                        cr.success = true;
                    }
                }
                else
                {
                    cr.message = "No response received from door lock. Code might not have been cleared.";
                }
            }

            return cr;
        }

        public string getUserCode(byte nodeId, byte codeNumber)
        {
            ZNode ndN = getNode(nodeId);
            
            using (EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                CommandQueueItem qItem = new CommandQueueItem() { waitTriggerCommandName = "USER_CODE_REPORT", eventWaitHandle = ewh };

                Logger.writeLog("Sending GET USER CODE command... waiting for reply");
                sendGetUserCode(nodeId, codeNumber, qItem);

                // Up to 30 seconds. On a signal the code stored in entryCodes for codeNumber is
                // returned; null is returned on timeout or for other node types.
                if (ewh.WaitOne(30000))
                {                    
                    Logger.writeLog("Reply received from GET USER CODE");
                    EntryControlZNode ecZN = getNode(nodeId) as EntryControlZNode;

                    if (ecZN != null)
                    {                        
                        return ecZN.entryCodes[codeNumber];                       
                    }
                }
                else
                {
                    Logger.writeLog("No reply to GET USER CODE");
                }
            }

            return null;
        }

        public bool setDoorUserCode(byte nodeId, byte userId, string userCode)
        {            
            ZNode ndN = getNode(nodeId);

            using (EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                CommandQueueItem qItem = new CommandQueueItem() { eventWaitHandle = ewh };

                Logger.writeLog("Sending setDoorUserCode");
                sendSetDoorCode(nodeId, userId, userCode, qItem);

                if (ewh.WaitOne(20000))
                {
                    Logger.writeLog("Got response after setDoorUserCode");
                    return true;
                }
                else
                {     
                    Logger.writeLog("NO response after setDoorUserCode");
                    return true;
                }
            }
        }

        public bool sendDoorLockOperationCommand(byte nodeId, bool isSecured, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo nD = getNativeDevice(nodeId);
            // The payload is one byte: 0xFF for secured, 0x00 for unsecured.
            byte[] data = xmlDataManager.FillCommand("COMMAND_CLASS_DOOR_LOCK", "DOOR_LOCK_OPERATION_SET", new byte[] { (isSecured == true) ? (byte)0xff : (byte)0x00 });            

            return sendCommand(nD, data, commandQueueItem, priority);
        }

        public void sendSetDoorCode(byte nodeId, byte userId, string userCode, CommandQueueItem commandQueueItem)
        {
            sendSetDoorCode(nodeId, userId, userCode, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public void sendSetDoorCode(byte nodeId, byte userId, string userCode, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo nD = getNativeDevice(nodeId);

            string CLASS = "COMMAND_CLASS_USER_CODE";            
            string COMMAND_TYPE = "USER_CODE_SET";
            Command command = xmlDataManager.FindCommand(CLASS, 1, COMMAND_TYPE);

            List<ParamValue> parameterValues = new List<ParamValue>();

            if (command.Param != null)
            {
                foreach (Param param in command.Param)
                {
                    ParamValue pValue = ParamValue.CreateParamValue(param);
                    parameterValues.Add(pValue);

                    // Parameter names are compared in lower case, so the XML's own casing does not
                    // matter.
                    switch (param.Name.ToLower())
                    {
                        case "user_identifier":
                            byte uidNumber = userId;
                            if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(uidNumber); }
                            else { pValue.ByteValueList[0] = uidNumber; }
                            break;

                        case "user_id_status":
                            // The status byte is fixed at 0x01 for every code set through this
                            // method.
                            byte uidStatus = 0x01;
                            if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(uidStatus); }
                            else { pValue.ByteValueList[0] = uidStatus; }
                            break;

                        case "user_code":
                            // The whole list is replaced by the code's bytes under
                            // Encoding.Default. That is the system ANSI code page on .NET
                            // Framework and UTF-8 on .NET Core; for digits such as "1234" both
                            // give 0x31 0x32 0x33 0x34.
                            byte[] userCodeBytes = Encoding.Default.GetBytes(userCode);
                            pValue.ByteValueList = userCodeBytes.ToList();
                            break;
                    }
                }
            }

            // When the definition has no parameters, parameterValues stays empty and only the
            // class and command header are filled.
            byte[] data = xmlDataManager.FillParameters(parameterValues);
            byte[] cmdRaw = xmlDataManager.FillCommand(CLASS, COMMAND_TYPE, data.ToArray());
            sendCommand(nD, cmdRaw, commandQueueItem);
        }

        public void sendTime(byte nodeId, DateTime time, QueuePriority priority)
        {
            IDeviceInfo nD = getNativeDevice(nodeId);
            // CcTimeParameters builds the full frame from the given time, so no parameter list is
            // filled here.
            byte[] cc = CcTimeParameters.prepareValveRun(xmlDataManager, nD, time);
            sendCommand(nD, cc, null, priority);
        }

        public void sendGetUserCode(byte nodeId, byte userId, CommandQueueItem commandQueueItem)
        {
            sendGetUserCode(nodeId, userId, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public void sendGetUserCode(byte nodeId, byte userId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo nD = getNativeDevice(nodeId);

            string CLASS = "COMMAND_CLASS_USER_CODE";
            string COMMAND_TYPE = "USER_CODE_GET";
            Command command = xmlDataManager.FindCommand(CLASS, 1, COMMAND_TYPE);

            List<ParamValue> parameterValues = new List<ParamValue>();

            if (command.Param != null)
            {
                foreach (Param param in command.Param)
                {
                    ParamValue pValue = ParamValue.CreateParamValue(param);
                    parameterValues.Add(pValue);

                    // Same field handling as sendSetDoorCode, minus the code bytes; a get carries
                    // only the user identifier and, if defined, a status of 0x01.
                    switch (param.Name.ToLower())
                    {
                        case "user_identifier":
                            byte uidNumber = userId;
                            if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(uidNumber); }
                            else { pValue.ByteValueList[0] = uidNumber; }
                            break;

                        case "user_id_status":
                            byte uidStatus = 0x01;
                            if (pValue.ByteValueList.Count == 0) { pValue.ByteValueList.Add(uidStatus); }
                            else { pValue.ByteValueList[0] = uidStatus; }
                            break;
                    }
                }
            }

            byte[] data = xmlDataManager.FillParameters(parameterValues);
            byte[] cmdRaw = xmlDataManager.FillCommand(CLASS, COMMAND_TYPE, data.ToArray());
            sendCommand(nD, cmdRaw, commandQueueItem);
        }
    }
}
