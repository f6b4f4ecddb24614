/*
 * Sends Z-Wave control commands to nodes and passes incoming application frames on for handling,
 * as part of the Controller class. Each outgoing method looks up the node with getNativeDevice,
 * builds the payload from the XML command definitions in xmlDataManager (FindCommand,
 * FillParameters, FillCommand) and hands the bytes to sendCommand with a queue priority. Incoming
 * frames go from the library event through ParseApplicationObject into processApplicationCommand.
 * The helpers at the end store reports on a ZNode and notify subscribers through
 * onDeviceCCReportChanged and onDeviceEvent. A colour set with a brightness queues a multilevel
 * set before the colour command.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using Zensys.PCController;
using Zensys.ZWave.Devices;
using Zensys.PCController.Controllers;
using Zensys.ZWave;


using SELNERIO.Common;
using SELNERIO.HA.DeviceController.Common;




namespace InControlZWaveController
{
	public partial class Controller
	{
        /// <summary>
        /// Runs when a command to a node fails. It logs the command name and node id, then calls
        /// raiseFailedNodeMessage so other code learns of the failure.
        /// </summary>
        private void Controller_communicationFailed(byte nodeId, string command)
        {
            Logger.writeLog(string.Format("Command {0} failed to node {1}", command, nodeId));
            raiseFailedNodeMessage(nodeId, command);
        }

        /// <summary>
        /// Rebuilds the raw application frame from the event's parts in wire order: class key, then
        /// command key, then any payload bytes. The frame is parsed with the XML definitions and
        /// the result goes to processApplicationCommand together with the original event arguments.
        /// </summary>
        private void Instance_OnProcessApplicationCommandHandler(Zensys.ZWave.Events.DeviceAppCommandHandlerEventArgs args)
        {
            try
            {
                Zensys.ZWave.Application.CommandClassValue[] outObject = null;
                List<byte> inBuffer = new List<byte>();
                inBuffer.Add(args.CommandClassKey);
                inBuffer.Add(args.CommandKey);
                // A null or empty buffer is allowed; the frame is then just the two key bytes.
                if (args.CommandBuffer != null && args.CommandBuffer.Length > 0)
                {
                    inBuffer.AddRange(args.CommandBuffer);
                }
                // Any exception from parsing or from the handler below is caught and logged, so a
                // bad frame never reaches the Z-Wave library's event loop.
                ControllerManager.XmlDataManager.ParseApplicationObject(inBuffer.ToArray(), out outObject);

                processApplicationCommand(args.SourceNodeId, outObject, args);
            }
            catch (Exception ex)
            {
                Logger.writeLog("Error processing application command", ex);
            }
        }

        //Logging incoming and outgoing Z-Wave to device.
        private void deviceLog(ZNode device, bool incomingMessage, string logMessage)
        {
            // Disabled for now.
        }

        /// <summary>
        /// Performs a switch_multilevel_get command on the given device.
        /// </summary>
        /// <param name="nodeId">The ID of the node upon which the device the command is to be performed is connected</param>
        /// <param name="priority">The priority of the command for the command queue</param>
        public bool sendMultiLevelGet(byte nodeId, QueuePriority priority)
        {
            IDeviceInfo znode = getNativeDevice(nodeId);
            string commandClassName = "COMMAND_CLASS_SWITCH_MULTILEVEL";
            string commandName = "SWITCH_MULTILEVEL_GET";
            // Looks up version 2 of the command definition and discards the result; the GET has no
            // parameters, so an empty list is filled.
            xmlDataManager.FindCommand(commandClassName, 2, commandName);

            List<Zensys.ZWave.Application.ParamValue> paramValList = new List<Zensys.ZWave.Application.ParamValue>();
            byte[] _params = xmlDataManager.FillParameters(paramValList);
            byte[] cmdRaw = xmlDataManager.FillCommand(commandClassName, commandName, _params);

            return sendCommand(znode, cmdRaw, null, priority);
        }

        /// <summary>
        /// Performs a switch_level_set command on the given device.
        /// </summary>
        /// <param name="nodeId">The ID of the node upon which the device the command is to be performed is connected</param>
        /// <param name="level">The level to set (0 - 99)</param>
        /// <param name="priority">The priority of the command for the command queue</param>
        public bool sendMultiLevelSet(byte nodeId, byte level, QueuePriority priority)
        {
            IDeviceInfo znode = getNativeDevice(nodeId);
            string commandClassName = "COMMAND_CLASS_SWITCH_MULTILEVEL";
            string commandName = "SWITCH_MULTILEVEL_SET";
            // Extra logging for these two node ids only; the command built below does not depend
            // on it.
            if (nodeId == 121 || nodeId == 97)
                Logger.writeLog($"LIGHTDEBUG: Node {nodeId} SWITCH_MULTILEVEL_SET to {level} priority {priority}");
            // The version 2 definition supplies the parameter list. Each parameter gets a default
            // value, and only the one named "value" is overwritten.
            Zensys.ZWave.Application.Command _command = xmlDataManager.FindCommand(commandClassName, 2, commandName);

            List<Zensys.ZWave.Application.ParamValue> paramValList = new List<Zensys.ZWave.Application.ParamValue>();
            if (_command.Param != null)
            {
                foreach (Zensys.ZWave.Application.Param param in _command.Param)
                {
                    Zensys.ZWave.Application.ParamValue valueToSet = Zensys.ZWave.Application.ParamValue.CreateParamValue(param);
                    paramValList.Add(valueToSet);
                    // Names are compared in lower case, so the definition's casing does not
                    // matter.
                    switch (param.Name.ToLower())
                    {
                        case "value":
                            // Writes index 0 directly, so the value parameter must already hold at
                            // least one byte from CreateParamValue; an empty list would throw
                            // here.
                            valueToSet.ByteValueList[0] = level;
                            break;
                        default:
                            break;
                    }
                }
            }
            // Parameters are serialised in the order the definition lists them, because
            // paramValList is filled in that order.
            byte[] _params = xmlDataManager.FillParameters(paramValList);
            byte[] cmdRaw = xmlDataManager.FillCommand(commandClassName, commandName, _params);

            return sendCommand(znode, cmdRaw, null, priority);
        }

        /// <summary>
        /// Performs a firmware get command on the given device.
        /// </summary>
        /// <param name="nodeId">The ID of the node upon which the device the command is to be performed is connected</param>
        /// <param name="commandQueueItem">Up to caller to populate this if needed</param>
        public bool sendFirmwareGet(byte nodeId, CommandQueueItem commandQueueItem)
        {
            IDeviceInfo znode = getNativeDevice(nodeId);
            try
            {
                string commandClassName = "COMMAND_CLASS_FIRMWARE_UPDATE_MD";
                string commandName = "FIRMWARE_MD_GET";

                // FIRMWARE_MD_GET is sent with an empty parameter array, always at Critical
                // priority. The caller's queue item is passed through unchanged.
                byte[] cmdRaw = xmlDataManager.FillCommand(commandClassName, commandName, new byte[0]);

                return sendCommand(znode, cmdRaw, commandQueueItem, QueuePriority.Critical);
            }
            catch (Exception e)
            {
                // Any exception while building or sending ends up here and the method returns
                // false instead of throwing.
                Console.WriteLine("Error during sendFirmwareGet for {1}: {0}", e.Message, znode.Id);
            }

            return false;
        }

        /// <summary>
        /// Sets colour channels and, optionally, brightness. With a brightness value a separate
        /// multilevel set is queued first at the same priority; a null brightness leaves the level
        /// unchanged and sends only the colour command. Nothing is returned, so the caller cannot
        /// see whether sendCommand succeeded.
        /// </summary>
        public void sendColorColorSwitchSet(byte nodeId, int? brightness, int white, int red, int green, int blue, QueuePriority priority)
        {
            if (brightness.HasValue)
            {
                // Don't send full brightness because some devices misbehave at that level (Ex. FGRGBWM-441).
                if (brightness >= 100 && brightness.HasValue)
                {
                    // For example, a brightness of 100 or 255 is sent as 99; values up to 99 pass
                    // through unchanged.
                    brightness = 99;
                }
                sendMultiLevelSet(nodeId, (byte)brightness.Value, priority);
            }

            IDeviceInfo znode = getNativeDevice(nodeId);
            string commandClassName = "COMMAND_CLASS_COLOR_CONTROL";
            string commandName = "STATE_SET";
            if (nodeId == 121 || nodeId == 97)
                Logger.writeLog($"LIGHTDEBUG: Node {nodeId} STATE_SET to {brightness} priority {priority}");
            ZNode node = getNode(nodeId);
            byte[] rgbValues;
            // Devices matching this manufacturer and product id get a five-pair layout that starts
            // with a component 0 entry, and their white channel is cleared when any colour is set.
            if (node.manufacturerId == 0x86 && node.productId == 0x62)
            {
                // Example: white 50, red 10 sends white as 0; white 50 with red, green and blue
                // all 0 keeps white at 50.
                if (red > 0 || green > 0 || blue > 0)
                {
                    white = 0;
                }
                // Even indices hold component ids and odd indices hold their values, so only the
                // odd slots are overwritten below. Each int is cast to byte, which keeps only its
                // low eight bits.
                rgbValues = new byte[] { 0, 0, 1, 0, 2, 0, 3, 0, 4, 0 };
                rgbValues[3] = (byte)white;
                rgbValues[5] = (byte)red;
                rgbValues[7] = (byte)green;
                rgbValues[9] = (byte)blue;
            }
            else
            {
                rgbValues = new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 };
                rgbValues[1] = (byte)white;
                rgbValues[3] = (byte)red;
                rgbValues[5] = (byte)green;
                rgbValues[7] = (byte)blue;
            }

            // The payload is prefixed with its number of (component id, value) pairs: 5 for the
            // component-0 layout, 4 for the default one.
            List<Byte> data = new List<Byte>();
            // Example: the 8-byte default array gives a count of 4, so the payload is 9 bytes.
            data.Add((byte)(rgbValues.Length / 2));
            data.AddRange(rgbValues);
            byte[] cmdRaw = xmlDataManager.FillCommand(commandClassName, commandName, data.ToArray());

            sendCommand(znode, cmdRaw, null, priority);
        }

        private void sendColorColorSwitchGet(byte nodeId, byte componentId, QueuePriority priority)
        {
            IDeviceInfo znode = getNativeDevice(nodeId);
            string commandClassName = "COMMAND_CLASS_COLOR_CONTROL";
            string commandName = "STATE_GET";

            // The payload is the single component id asked for, so each component needs its own
            // STATE_GET.
            byte[] cmdRaw = xmlDataManager.FillCommand(commandClassName, commandName, new byte[] { componentId });

            sendCommand(znode, cmdRaw, null, priority);
        }

        public void sendMultiChannelEndPointGet(byte nodeId, QueuePriority priority)
        {
            IDeviceInfo znode = getNativeDevice(nodeId);
            string commandClassName = "COMMAND_CLASS_MULTI_CHANNEL";
            string commandName = "MULTI_CHANNEL_END_POINT_GET";
            // Looks up version 3 of the definition but does not use the result; the command is
            // built with an empty payload.
            xmlDataManager.FindCommand(commandClassName, 3, commandName);

            List<Zensys.ZWave.Application.ParamValue> paramValList = new List<Zensys.ZWave.Application.ParamValue>();
            byte[] cmdRaw = xmlDataManager.FillCommand(commandClassName, commandName, new byte[] { });

            sendCommand(znode, cmdRaw, null, priority);
        }

        /// <summary>
        /// Switches one endpoint on (0xff) or off (0x00) through multi-channel encapsulation.
        /// </summary>
        public void sendMcEndPointPower(byte nodeId, byte epNumber, QueuePriority priority, bool powered, bool useBinarySet)
        {
            IDeviceInfo znode = getNativeDevice(nodeId);
            // If the node reports the binary switch class, useBinarySet is forced to true whatever
            // the caller passed. If the node or its class list is null, the caller's flag decides.
            if (znode != null && znode.SupportedCommandClasses != null)
            {
                foreach (byte commandClass in znode.SupportedCommandClasses)
                {
                    switch (commandClass)
                    {
                        case Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_SWITCH_BINARY.ID:
                            useBinarySet = true;
                            break;
                    }
                }
            }
            if (nodeId == 121 || nodeId == 97)
                Logger.writeLog($"LIGHTDEBUG: Node {nodeId} sendMcEndPointPower to {powered} priority {priority}");
            if (useBinarySet)
            {
                // Sends command id 0x01 of the binary switch class; the other branch uses
                // BASIC_SET.
                sendMcEndPointCommand(nodeId, epNumber, priority,
                     Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_SWITCH_BINARY.ID,
                     0x01,
                     powered ? (byte)0xff : (byte)0x00);
            }
            else
            {
                sendMcEndPointCommand(nodeId, epNumber, priority,
                     Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_BASIC.ID,
                     Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_BASIC.BASIC_SET.ID,
                     powered ? (byte)0xff : (byte)0x00);
            }
        }

        /// <summary>
        /// Wraps a single-byte command for one endpoint in MULTI_CHANNEL_CMD_ENCAP, built from the
        /// version 2 definition. Only the four named parameters below are filled; any other
        /// parameter keeps the default from CreateParamValue.
        /// </summary>
        private void sendMcEndPointCommand(byte nodeId, byte epNumber, QueuePriority priority,
            byte commandClassId, byte commandId, byte commandParameter)
        {
            string commandClassName = "COMMAND_CLASS_MULTI_CHANNEL";
            string commandName = "MULTI_CHANNEL_CMD_ENCAP";
            Zensys.ZWave.Application.Command _command = xmlDataManager.FindCommand(commandClassName, 2, commandName);


            List<Zensys.ZWave.Application.ParamValue> paramValList = new List<Zensys.ZWave.Application.ParamValue>();
            if (_command.Param != null)
            {
                foreach (Zensys.ZWave.Application.Param param in _command.Param)
                {
                    Zensys.ZWave.Application.ParamValue valueToSet = Zensys.ZWave.Application.ParamValue.CreateParamValue(param);
                    paramValList.Add(valueToSet);
                    switch (param.Name.ToLower())
                    {
                        case "destination_end_point":
                            // Each case appends when the default value list is empty and otherwise
                            // overwrites the first byte, so every filled parameter carries exactly
                            // the one byte it needs at index 0.
                            if (valueToSet.ByteValueList.Count == 0)
                            {
                                valueToSet.ByteValueList.Add(epNumber);
                            }
                            else
                            {
                                valueToSet.ByteValueList[0] = epNumber;
                            }
                            break;
                        case "command_class":
                            if (valueToSet.ByteValueList.Count == 0)
                            {
                                valueToSet.ByteValueList.Add(commandClassId);
                            }
                            else
                            {
                                valueToSet.ByteValueList[0] = commandClassId;
                            }
                            break;
                        case "command":
                            if (valueToSet.ByteValueList.Count == 0)
                            {
                                valueToSet.ByteValueList.Add(commandId);
                            }
                            else
                            {
                                valueToSet.ByteValueList[0] = commandId;
                            }
                            break;
                        case "parameter":
                            if (valueToSet.ByteValueList.Count == 0)
                            {
                                valueToSet.ByteValueList.Add(commandParameter);
                            }
                            else
                            {
                                valueToSet.ByteValueList[0] = commandParameter;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            byte[] _params = xmlDataManager.FillParameters(paramValList);
            byte[] cmdRaw = xmlDataManager.FillCommand(commandClassName, commandName, _params);

            // The node is looked up only after the payload is built. Nothing is returned, so a
            // failed send is not reported to the caller.
            IDeviceInfo zWaveItem = getNativeDevice(nodeId);
            sendCommand(zWaveItem, cmdRaw, null, priority);
        }

        private void addCCReport(ZNode node, CommandClassReport report, string keyName)
        {
            // The report is stored on the node before the event fires, so listeners that read the
            // node already see the new report under keyName.
            node.addCCReport(report, keyName);
            // The null check skips the event when nothing is subscribed.
            if (onDeviceCCReportChanged != null)             // If anyone is listening
                onDeviceCCReportChanged(node, report, keyName);  // raise event      
        }

        private void raiseEvent(byte nodeId, DeviceEventTypes eventType, object eventValue)
        {
            // The event arguments are built only when there is a subscriber; otherwise the event
            // is dropped.
            if (onDeviceEvent != null)             // If anyone is listening
            {
                DeviceEventArgs args = new DeviceEventArgs
                {
                    deviceId = nodeId,
                    eventType = eventType,
                    eventValue = eventValue
                };
                onDeviceEvent(args);  // raise event
            }
        }

        private void processApplicationCommand(byte sourceNodeId, Zensys.ZWave.Application.CommandClassValue[] values, Zensys.ZWave.Events.DeviceAppCommandHandlerEventArgs args)
        {
            // Forwards to the four-argument overload, passing null as its second argument.
            processApplicationCommand(sourceNodeId, null, values, args);
        }
    }
}
