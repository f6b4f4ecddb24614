/*
 * Builds outgoing Z-Wave command frames for nodes and hands each one to sendCommand, together with
 * an optional CommandQueueItem and a QueuePriority. Most builders first resolve the node with
 * getNativeDevice. They then look up the command definition by command class, version and command
 * name, and fill one ParamValue per defined parameter. FillParameters and FillCommand turn that
 * list into frame bytes; simpler gets skip the definition and pass their raw parameter bytes
 * straight to FillCommand. Overloads without a priority argument forward to the full form with
 * QueuePriority.DefaultCommand. The two level polls also advance a per-node poll counter on the
 * ZNode, and may force the node's level to 0 and raise onDeviceLevelChanged when the node's
 * metadata enables that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using System.Collections.Concurrent;
using Zensys.PCController;
using Zensys.ZWave;
using Zensys.ZWave.ZWaveHAL;
using Zensys.ZWave.Devices;
using Zensys.PCController.Controllers;
using Zensys.PCController.Classes;
using Zensys.Framework;
using Zensys.ZWave.Application;
using Zensys.ZWave.ZWaveHAL.Actions;

using SELNERIO.Common;

using SELNERIO.HA.DeviceController.Common;
using Zensys.ZWave.ZWaveXml.Generated;

namespace InControlZWaveController
{  
    public partial class Controller
    {
        #region Methods
        // ============================== Outgoing ==============================
        public void sendClearUserCode(byte nodeId, byte userId, CommandQueueItem commandQueueItem)
        {
            // Forwards to the full overload with the default command priority.
            sendClearUserCode(nodeId, userId, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public void sendClearUserCode(byte nodeId, byte userId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            // Resolves the target node once; the same device object is handed to sendCommand at
            // the end.
            IDeviceInfo device = getNativeDevice(nodeId);
            string ccName = "COMMAND_CLASS_USER_CODE";
            string cmdName = "USER_CODE_SET";
            // The field list below comes from version 1 of the user code class definition.
            Command command = xmlDataManager.FindCommand(ccName, 1, cmdName);
            List<ParamValue> CurrentParamValue = new List<ParamValue>();
            // If the definition lists no parameters, the ParamValue list stays empty and
            // FillParameters receives an empty list.
            if (command.Param != null)
            {
                foreach (Param param in command.Param)
                {
                    // Every defined parameter gets a ParamValue, even when the switch below leaves
                    // it untouched, so FillParameters sees all fields in definition order.
                    ParamValue pv = ParamValue.CreateParamValue(param);
                    CurrentParamValue.Add(pv);

                    // Names are lowercased before matching, so the letter case used in the
                    // definition does not matter here.
                    switch (param.Name.ToLower())
                    {
                        case "user_identifier":
                            byte user_identifier = userId;
                            // A fresh ParamValue may hold no byte yet: then the value is appended,
                            // otherwise byte 0 is overwritten. The same add-or-overwrite step
                            // recurs in every builder in this file.
                            if (pv.ByteValueList.Count == 0)
                            {
                                pv.ByteValueList.Add(user_identifier);
                                continue;
                            }
                            pv.ByteValueList[0] = user_identifier;
                            break;
                        case "user_id_status":
                            // A status byte of 0 goes out alongside the user id; no code bytes are
                            // set by this method.
                            byte user_id_status = 0;
                            if (pv.ByteValueList.Count == 0)
                            {
                                pv.ByteValueList.Add(user_id_status);
                                continue;
                            }
                            pv.ByteValueList[0] = user_id_status;
                            break;
                        // Any field other than the two above keeps whatever CreateParamValue gave
                        // it.
                        default:
                            continue;
                    } // end switch .ToLower()
                }
            }

            // FillParameters joins the ParamValues into parameter bytes, which FillCommand
            // combines with the class and command names into the frame that sendCommand queues.
            byte[] parameters = xmlDataManager.FillParameters(CurrentParamValue);

            byte[] commandHexData = xmlDataManager.FillCommand(ccName, cmdName, parameters.ToArray());
            sendCommand(device, commandHexData, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public void sendGetUserNumber(byte nodeId, CommandQueueItem commandQueueItem)
        {
            sendGetUserNumber(nodeId, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public void sendGetUserNumber (byte nodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            // Resolved the same way as the other builders; the device is the sendCommand target.
            IDeviceInfo device = getNativeDevice(nodeId);
            string ccName = "COMMAND_CLASS_USER_CODE";
            string cmdName = "USERS_NUMBER_GET";
            Command command = xmlDataManager.FindCommand(ccName, 1, cmdName);
            List<ParamValue> CurrentParamValue = new List<ParamValue>();

            // USERS_NUMBER_GET has no fields to fill, so FillParameters is given an empty list.
            byte[] parameters = xmlDataManager.FillParameters(CurrentParamValue);

            byte[] commandHexData = xmlDataManager.FillCommand(ccName, cmdName, parameters.ToArray());
            sendCommand(device, commandHexData, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public bool sendDoorLockLoggingGet(byte nodeId, byte recordNumber, CommandQueueItem commandQueueItem, QueuePriority priority)  
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            string ccName = "COMMAND_CLASS_DOOR_LOCK_LOGGING";
            string cmdName = "RECORD_GET";
            // Uses version 1 of the door lock logging class; only its record_number field is set,
            // from recordNumber.
            Command command = xmlDataManager.FindCommand(ccName, 1, cmdName);
            List<ParamValue> CurrentParamValue = new List<ParamValue>();
            if (command.Param != null)
            {
                foreach (Param param in command.Param)
                {
                    ParamValue pv = ParamValue.CreateParamValue(param);
                    CurrentParamValue.Add(pv);

                    switch (param.Name.ToLower())
                    {
                        case "record_number":
                            byte record_number = recordNumber;
                            if (pv.ByteValueList.Count == 0)
                            {
                                pv.ByteValueList.Add(record_number);
                                continue;
                            }
                            pv.ByteValueList[0] = record_number;
                            break;
                        default:
                            continue;
                    }   // end switch .ToLower()
                }
            }

            byte[] parameters = xmlDataManager.FillParameters(CurrentParamValue);

            byte[] commandHexData = xmlDataManager.FillCommand(ccName, cmdName, parameters.ToArray());
            // The caller's priority is passed through, and the method returns whether sendCommand
            // accepted the frame.
            return sendCommand(device, commandHexData, commandQueueItem, priority);
        }

        public bool sendNotificationSet(byte nodeId, byte notificationType, bool activated, CommandQueueItem commandQueueItem)
        {
            // Forwards to the full overload with the default command priority.
            return sendNotificationSet(nodeId, notificationType, activated, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public bool sendNotificationSet(byte nodeId, byte notificationType, bool activated, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            string ccName = "COMMAND_CLASS_ALARM";
            string cmdName = "ALARM_SET";
            // Looks up version 2 of the alarm class. The switch accepts both the zwave_alarm_* and
            // notification_* field names, so either naming in the definition gets filled.
            Command command = xmlDataManager.FindCommand(ccName, 2, cmdName);
            List<ParamValue> CurrentParamValue = new List<ParamValue>();
            if (command.Param != null)
            {
                foreach (Param param in command.Param)
                {
                    ParamValue pv = ParamValue.CreateParamValue(param);
                    CurrentParamValue.Add(pv);

                    switch (param.Name.ToLower())
                    {
                        case "zwave_alarm_type":
                        case "notification_type":       
                            byte Alarm_Type = notificationType;
                            if (pv.ByteValueList.Count == 0)
                            {
                                pv.ByteValueList.Add(Alarm_Type);
                                continue;
                            }
                            pv.ByteValueList[0] = Alarm_Type;
                            break;
                        case "zwave_alarm_status":
                        case "notification_status":
                            // activated true sends 0xFF and false sends 0x00.
                            byte turnOn = activated ? (byte)0xff : (byte)0x00;
                            if (pv.ByteValueList.Count == 0)
                            {
                                pv.ByteValueList.Add(turnOn);
                                continue;
                            }
                            pv.ByteValueList[0] = turnOn;
                            break;
                        default:
                            continue;
                    } // end switch .ToLower()
                }
            }

            byte[] parameters = xmlDataManager.FillParameters(CurrentParamValue);

            byte[] commandHexData = xmlDataManager.FillCommand(ccName, cmdName, parameters.ToArray());
            // Returns whether sendCommand accepted the frame.
            return sendCommand(device, commandHexData, commandQueueItem, QueuePriority.DefaultCommand);
        }
        #endregion

        #region Thermostat
        /// <summary>
        /// Builds a THERMOSTAT_SETPOINT_SET. Whole temperatures go out with precision 0, e.g. 72
        /// gives value 72. Any fraction switches to precision 1 and sends tenths, e.g. 21.5 gives
        /// value 215. The value is signed: one byte while it fits, otherwise two, high byte first.
        /// </summary>
        public void setThermostatSetpoint(byte nodeId, byte setpointType, decimal targetTemp, bool isCelcius)
        {
            byte precision = 0;
            // The cast truncates toward zero, so a whole value passes through unchanged; the check
            // below decides whether a fraction is present.
            int intValue = (int)targetTemp;
            // Any nonzero remainder counts as a fraction, so 21.55 also takes this branch and is
            // sent as (int)215.5, which is 215.
            if (targetTemp % 1 != 0)
            {
                precision = 1;
                intValue = (int)(targetTemp * 10);
            }
            // Worked cases: 72 fits in sbyte and gives {0x48}, -10 fits and gives {0xF6}, and 215
            // exceeds 127 and gives {0x00, 0xD7}. Only the low 16 bits of larger values survive
            // the two-byte form.
            byte[] valueBytes = intValue >= sbyte.MinValue && intValue <= sbyte.MaxValue ? new byte[] { (byte)intValue } : new byte[] { (byte)(intValue >> 8), (byte)intValue };

            IDeviceInfo device = getNativeDevice(nodeId);
            // Reads the definition through ControllerManager.XmlDataManager rather than the
            // xmlDataManager field; the fan and system mode builders do the same.
            Command command = ControllerManager.XmlDataManager.FindCommand("COMMAND_CLASS_THERMOSTAT_SETPOINT", 1, "THERMOSTAT_SETPOINT_SET");
            List<ParamValue> currentParamValue = new List<ParamValue>();
            // command.Param is enumerated without a null check, so the definition must list
            // parameters.
            foreach (Param param in command.Param)
            {
                ParamValue pv = ParamValue.CreateParamValue(param);
                currentParamValue.Add(pv);

                // Names are matched exactly as spelled here, without lowercasing, so they must
                // match the definition's case.
                switch (param.Name)
                {
                    case "Setpoint_Type":
                        byte spType = setpointType;
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add(spType);
                            continue;
                        }
                        pv.ByteValueList[0] = spType;
                        break;
                    case "Size":
                        // Two hex characters per value byte, so Size works out to 1 or 2.
                        string valueHex = Zensys.Framework.Tools.ToHexString(valueBytes);
                        // For example, {0x00, 0xD7} becomes four hex characters, so Size is 2.
                        int inSize = valueHex.Length / 2;
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add((byte)inSize);
                            continue;
                        }
                        pv.ByteValueList[0] = (byte)inSize;
                        break;
                    case "Scale":
                        byte scale = isCelcius ? (byte)0 : (byte)1; // 0 - Celcius, 1 - Fahrenheit
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add(scale);
                            continue;
                        }
                        pv.ByteValueList[0] = scale;
                        break;
                    case "Precision":
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add(precision);
                            continue;
                        }
                        pv.ByteValueList[0] = precision;
                        break;
                    case "Value":
                        // The whole list is replaced instead of writing byte 0, so a two-byte
                        // value keeps both bytes in order.
                        pv.ByteValueList = valueBytes.ToList();
                        break;
                }

            }

            byte[] parameters = ControllerManager.XmlDataManager.FillParameters(currentParamValue);
            byte[] commandHexData = ControllerManager.XmlDataManager.FillCommand("COMMAND_CLASS_THERMOSTAT_SETPOINT", "THERMOSTAT_SETPOINT_SET", parameters.ToArray());
            // Queued with no CommandQueueItem at default priority; the method returns nothing
            // about whether queueing succeeded.
            sendCommand(device, commandHexData, null, QueuePriority.DefaultCommand);
        }

        public void setThermostatFanMode(byte nodeId, ThermoFanMode fanMode)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // Version 1 of the fan mode class supplies the field list.
            Command command = ControllerManager.XmlDataManager.FindCommand("COMMAND_CLASS_THERMOSTAT_FAN_MODE", 1, "THERMOSTAT_FAN_MODE_SET");
            List<ParamValue> currentParamValue = new List<ParamValue>();
            foreach (Param param in command.Param)
            {
                ParamValue pv = ParamValue.CreateParamValue(param);
                currentParamValue.Add(pv);

                switch (param.Name.ToLower())
                {
                    case "fan_mode":
                        // Only Auto maps to 0; every other ThermoFanMode value is sent as 1.
                        byte fm = fanMode == ThermoFanMode.Auto ? (byte)0 : (byte)1;
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add(fm);
                            continue;
                        }
                        pv.ByteValueList[0] = fm;
                        break;
                    // A field named off, when the definition has one, is always set to 0.
                    case "off":
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add((byte)0x0);
                            continue;
                        }
                        pv.ByteValueList[0] = (byte)0x0;
                        break;
                }

            }

            byte[] parameters = ControllerManager.XmlDataManager.FillParameters(currentParamValue);
            byte[] commandHexData = ControllerManager.XmlDataManager.FillCommand("COMMAND_CLASS_THERMOSTAT_FAN_MODE", "THERMOSTAT_FAN_MODE_SET", parameters.ToArray());
            sendCommand(device, commandHexData, null, QueuePriority.DefaultCommand);
        }

        public void setThermostatSystemMode(byte nodeId, ThermoSystemMode mode)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            // Version 1 of the thermostat mode class supplies the field list; only its mode field
            // is filled.
            Command command = ControllerManager.XmlDataManager.FindCommand("COMMAND_CLASS_THERMOSTAT_MODE", 1, "THERMOSTAT_MODE_SET");
            List<ParamValue> currentParamValue = new List<ParamValue>();
            foreach (Param param in command.Param)
            {
                ParamValue pv = ParamValue.CreateParamValue(param);
                currentParamValue.Add(pv);

                switch (param.Name.ToLower())
                {
                    case "mode":
                        byte cmode = 0;

                        // EnergyHeat and EnergyCool are sent as 11 and 12. Every other mode is sent
                        // as its numeric enum value, so the enum values must match the device's
                        // mode codes.
                        if (mode == ThermoSystemMode.EnergyHeat)
                            cmode = 11;
                        else if (mode == ThermoSystemMode.EnergyCool)
                            cmode = 12;
                        else
                            cmode = (byte)mode;

                        // This branch uses if/else rather than continue, but the outcome matches
                        // the other builders: exactly one mode byte in the field.
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add(cmode);
                        }
                        else
                        {
                            pv.ByteValueList[0] = cmode;
                        }
                        break;
                }
            }

            byte[] parameters = ControllerManager.XmlDataManager.FillParameters(currentParamValue);
            byte[] commandHexData = ControllerManager.XmlDataManager.FillCommand("COMMAND_CLASS_THERMOSTAT_MODE", "THERMOSTAT_MODE_SET", parameters.ToArray());
            sendCommand(device, commandHexData, null, QueuePriority.DefaultCommand);
        }
        #endregion
        
        public bool transferPrimaryRole()
        {
            try
            {
                // Queues the controller shift action at low priority, passing the document model's
                // controller as its argument.
                this.ControllerManager.DoAction(new FunctionCaller<IDeviceInfo, IController>(this.ControllerManager.Actions.NodeFormActions.ActionsHAL.ShiftControllerAction), 
                    new object[] { this.ControllerManager.DocumentModel.Controller }, "", true, QueuePriority.Low);
                // A fixed 300 ms pause separates queueing the shift from the controller setup that
                // follows.
                Thread.Sleep(300);
                this.ControllerManager.Actions.CommonActions.SetUpController();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from queueing, the pause or the setup is logged and turns into a
                // false return.
                Logger.writeLog("Failed to transfer primary role", ex);
            }
            return false;
        }

        public bool requestLevelUpdate(byte nodeId)
        {
            // Polls with no queue item at default priority.
            return requestLevelUpdate(nodeId, null, QueuePriority.DefaultCommand);
        }

        public bool requestLevelUpdate(byte nodeId, 
            CommandQueueItem commandQueueItem, 
            QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            try
            {
                // Every poll increments the node's counter. When it passes 10 (the 11th increment
                // from 0), it restarts at 0 and the node's metadata decides whether to treat the
                // node as offline.
                ZNode node = this.getNode(nodeId);
                node.pollsToResponseRatio++;
                if (node.pollsToResponseRatio > 10)
                {
                    node.pollsToResponseRatio = 0;

                    if (shouldMarkNodeAsOfflineForFailedPolls(nodeId))
                    {
                        Logger.writeLog(string.Format("Node {0} appears to be offline. Setting level to 0", nodeId));
                        // Setting level 0 and raising onDeviceLevelChanged reports the node as off
                        // without waiting for any reply.
                        node.level = 0;

                        if (onDeviceLevelChanged != null)
                        {
                            onDeviceLevelChanged(node);
                        }
                    }
                }
            }
            catch
            {
                // Nothing
            }

            // Whatever happened in the counter block above, including a swallowed exception for a
            // missing node, the BASIC_GET is still built and sent. It has no parameters, so null
            // is passed.
            byte[] commandHexData = xmlDataManager.FillCommand(COMMAND_CLASS_BASIC.Name, COMMAND_CLASS_BASIC.BASIC_GET.Name, null);
            return sendCommand(device, commandHexData, commandQueueItem, priority);
        }

        public bool requestMeterGet(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // METER_GET goes out with null parameters, so no field such as a scale is supplied.
            byte[] commandHexData = xmlDataManager.FillCommand(COMMAND_CLASS_METER.Name, COMMAND_CLASS_METER.METER_GET.Name, null);
            return sendCommand(device, commandHexData, commandQueueItem, priority);
        }

        // This method is used for binary switch devices and some similar door locks. The value of basic get was not updated...
        public bool requestLevelUpdateBinarySwitch(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            try
            {
                // Uses the same poll counting and offline marking as requestLevelUpdate; only the
                // command sent afterwards differs.
                ZNode node = this.getNode(nodeId);
                node.pollsToResponseRatio++;
                if (node.pollsToResponseRatio > 10)
                {
                    node.pollsToResponseRatio = 0;

                    if (shouldMarkNodeAsOfflineForFailedPolls(nodeId))
                    {
                        node.level = 0;
                        Logger.writeLog(string.Format("Node {0} appears to be offline. Setting level to 0", nodeId));

                        if (onDeviceLevelChanged != null)
                        {
                            onDeviceLevelChanged(node);
                        }
                    }
                }
            }
            catch
            {
                // Nothing
            }

            // Sends SWITCH_BINARY_GET instead of BASIC_GET, again with null parameters and the
            // caller's queue item and priority.
            byte[] commandHexData = xmlDataManager.FillCommand(COMMAND_CLASS_SWITCH_BINARY.Name, COMMAND_CLASS_SWITCH_BINARY.SWITCH_BINARY_GET.Name, null);
            return sendCommand(device, commandHexData, commandQueueItem, priority);
        }

        private bool shouldMarkNodeAsOfflineForFailedPolls(byte nodeId)
        {
            try
            {
                // Reads the node's MarkOfflineOnFailedPolls metadata entry as a string.
                string val = this.dataAccessor.getData(nodeId, DeviceMetaDataKeys.MarkOfflineOnFailedPolls.ToString());
                bool bVal = false;
                // TryParse accepts "true" or "false" in any letter case. Null, empty or other text
                // leaves bVal false, so a node without the entry is never marked offline.
                bool.TryParse(val, out bVal);
                return bVal;
            }
            catch
            {
                // Nothing
            }

            // Reached only when reading the metadata throws.
            return false;
        }

        public void requestAssociations(byte nodeId, byte groupId, CommandQueueItem commandQueueItem)
        {
            requestAssociations(nodeId, groupId, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public void requestAssociations(byte nodeId, byte groupId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // If the node cannot be resolved, nothing is sent.
            if (null != device)
            {
                // ASSOCIATION_GET carries just the group id.
                byte[] commandHexData = this.xmlDataManager.FillCommand(COMMAND_CLASS_ASSOCIATION.Name, COMMAND_CLASS_ASSOCIATION.ASSOCIATION_GET.Name, new byte[] { groupId });
                sendCommand(device, commandHexData, commandQueueItem, priority);
            }
        }

        public bool sendAssociation(byte nodeId, byte associatedNodeId, byte groupId)
        {
            return sendAssociation(nodeId, associatedNodeId, groupId, null);
        }

        public bool sendAssociation(byte nodeId, byte associatedNodeId, byte groupId, CommandQueueItem commandQueueItem)
        {
            bool success = false;
            IDeviceInfo device = getNativeDevice(nodeId);
            try
            {
                // Parameter order is group id first, then the node to add to that group.
                byte[] commandHexData = this.xmlDataManager.FillCommand(COMMAND_CLASS_ASSOCIATION.Name, COMMAND_CLASS_ASSOCIATION.ASSOCIATION_SET.Name, new byte[] { groupId, associatedNodeId });
            
                success = sendCommand(device, commandHexData, commandQueueItem, QueuePriority.DefaultCommand);
                if (success)
                {
                    // Once the set has been queued, the controller is asked to assign a return
                    // route from this node to the associated node.
                    controller.AssignReturnRoute(device.Id, associatedNodeId);
                }
            }
            catch (Exception ex)
            {
                // Failures are written to the console and leave success false.
                Console.WriteLine("Error during association for node id {1}: {0}", ex.Message, device.Id);
            }

            return success;
        }

        public void sendManufacturerGet(byte nodeId, CommandQueueItem commandQueueItem) {
            IDeviceInfo device = getNativeDevice(nodeId);
            try {
                // MANUFACTURER_SPECIFIC_GET takes no parameters, so an empty array is passed;
                // failures are only written to the console.
                byte[] commandHexData = this.xmlDataManager.FillCommand("COMMAND_CLASS_MANUFACTURER_SPECIFIC", "MANUFACTURER_SPECIFIC_GET", new byte[0]);
                sendCommand(device, commandHexData, commandQueueItem, QueuePriority.DefaultCommand);
            }
            catch (Exception) {
                Console.WriteLine("Error during sendManufacturerGet for {0}", device.Id);
            }
        }

        public bool sendAssociationRemove(byte nodeId, byte removedNodeId, byte groupId)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            // Uses the same byte order as ASSOCIATION_SET: group id, then the node to remove.
            byte[] commandHexData = this.xmlDataManager.FillCommand(COMMAND_CLASS_ASSOCIATION.Name, COMMAND_CLASS_ASSOCIATION.ASSOCIATION_REMOVE.Name, new byte[] { groupId, removedNodeId });
            return sendCommand(device, commandHexData, null, QueuePriority.DefaultCommand);
        }

        public void sendBinarySensorGet(IDeviceInfo device, QueuePriority priority)
        {
            // Takes an already resolved device rather than a node id, and sends no queue item.
            byte[] commandHexData = this.xmlDataManager.FillCommand(COMMAND_CLASS_SENSOR_BINARY.Name, COMMAND_CLASS_SENSOR_BINARY.SENSOR_BINARY_GET.Name, new byte[0]);
            sendCommand(device, commandHexData, null, priority);
        }

        // new code to set a Z-Wave node level.
        public bool setLevel(byte nodeId, byte newLevel, QueuePriority priority)
        {
            // Resolves the device through getNode(...).deviceInfo rather than getNativeDevice.
            IDeviceInfo device = getNode(nodeId).deviceInfo;

            // Only these two node ids get an extra log line for each BASIC_SET.
            if (nodeId == 121 || nodeId == 97)
            {
                Logger.writeLog(string.Format("LIGHTDEBUG: Node {2} BASIC_SET to {0} priority {1}", newLevel, priority, nodeId));
            }

            // The new level byte is the only BASIC_SET parameter.
            byte[] commandHexData = this.xmlDataManager.FillCommand(COMMAND_CLASS_BASIC.Name, COMMAND_CLASS_BASIC.BASIC_SET.Name, new byte[] {newLevel});
            return sendCommand(device, commandHexData, null, priority);
        }

        public void requestBatteryUpdate(byte nodeId, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            // Code for getting the battery level
            byte[] commandHexData = this.xmlDataManager.FillCommand(COMMAND_CLASS_BATTERY.Name, COMMAND_CLASS_BATTERY.BATTERY_GET.Name, new byte[0]);
            sendCommand(device, commandHexData, null, priority);
        }

        public bool setWakeupInterval(byte nodeId, int seconds, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            // Fills the NodeID field with this controller's own id.
            return setWakeUpInterval(nodeId, seconds, this.controller.Id, commandQueueItem, priority);
        }

        public bool setWakeUpInterval(byte nodeId, int seconds, byte controllerNodeId, CommandQueueItem commandQueueItem)
        {
            return setWakeUpInterval(nodeId, seconds, controllerNodeId, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public bool setWakeUpInterval(byte nodeId, int seconds, byte controllerNodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            Command command = this.xmlDataManager.FindCommand(COMMAND_CLASS_WAKE_UP.Name, 1, "WAKE_UP_INTERVAL_SET");
            List<ParamValue> currentParamValue = new List<ParamValue>();
            // BitConverter gives the low 16 bits of seconds in the machine's byte order.
            byte[] timeSpan = BitConverter.GetBytes((Int16)seconds);
            foreach (Param param in command.Param)
            {
                ParamValue pv = ParamValue.CreateParamValue(param);
                currentParamValue.Add(pv);

                switch (param.Name)
                {
                    case "Seconds":
                        // seconds is cast to UInt32 before conversion, so a negative count wraps
                        // to a large unsigned value.
                        string hex = Zensys.Framework.Tools.ToHexString((UInt32)seconds);
                        byte[] valuesBytes = Zensys.Framework.Tools.FromHexString(hex);

                        byte[] tmp = new byte[3];
                        // Copies indexes 1 to 3 of the converted bytes and drops index 0, so
                        // FromHexString must return at least four bytes. If they come high byte
                        // first, 3600 seconds gives 00 0E 10.
                        for (int i = 1; i < 4; i++)
                        {
                            tmp[i - 1] = valuesBytes[i];
                        }

                        int index = 0;
                        // Writes the three bytes into the field in order, appending wherever the
                        // list is shorter.
                        foreach (byte b in tmp)
                        {
                            if (pv.ByteValueList.Count <= index)
                                pv.ByteValueList.Add(b);
                            else
                                pv.ByteValueList[index] = b;
                            index++;
                        }

                        break;
                    case "NodeID":
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add(controllerNodeId);
                            continue;
                        }
                        // The NodeID field holds a single byte, the controllerNodeId passed in.
                        pv.ByteValueList[0] = controllerNodeId;
                        break;
                }

            }

            byte[] parameters = this.xmlDataManager.FillParameters(currentParamValue);
            byte[] commandHexData = this.xmlDataManager.FillCommand(COMMAND_CLASS_WAKE_UP.Name, "WAKE_UP_INTERVAL_SET", parameters.ToArray());
            return sendCommand(device, commandHexData, commandQueueItem, QueuePriority.DefaultCommand);
        }

        public void requestConfiguration(byte nodeId, byte parameterNumber, CommandQueueItem qItem)
        {
            requestConfiguration(nodeId, parameterNumber, qItem, QueuePriority.DefaultCommand);
        }

        public void requestConfiguration(byte nodeId, byte parameterNumber, CommandQueueItem qItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // CONFIGURATION_GET carries only the parameter number.
            byte[] commandHexData = this.xmlDataManager.FillCommand("COMMAND_CLASS_CONFIGURATION", "CONFIGURATION_GET", new byte[] { parameterNumber });
            sendCommand(device, commandHexData, qItem, priority);
        }

        public CommandResult setConfiguration(byte nodeId, byte parameterNumber, int size, int parameterValue)
        {
            return setConfiguration(nodeId, parameterNumber, size, parameterValue, QueuePriority.DefaultCommand);
        }

        // Size: 1, 2 or 4 bytes
        public CommandResult setConfiguration(byte nodeId, byte parameterNumber, int size, int parameterValue, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // Delegates with no queue item, keeping the caller's priority.
            return setConfiguration(nodeId, parameterNumber, size, parameterValue, null, priority);
        }

        public CommandResult setConfiguration(byte nodeId, byte parameterNumber, int size, int parameterValue, CommandQueueItem qItem)
        {
            return setConfiguration(nodeId, parameterNumber, size, parameterValue, qItem, QueuePriority.DefaultCommand);
        }

        // Size: 1, 2 or 4 bytes
        public CommandResult setConfiguration(byte nodeId, byte parameterNumber, int size, int parameterValue, CommandQueueItem qItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            Command command = this.xmlDataManager.FindCommand("COMMAND_CLASS_CONFIGURATION", 1, "CONFIGURATION_SET");
            List<ParamValue> currentParamValue = new List<ParamValue>();
            // Precomputes size bytes, high byte first. For 258 with size 2, i=0 shifts by 8 to
            // give 0x01 and i=1 shifts by 0 to give 0x02. A size of 0 yields an empty array.
            byte[] value = Enumerable.Range(0, size).Select(i => (byte)(parameterValue >> (8 * (size - 1 - i)))).ToArray();
            foreach (Param param in command.Param)
            {
                ParamValue pv = ParamValue.CreateParamValue(param);
                currentParamValue.Add(pv);

                switch (param.Name)
                {
                    case "Parameter_Number":
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add(parameterNumber);
                            continue;
                        }
                        pv.ByteValueList[0] = parameterNumber;

                        break;
                    // Size is written as given; the caller must pick 1, 2 or 4 to match the value
                    // encoding below.
                    case "Size":
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add((byte)size);
                            continue;
                        }
                        pv.ByteValueList[0] = (byte)size;
                        break;
                    // When the definition has Scale or Default fields, they receive the fixed
                    // values 1 and 0.
                    case "Scale":
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add((byte)1);
                            continue;
                        }
                        pv.ByteValueList[0] = (byte)1;
                        break;
                    case "Default":
                        if (pv.ByteValueList.Count == 0)
                        {
                            pv.ByteValueList.Add((byte)0);
                            continue;
                        }
                        pv.ByteValueList[0] = (byte)0;
                        break;
                    case "Configuration_Value":
                        // Positive values go through ToHexString with a cast that matches size, so
                        // bits above that width are dropped: 300 with size 1 becomes (byte)300,
                        // which is 0x2C.
                        if (parameterValue > 0)
                        {
                            string hex = "";
                            if (size == 1)
                                hex = Zensys.Framework.Tools.ToHexString((byte)parameterValue);
                            else if (size == 2)
                                hex = Zensys.Framework.Tools.ToHexString((UInt16)parameterValue);
                            else if (size == 4)
                                hex = Zensys.Framework.Tools.ToHexString((UInt32)parameterValue);

                            byte[] valuesBytes = Zensys.Framework.Tools.FromHexString(hex);
                            int index = 0;
                            // Converted bytes overwrite the field from index 0 onward, appending
                            // where the list is shorter.
                            foreach (byte b in valuesBytes)
                            {
                                if (pv.ByteValueList.Count <= index)
                                    pv.ByteValueList.Add(b);
                                else
                                    pv.ByteValueList[index] = b;
                                index++;
                            }

                        }
                        else
                        {
                            // Zero and negative values are written as `size` bytes, high byte
                            // first, e.g. -2 with size 2 gives FF FE and 0 with size 1 gives 00.
                            int index = 0;
                            foreach (byte b in value)
                            {
                                if (pv.ByteValueList.Count <= index)
                                    pv.ByteValueList.Add(b);
                                else
                                    pv.ByteValueList[index] = b;
                                index++;
                            }
                        }
                        break;
                }

            }
            byte[] parameters = this.xmlDataManager.FillParameters(currentParamValue);
            byte[] commandHexData = this.xmlDataManager.FillCommand("COMMAND_CLASS_CONFIGURATION", "CONFIGURATION_SET", parameters.ToArray());
            bool sendSuccess = sendCommand(device, commandHexData, qItem, QueuePriority.DefaultCommand);
            // A failed send becomes success false with a message asking the user to wake the
            // device; a successful send carries an empty message.
            return new CommandResult() { success = sendSuccess, message = sendSuccess ? "" : "Device may be asleep or offline. Please wake device and try again." };
        }

        public void getThermostatSetpointSupported(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // Passes a single fixed parameter byte with the supported get.
            byte[] commandHexData = this.xmlDataManager.FillCommand("COMMAND_CLASS_THERMOSTAT_SETPOINT", "THERMOSTAT_SETPOINT_SUPPORTED_GET", new byte[] { 0x01 });

            sendCommand(device, commandHexData, commandQueueItem, priority);
        }

        public bool getThermostatSetpoint(byte nodeId, byte setpointType, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // setpointType is the only parameter, and the method returns whether sendCommand
            // accepted the frame.
            byte[] commandHexData = this.xmlDataManager.FillCommand("COMMAND_CLASS_THERMOSTAT_SETPOINT", "THERMOSTAT_SETPOINT_GET", new byte[] { setpointType });

            return sendCommand(device, commandHexData, commandQueueItem, priority);
        }

        public void getThermostatOpState(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // The operating state get is sent with an empty parameter array.
            byte[] commandHexData = this.xmlDataManager.FillCommand("COMMAND_CLASS_THERMOSTAT_OPERATING_STATE", "THERMOSTAT_OPERATING_STATE_GET", new byte[] {});
            sendCommand(device, commandHexData, commandQueueItem, priority);
        }

        public void getThermostatFanState(byte nodeId, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);
            // The fan state get likewise goes out with an empty parameter array and the caller's
            // queue item and priority.
            byte[] commandHexData = this.xmlDataManager.FillCommand("COMMAND_CLASS_THERMOSTAT_FAN_STATE", "THERMOSTAT_FAN_STATE_GET", new byte[] {});
            sendCommand(device, commandHexData, commandQueueItem, priority);
        }
    }
}
