/*
 * Interprets Z-Wave application commands received from a node and folds them into the controller's
 * per-node state. processApplicationCommand walks the parsed CommandClassValue entries one at a
 * time. For each entry it first refreshes bookkeeping on the ZNode: poll-error recovery, optional
 * audit logging, the device log and the last-communication time. It then dispatches on the command
 * definition name to update levels, command-class reports, thermostat data, entry-control codes,
 * configuration parameters and identity fields. Multi-channel and multi-command encapsulations are
 * rebuilt as raw bytes, re-parsed through xmlDataManager and fed back into
 * processApplicationCommand recursively. After a handled entry, the node's pending queue item in
 * queueWaitHandles is released when its trigger name matches.
 */
namespace InControlZWaveController
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Zensys.ZWave.Application;
    using InControlZWaveController.CommandClassReports;
    using SELNERIO.HA.DeviceController.Common;
    using SELNERIO.Common;

    public partial class Controller
    {
        #region ApplicationCommandHandler

        //--------------------------------------------------------
        //------------------ ApplicationCommandHandler -----------
        //--------------------------------------------------------
        private void processApplicationCommand(
            byte sourceNodeId, 
            int? endPoint, 
            Zensys.ZWave.Application.CommandClassValue[] values, 
            Zensys.ZWave.Events.DeviceAppCommandHandlerEventArgs args)
        {
            
            //This is ApplicationCommandHandler, this is the function that wires up to Zensys HAL and will run when a command comes from Z-Wave
            if (0 == sourceNodeId) {
                // Node id 0 is rejected before any lookup, so for such a frame no ZNode is
                // fetched, logged or updated, and no queued wait handle is released.
                return;
            }

            //handle all application commands
            foreach (Zensys.ZWave.Application.CommandClassValue entry in values)
            {
                // getNode is called once per entry rather than once per call. Many cases below
                // call getNode(sourceNodeId) again under their own local names, so they work on
                // whatever getNode returns at that moment.
                ZNode znode = getNode(sourceNodeId);
                // Any inbound command counts as a sign of life. A node flagged with a poll error
                // has the flag cleared, and onDeviceRecovered fires once, on the first entry that
                // arrives after the flag was set. A BASIC_REPORT further down repeats the same
                // check.
                if (znode.hasPollError)
                {
                    znode.hasPollError = false;
                    if (this.onDeviceRecovered != null)
                    {
                        this.onDeviceRecovered(znode);
                    }
                }

                #region LogAuditNode
                // Audit logging is decided per node by isAuditNode. When it returns false, nothing
                // in this region runs and result stays an empty string.
                bool isAuditNode = this.isAuditNode(sourceNodeId);
                string result = "";

                //If set to, log command
                if (isAuditNode)
                {
                    string cmdParamString = "";

                    // Building the parameter text is wrapped in a try, so a null ParamValues or
                    // Data collection stops only the text and not the command. Whatever was
                    // appended before the failure is still logged. Example: two params with
                    // TextValue "01" and "FF" and Data {32, 3, 255} give "01,FF,{32 3 255 }".
                    try
                    {
                        foreach (Zensys.ZWave.Application.ParamValue mmpv in entry.CommandValue.ParamValues)
                        {
                            cmdParamString += mmpv.TextValue + ",";
                        }

                        cmdParamString += "{";

                        foreach (byte bb in entry.Data)
                        {
                            cmdParamString += bb + " ";
                        }

                        cmdParamString += "}";
                    }
                    catch
                    {

                    }

                    // The placeholder indexes are not sequential: {4} is the command class
                    // version, {3} the parameter text and {2} the receive time. The logged block
                    // therefore reads Node, Command, Version, Data, Received, each on its own
                    // tab-indented line.
                    result = string.Format("Node Audit:\r\n\tNode: {0}\r\n\tCommand: {1}\r\n\tVersion: {4}\r\n\tData: {3}\r\n\tReceived: {2}\r\n", 
						sourceNodeId, 
						entry.CommandValue.CommandDefinition.Name, 
						System.DateTime.Now, 
						cmdParamString, 
						entry.CommandClassDefinition.Version);
                    SELNERIO.Common.Logger.writeLog(result);
                }
                #endregion

                // Errors from deviceLog, including a null CommandValue or CommandDefinition hit
                // while formatting the message, are swallowed here. A logging problem therefore
                // cannot keep the entry from reaching the dispatch below.
                try
                {
                    deviceLog(znode, false, string.Format("Device sent command {0}", entry.CommandValue.CommandDefinition.Name));
                }
                catch (Exception ex)
                {
                }

                //Update last communication
                try
                {
                    // lastCommunication is stamped with local time for every entry before the
                    // command is interpreted. Commands that fall to the default case, or that are
                    // only read into locals, still count as communication.
                    znode.lastCommunication = System.DateTime.Now;
                }
                catch
                {
                    //do nothing
                }


                //check command and act
                switch (entry.CommandValue.CommandDefinition.Name)
                {
                    // Dispatch uses the exact, case-sensitive command definition name from the
                    // Zensys parser. A name not listed here falls to default. Inside most cases,
                    // parameters are matched by their lower-cased ParamDefinition name, so
                    // parameter order only matters where a later parameter depends on an earlier
                    // one.
                    case "IRRIGATION_SYSTEM_INFO_REPORT":
                        // The report is built from the parameters first, and it is attached only
                        // when the sender is an IrrigationZNode. For any other node type, the
                        // parsed report goes nowhere.
                        CcIrrigationReport irrigationReport = new CcIrrigationReport(entry.CommandValue.ParamValues);
                        IrrigationZNode irrigationZNode = getNode(sourceNodeId) as IrrigationZNode;
                        if (irrigationZNode == null)
                        {
                            break;
                        }
                        irrigationZNode.irrigationReport = irrigationReport;
                        break;
                    case "IRRIGATION_VALVE_INFO_REPORT":
                        CcIrrigationValveInfoReport valveInfoReport = new CcIrrigationValveInfoReport(entry.CommandValue.ParamValues);
                        IrrigationZNode valveZNode = getNode(sourceNodeId) as IrrigationZNode;
                        break;
					// Only command_class_support is used here: its raw byte list of command class
					// ids is passed to saveDeviceSupportedSecureClasses. reports_to_follow is
					// skipped, so each frame of a multi-frame report is handed over separately,
					// one call per frame.
					case "SECURITY_COMMANDS_SUPPORTED_REPORT":
						foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                    case "reports_to_follow":
                                        //not processing this param
                                        break;
                                    case "command_class_support":
                                        List<byte> secureClasses = item.ByteValueList;
										saveDeviceSupportedSecureClasses(sourceNodeId, secureClasses);
                                        break;
                                }
						}

						break;
					case "CENTRAL_SCENE_NOTIFICATION":
                        //
                        //The device is telling us a scene has triggered (such as tap level up, hold level up, tap level down, hold level down, ...
                        //    
                        //perform common processing
                        int sceneNum = 0;
                        // Only scene_number feeds the result. sequence_number and key_attributes
                        // are read into locals, so different key actions on the same scene are
                        // reported identically. If the report carries no scene_number, the scene
                        // stays 0.
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "sequence_number":
                                    Byte sequenceNum = item.ByteValueList[0];
                                    break;
                                case "key_attributes":
                                    Byte keyAttributes = item.ByteValueList[0];
                                    break;
                                case "scene_number":
                                    sceneNum = item.ByteValueList[0];
                                    break;
                            }
                        }
                        //Raise event for the device
                        if (onSceneActivated != null)
                        {
                            // The scene goes out twice: once through the onSceneActivated
                            // delegate, with the node and the scene cast to byte, and once as a
                            // SceneActivated device event carrying the int value. The byte cast
                            // cannot truncate, because the number was read from a single byte.
                            ZNode dimmer = getNode(sourceNodeId);
                            onSceneActivated(dimmer, (byte)sceneNum);
                        }
                        raiseEvent(sourceNodeId, DeviceEventTypes.SceneActivated, sceneNum);
                        break;
                    // Only installer_icon_type is decoded. Its hex text has spaces removed and is
                    // parsed as one number, so "07 00" becomes 0x0700 = 1792. int.Parse throws on
                    // text that is not hexadecimal, and nothing in this case catches that
                    // exception.
                    case "ZWAVEPLUS_INFO_REPORT":
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "installer_icon_type":
                                    int installerIconType = int.Parse(item.TextValue.Replace(" ", ""), System.Globalization.NumberStyles.HexNumber);
                                    break;
                            }
                        }
                        break;
                    // The state byte may arrive under either name, state or barrier_state. If
                    // neither is present, the level is taken as 0 and the text as empty. The whole
                    // case sits in a try, so a failure is logged under "Barrier Operator Report"
                    // rather than leaving the method.
                    case "BARRIER_OPERATOR_REPORT":
                        try
                        {
                            byte barrierLevel = 0;
                            string barrierStateText = "";
                            foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                            {
                                string barrierParamName = item.ParamDefinition.Name.ToLower();
                                if (barrierParamName == "state" || barrierParamName == "barrier_state")
                                {
                                    barrierLevel = item.ByteValueList[0];
                                    barrierStateText = item.TextValue;
                                }
                            }

                            ZNode barrierZNode = getNode(sourceNodeId);
                            // The stored level is compared before it is overwritten, so
                            // LevelChanged fires only when the reported byte differs. Example:
                            // stored 0 and reported 255 raises one event; a second report of 255
                            // raises none.
                            if (barrierZNode.level != barrierLevel)
                            {
                                raiseEvent(sourceNodeId, DeviceEventTypes.LevelChanged, barrierLevel);
                            }
                            barrierZNode.level = barrierLevel;
                            Logger.writeLog("[BOR] Node.level = " + barrierZNode.level);

                            try
                            {
                                // One report is kept per node under the fixed key barrierState. It
                                // is created on the first report, with its command class and
                                // display name. On later reports, only the text and value of the
                                // report that getCCReport returns are set.
                                string barrierReportKey = "barrierState";
                                CommandClassReport barrierReport = barrierZNode.getCCReport(barrierReportKey);
                                if (barrierReport == null)
                                {
                                    barrierReport = new CommandClassReport();
                                    barrierReport.commandClassName = "BARRIER_OPERATOR_REPORT";
                                    barrierReport.displayValue = barrierStateText;
                                    barrierReport.displayName = "Barrier State";
                                    barrierReport.val = barrierLevel;
                                    barrierZNode.addCCReport(barrierReport, barrierReportKey);
                                }
                                else
                                {
                                    barrierReport.displayValue = barrierStateText;
                                    barrierReport.val = barrierLevel;
                                }
                            }
                            catch
                            {
                            }

                            // MarkedDeviceChanged is raised for every barrier report, changed or
                            // not, after both the level and the report have been written.
                            if (this.MarkedDeviceChanged != null)
                            {
                                this.MarkedDeviceChanged(barrierZNode);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the barrier case is logged together with the
                            // exception, and the loop then continues to the wait-handle check for
                            // this entry. An empty state byte list is one such exception.
                            Logger.writeLog("Barrier Operator Report", ex);
                        }
                        break;
					// For multi-channel encapsulation, the code collects the inner command class,
					// command id, first parameter byte, full parameter list and source endpoint.
					// Parameters with a null or empty byte list are skipped outright, so their
					// fields keep the 0 or null defaults.
					case "MULTI_CHANNEL_CMD_ENCAP":

						byte command_class = 0;
						byte commandId = 0;
						byte parameter = 0;
						List<byte> mcParameterBytes = null;
						byte source_end_point = 0;
						foreach (ParamValue item in entry.CommandValue.ParamValues)
						{
							if (item.ByteValueList == null || item.ByteValueList.Count == 0)
							{
								continue;
							}
							switch (item.ParamDefinition.Name.ToLower())
							{
								// destination part...
								case "destination_end_point":
									// Destination fields are read past without being stored. Only
									// the source endpoint is used, both to route the level
									// shortcuts and as endPoint on the recursive dispatch.
									break;
								case "bit_address":
									break;
								case "command_class":
									command_class = item.ByteValueList[0];
									break;
								case "command":
									commandId = item.ByteValueList[0];
									break;
								// parameter keeps only the first byte, for the level shortcuts
								// below. mcParameterBytes keeps every byte, so the full inner
								// command can be rebuilt for re-parsing.
								case "parameter":
									parameter = item.ByteValueList[0];
									mcParameterBytes = item.ByteValueList;
									break;
								// source part
								case "source_end_point":
									source_end_point = item.ByteValueList[0];
									break;
							}
						}

						// This is a fast path: a BASIC report or set from an endpoint writes its
						// first parameter byte into the MultiChannelEndpointReport found by
						// MultiChannelEndpointReport.getKey(source_end_point). If no such report
						// exists yet, the level is not kept anywhere, but MarkedDeviceChanged
						// still fires. End-point reports are created by
						// MULTI_CHANNEL_END_POINT_REPORT.
						if (command_class == Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_BASIC.ID && (commandId == Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_BASIC.BASIC_REPORT.ID || commandId == Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_BASIC.BASIC_SET.ID))
						{
							ZNode device = this.getNode(sourceNodeId);
                            MultiChannelEndpointReport ccr = device.getCCReport(MultiChannelEndpointReport.getKey(source_end_point)) as MultiChannelEndpointReport;
							if (ccr != null)
							{
								ccr.level = parameter;
							}
							if (this.MarkedDeviceChanged != null)
							{
								this.MarkedDeviceChanged(device);
							}
							break;
						}

						// The same shortcut applies to COMMAND_CLASS_SWITCH_BINARY when the
						// command id is 3. The break leaves the switch, so no re-parse or
						// recursion happens for these frames.
						if (command_class == Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_SWITCH_BINARY.ID && commandId == 3)
						{
							ZNode device = this.getNode(sourceNodeId);
                            MultiChannelEndpointReport ccr = device.getCCReport(MultiChannelEndpointReport.getKey(source_end_point)) as MultiChannelEndpointReport;
							if (ccr != null)
							{
								ccr.level = parameter;
							}
							if (this.MarkedDeviceChanged != null)
							{
								this.MarkedDeviceChanged(device);
							}
							break;
						}

						// Any other encapsulated command is rebuilt as raw bytes [class, command,
						// parameters...] so the XML parser can decode it as if it had arrived
						// unwrapped. Example: class 0x31, command 0x05 and parameters {1, 0x22, 0,
						// 0xFA} yield {0x31, 0x05, 1, 0x22, 0, 0xFA}.
						List<byte> mcCommandBytes = new List<byte>();
						mcCommandBytes.Add(command_class);
						mcCommandBytes.Add(commandId);
						if (mcParameterBytes != null)
						{
							mcCommandBytes.AddRange(mcParameterBytes);
						}


						// A null or empty parse result is logged with the three ids, and the entry
						// ends without any recursion.
						Zensys.ZWave.Application.CommandClassValue[] mcParsedCommands = null;
						xmlDataManager.ParseApplicationObject(mcCommandBytes.ToArray(), out mcParsedCommands);
						if (mcParsedCommands == null || mcParsedCommands.Length == 0)
						{
							Logger.writeLog(string.Format("MC: Unprocessed command: {0}, {1}, {2}", command_class, commandId, parameter));
							break;
						}

						// take the last command which is the command added by the parser
						Zensys.ZWave.Application.CommandClassValue mcLastCommand = mcParsedCommands[mcParsedCommands.Length - 1];
						// Each parsed value is dispatched on its own through this same method. The
						// call passes the source endpoint as endPoint and null event args, so
						// METER_REPORT labels get the EP prefix. Each recursive call also repeats
						// the per-entry bookkeeping and the wait-handle check, this time for the
						// inner command name.
						foreach (Zensys.ZWave.Application.CommandClassValue item in mcParsedCommands)
						{
							this.processApplicationCommand(sourceNodeId, source_end_point, new Zensys.ZWave.Application.CommandClassValue[] { item }, null);
						}

						Logger.writeLog(string.Format("MC: Unprocessed command: {0}, {1}, {2}", command_class, commandId, parameter));
						break;
					// The end_points byte is read as a count, and endpoints are numbered from 1. A
					// count of 3 therefore walks endpoints 1, 2 and 3; a count of 0 walks none.
					case "MULTI_CHANNEL_END_POINT_REPORT":
						int epCount = 0;

						foreach (ParamValue item in entry.CommandValue.ParamValues)
                        {
							// Errors on a single parameter are swallowed and the loop moves on.
							// Endpoint reports created before the failure remain on the node.
							try
							{
								switch (item.ParamDefinition.Name.ToLower())
								{
									case "end_points":
										epCount = item.ByteValueList[0];

										for (int ik = 1; ik <= epCount; ik++)
										{
                                            // Only endpoints without an existing report are
                                            // initialised. A new MultiChannelEndpointReport starts
                                            // at level 0, is stored under its endpoint key, and an
                                            // immediate BASIC_GET is queued for that endpoint.
                                            // Known endpoints are neither reset nor re-queried, so
                                            // a repeated report adds no traffic for them.
                                            CommandClassReport ccr = znode.getCCReport(MultiChannelEndpointReport.getKey(ik));
											if (ccr == null)
											{
												ccr = new MultiChannelEndpointReport();
                                                ccr.commandClassName = entry.CommandValue.CommandDefinition.Name;
                                                ((MultiChannelEndpointReport)ccr).epNum = ik;
                                                ((MultiChannelEndpointReport)ccr).level = 0;

												addCCReport(znode, ccr, MultiChannelEndpointReport.getKey(ik));

                                                // Allow for processing of each end point which may need multiple queries.
                                                this.sendMcEndPointCommand(sourceNodeId, (byte)ik, QueuePriority.IMMEDIATE, Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_BASIC.ID, Zensys.ZWave.ZWaveXml.Generated.COMMAND_CLASS_BASIC.BASIC_GET.ID, 0);
											}
										}
										break;
								}
							}
							catch { }

						}
                        break;
                    // Nothing on the node is updated from the security wrapper itself. Its
                    // parameters are only read into locals, and a failure on any one of them is
                    // logged before the loop moves to the next.
                    case "SECURITY_MESSAGE_ENCAPSULATION":
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            try
                            {
                                switch (item.ParamDefinition.Name.ToLower())
                                {
                                    // nothing to do, parser code has taken care of this
                                    case "command_class_identifier":
                                        byte ccId = item.ByteValueList[0];
                                        break;
                                    case "command_identifier":
                                        byte comId = item.ByteValueList[0];
                                        break;
                                    case "command_byte":
                                        byte command2 = item.ByteValueList[0];
                                        break;
                                    case "second_frame":
                                        break;
                                    case "sequenced":
                                        break;
                                    case "sequence_counter":
                                        break;
                                    case "initialization_vector_byte":
                                        break;
                                    case "number_of_commands":
                                        int noOfCmd = item.ByteValueList[0];
                                        break;
                                    case "command_length":
                                        int len = item.ByteValueList[0];
                                        break;
                                    case "command_class":
                                        byte cmdClass = item.ByteValueList[0];
                                        break;
                                    case "command":
                                        byte cmd = item.ByteValueList[0];
                                        break;
                                    case "":
                                        break;
                                }
                            }
							catch (Exception excp)
							{
								Logger.writeLog("Error processing MULTI_CMD_ENCAP", excp);
							}
						}
                        break;
                    // APPLICATION_BUSY bumps three counters at once. consequtiveErrorCount is the
                    // one WAKE_UP_NOTIFICATION compares against 4, and nothing in this method
                    // lowers it. So four busy replies in a row are enough to stop wake-up handling
                    // from querying the node.
                    case "APPLICATION_BUSY":
                        ZNode bZNode = getNode(sourceNodeId);
                        bZNode.errorCount += 1;
                        bZNode.consequtiveErrorCount += 1;
                        bZNode.appBusyError += 1;
                        break;
                    // A node that is not yet a ThermostatZNode is replaced by a new
                    // ThermostatZNode built from its deviceInfo, and the new node is written into
                    // devices at the same index. The rest of this case then works on the new
                    // object.
                    case "THERMOSTAT_SETPOINT_SUPPORTED_REPORT":
                        ZNode setPointZNode = getNode(sourceNodeId);
                        ThermostatZNode supportedZnode = setPointZNode as ThermostatZNode;
                        if (supportedZnode == null)
                        {
                            supportedZnode = new ThermostatZNode(setPointZNode.deviceInfo);
                            devices[devices.IndexOf(setPointZNode)] = supportedZnode;
                        }

                        //Just do only the very first one as we are parsing only that one for this command...
                        for (int bitFlagByte = 0; bitFlagByte < entry.CommandValue.ParamValues[0].ByteValueList.Count; bitFlagByte++)
                        {
                            // Only the first parameter's byte list is treated as the support
                            // bitmask. The byte's index in that list becomes its position in the
                            // bit numbering used below.
                            Byte setpointTypeBits = entry.CommandValue.ParamValues[0].ByteValueList[bitFlagByte];

                            for (int bit = 0; bit < 8; bit++)
                            {
                                if (0 != (setpointTypeBits & (1 << bit)))
                                {
                                    //this 0 based bit is set, meaning the device supports this setpoint type so add it to the discovered list...
                                    int bitDesignator = (8 * bitFlagByte) + bit;
                                    ThermostatZNodeSetPointTypes addMe = ThermostatZNodeSetPointTypes.Heating1;

                                    // Bits are numbered across the whole mask, eight per byte,
                                    // with bit 0 as the lowest. Example: mask {0x06, 0x04}. Byte
                                    // 0, bits 1 and 2, give designators 1 and 2 (Heating1,
                                    // Cooling1). Byte 1, bit 2, gives 8+2 = 10 (AutoChangeOver).
                                    // Designator 0 and any value outside 1, 2 and 7 to 13 hit
                                    // default, whose continue just moves on to the next bit.
                                    switch (bitDesignator)
                                    {
                                        case 1:
                                            addMe = ThermostatZNodeSetPointTypes.Heating1;
                                            break;
                                        case 2:
                                            addMe = ThermostatZNodeSetPointTypes.Cooling1;
                                            break;
                                        case 7:
                                            addMe = ThermostatZNodeSetPointTypes.Furnace;
                                            break;
                                        case 8:
                                            addMe = ThermostatZNodeSetPointTypes.DryAir;
                                            break;
                                        case 9:
                                            addMe = ThermostatZNodeSetPointTypes.MoistAir;
                                            break;
                                        case 10:
                                            addMe = ThermostatZNodeSetPointTypes.AutoChangeOver;
                                            break;
                                        case 11:
                                            addMe = ThermostatZNodeSetPointTypes.EnergyHeat;
                                            break;
                                        case 12:
                                            addMe = ThermostatZNodeSetPointTypes.EnergyCool;
                                            break;
                                        case 13:
                                            addMe = ThermostatZNodeSetPointTypes.AwayHeating;
                                            break;
                                        default:
                                            continue;
                                    }

                                    // A fresh setpoint object is added for each recognised type.
                                    // MarkedDeviceChanged fires once per set bit, not once per
                                    // report, so a mask with three recognised bits notifies three
                                    // times.
                                    ThermostatZNodeSetPoint setPointObj = new ThermostatZNodeSetPoint();
                                    setPointObj.setpointType = addMe;
                                    supportedZnode.addSetpoint(setPointObj);

                                    if(this.MarkedDeviceChanged != null)
                                    {
                                        this.MarkedDeviceChanged(supportedZnode);
                                    }
                                }
                            }
                        }

                        // The supported list is saved as one string under the key setpoints for
                        // this node id: each setpoint type name is prefixed with a pipe, as in
                        // |Heating1|Cooling1. A null setpoints collection saves an empty string.
                        // Errors are logged and do not undo the in-memory changes.
                        try
                        {
                            var current = new System.Text.StringBuilder();
                            if (supportedZnode.setpoints != null)
                            {
                                foreach (ThermostatZNodeSetPoint supportedSetpoint in supportedZnode.setpoints.Values)
                                {
                                    current.AppendFormat("|{0}", supportedSetpoint.setpointType);
                                }
                            }
                            dataAccessor.saveData(supportedZnode.nodeId, "setpoints", current.ToString());
                        }
                        catch (Exception ex)
                        {
                            Logger.writeLog("Error saving supported setpoints", ex);
                        }
                        break;
                    // Setpoint reports are applied only to nodes that are already ThermostatZNode
                    // instances, for example nodes converted by the supported report above.
                    // Reports from any other node are dropped.
                    case "THERMOSTAT_SETPOINT_REPORT":
                        ZNode t_ZNode = getNode(sourceNodeId);
                        ThermostatZNode t2_ZNode = t_ZNode as ThermostatZNode;

                        if (t2_ZNode == null)
                        {
                            break;
                        }

                        int scaleval = 0;//hold the scale
                        int precisionval = 0;//hold the precision
                        int setpointtype = 0;//hold the setpoint type - index
                        int vall = 0;//hold the actual reported value
                        // Parameters can arrive in any order, and each one fills only its own
                        // local, so a missing field stays 0. setpoint_type is the raw byte, which
                        // is later cast straight to ThermostatZNodeSetPointTypes.
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "size":
                                    Byte setpointSize = item.ByteValueList[0];
                                    break;
                                case "precision":
                                    precisionval = item.ByteValueList[0];
                                    break;
                                case "scale":
                                    scaleval = item.ByteValueList[0];
                                    break;
                                case "setpoint_type":
                                    setpointtype = item.ByteValueList[0];
                                    break;
                                // value is decoded as a signed integer by
                                // BitHelper.getSignedValue. If that throws, vall stays 0 and the
                                // report is still stored, with value 0.
                                case "value":
                                    try
                                    {
                                        vall = BitHelper.getSignedValue(item.ByteValueList);
                                    }
                                    catch (Exception ex)
                                    {

                                    }
                                    break;
                            }
                        }

                        //Get or create the setpoint object
                        ThermostatZNodeSetPointTypes curSetPointType = (ThermostatZNodeSetPointTypes)setpointtype;
                        ThermostatZNodeSetPoint setpoint = null;
                        // A report for a type that was never announced as supported creates its
                        // setpoint on the spot. The setpoints collection can therefore hold types
                        // that the supported report did not list.
                        if (t2_ZNode.setpoints.ContainsKey(curSetPointType))
                        {
                            setpoint = t2_ZNode.setpoints[curSetPointType];
                        }
                        else
                        {
                            //create and replace it. This is simpler than a merge
                            setpoint = new ThermostatZNodeSetPoint();
                            setpoint.setpointType = curSetPointType;
                            t2_ZNode.addSetpoint(setpoint);
                        }

                        if (setpoint != null)
                        {
                            // Precision, scale and the integer value are stored separately, not
                            // combined into a decimal. Example: value 725 with precision 1 keeps
                            // val 725 and precision 1, which under Z-Wave's decimal precision
                            // stands for 72.5.
                            t2_ZNode.setpoints[curSetPointType].precisionScaleValue.precision = precisionval;
                            t2_ZNode.setpoints[curSetPointType].precisionScaleValue.scale = scaleval;
                            t2_ZNode.setpoints[curSetPointType].precisionScaleValue.val = vall;
                            // The same reading is mirrored into a SensorMultiLevelReport keyed by
                            // the command name and the setpoint type name, so each setpoint type
                            // has its own key. A new report object is built on every report and
                            // handed to addCCReport.
                            string reportKey = SensorMultiLevelReport.getKey(entry.CommandValue.CommandDefinition.Name, curSetPointType.ToString());
                            SensorMultiLevelReport ccReport = new SensorMultiLevelReport(reportKey);
                            ccReport.commandClassName = entry.CommandValue.CommandDefinition.Name;
                            ccReport.sensorType = curSetPointType.ToString();
                            ccReport.precisionScaleValue.precision = precisionval;
                            ccReport.precisionScaleValue.scale = scaleval;
                            ccReport.precisionScaleValue.val = vall;
                            addCCReport(t2_ZNode, ccReport, reportKey);
                        }

                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(t2_ZNode);
                        }
                        break;
                    // Operating-state reports are applied only to ThermostatZNode instances; from
                    // other nodes, the case ends at once.
                    case "THERMOSTAT_OPERATING_STATE_REPORT":
                        ZNode tos_ZNode = getNode(sourceNodeId);
                        ThermostatZNode tos_ZNode2 = tos_ZNode as ThermostatZNode;

                        if (tos_ZNode2 == null)
                        {
                            break;
                        }
                        try
                        {
                            //Or we can back it out of the string value of the enum - just output 0 for idle
                            int tempOpState = 0;//Idle
                            // The first parameter's text is tried as hex first, so "01" becomes 1
                            // and is cast to the enum; the cast accepts any number, defined member
                            // or not. If the text is not hex, it is tried as an enum member name.
                            // When both fail, the state is left unchanged, but MarkedDeviceChanged
                            // still fires.
                            if (int.TryParse(entry.CommandValue.ParamValues[0].TextValue, System.Globalization.NumberStyles.HexNumber, null, out tempOpState))
                            {
                                tos_ZNode2.operatingState = (ThermostatZNodeOperatingStates)tempOpState;
                            }
                            else
                            {
                                ThermostatZNodeOperatingStates eOpState;
                                if (Enum.TryParse<ThermostatZNodeOperatingStates>(entry.CommandValue.ParamValues[0].TextValue, out eOpState))
                                {
                                    tos_ZNode2.operatingState = eOpState;
                                }
                            }

                            if (this.MarkedDeviceChanged != null)
                            {
                                this.MarkedDeviceChanged(tos_ZNode);
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                        break;
                    case "THERMOSTAT_FAN_MODE_REPORT":
                        ZNode tfm_ZNode = getNode(sourceNodeId);
                        ThermostatZNode tfm_ZNode2 = tfm_ZNode as ThermostatZNode;

                        if (tfm_ZNode2 == null)
                        {
                            break;
                        }
                        // The first byte of fan_mode is cast directly to ThermostatZNodeFanMode.
                        // Any exception, such as from an empty byte list, is swallowed. Because
                        // MarkedDeviceChanged sits inside the same try, it is skipped in that case
                        // too.
                        try
                        {
                            foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                            {
                                switch (item.ParamDefinition.Name.ToLower())
                                {
                                    case "fan_mode":
                                        tfm_ZNode2.fanMode = (ThermostatZNodeFanMode)item.ByteValueList[0];
                                        break;
                                }
                            }

                            if (this.MarkedDeviceChanged != null)
                            {
                                this.MarkedDeviceChanged(tfm_ZNode);
                            }
                        }
                        catch { }
                        break;
                    case "THERMOSTAT_FAN_STATE_REPORT":
                        ZNode tfso_ZNode = getNode(sourceNodeId);
                        ThermostatZNode tfso_ZNode2 = tfso_ZNode as ThermostatZNode;

                        if (tfso_ZNode2 == null)
                        {
                            break;
                        }
                        // This uses the same pattern as fan mode: the first byte of
                        // fan_operating_state is cast to TheremostatZNodeFanState, and an
                        // exception skips both the update and the change notification.
                        try
                        {
                            foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                            {
                                switch (item.ParamDefinition.Name.ToLower())
                                {
                                    case "fan_operating_state":
                                        tfso_ZNode2.fanState = (TheremostatZNodeFanState)item.ByteValueList[0];
                                        break;
                                }
                            }

                            if (this.MarkedDeviceChanged != null)
                            {
                                this.MarkedDeviceChanged(tfso_ZNode);
                            }
                        }
                        catch { }
                        break;
                    case "MULTI_CMD_ENCAP":
                        // Multi-command encapsulation is unpacked from the raw Data bytes rather
                        // than from the parsed parameters. Only the command count comes from
                        // number_of_commands. If that parameter is missing or empty, the count is
                        // 0 and no inner command is processed.
                        try
                        {
                            Zensys.ZWave.Application.ParamValue numCommandsParam = entry.CommandValue.ParamValues
                                .Where(p => p.ParamDefinition.Name.ToLower() == "number_of_commands")
                                .FirstOrDefault();
                            Byte numCommands = 0;
                            if (numCommandsParam != null && numCommandsParam.ByteValueList != null && numCommandsParam.ByteValueList.Count > 0)
                            {
                                numCommands = numCommandsParam.ByteValueList[0];
                            }

                            // Each inner command is expected to start with a length byte, the
                            // first one at Data[3]. The length counts the class byte, the command
                            // byte and the payload, but not itself. Trace: Data[3]=3,
                            // Data[4]=class, Data[5]=command. The loop start moves i to 6 and
                            // copies only Data[6] (k < 6+3-2). Then i becomes 7, where the next
                            // length byte must be.
                            int i = 3;
                            for (int j = 0; j < numCommands; j++)
                            {
                                if (entry.Data == null || i >= entry.Data.Length)
                                {
                                    break;
                                }
                                int cmdLength = entry.Data[i];
                                // A length under 2 cannot hold a class and a command. i +
                                // cmdLength must also stay below Data.Length, so every byte of
                                // this command exists. Either failure stops the walk, and commands
                                // dispatched earlier stay dispatched. With i=3 and length 3, Data
                                // needs at least 7 bytes.
                                if (cmdLength < 2 || i + cmdLength >= entry.Data.Length)
                                {
                                    break;
                                }
                                int commandClass = entry.Data[++i];
                                int command = entry.Data[++i];
                                List<byte> content = new List<byte>();
                                for (int k = ++i; k < i + cmdLength - 2; k++)
                                {
                                    content.Add(entry.Data[k]);
                                }
                                i += cmdLength - 2;

                                // Each inner command is rebuilt as class, command and payload,
                                // then parsed on its own. One that does not parse is skipped with
                                // continue. Since i has already moved past it, the next command is
                                // still reached.
                                List<byte> commandBytes = new List<byte>();
                                commandBytes.Add((byte)commandClass);
                                commandBytes.Add((byte)command);
                                commandBytes.AddRange(content);


                                Zensys.ZWave.Application.CommandClassValue[] parsedCommands = null;
                                xmlDataManager.ParseApplicationObject(commandBytes.ToArray(), out parsedCommands);
                                if (parsedCommands == null || parsedCommands.Length == 0)
                                {
                                    continue;
                                }

                                //take the last command which is the command added by the parser
                                Zensys.ZWave.Application.CommandClassValue lastCommand = parsedCommands[parsedCommands.Length - 1];
                                // Unlike the multi-channel path, only the last parsed value is
                                // dispatched, through a call that passes no endpoint argument.
                                processApplicationCommand(sourceNodeId, new CommandClassValue[] { lastCommand }, null);

                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.writeLog("Error processing MULTI_CMD_ENCAP", ex);
                        }

                        // After the walk, the parsed parameters are read once more, into locals
                        // only. An error on any one parameter is logged and the loop goes on.
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
							try
							{
								switch (item.ParamDefinition.Name.ToLower())
								{
									// nothing to do, parser code has taken care of this
									case "":
										break;
									case "number_of_commands":
										int noOfCmd = item.ByteValueList[0];
										break;
									case "command_length":
										int commandLength = item.ByteValueList[0];
										break;
									case "command_class":
										byte commandClass = item.ByteValueList[0];
										break;
									case "command":
										byte command = item.ByteValueList[0];
										break;
								}
							}
							catch (Exception ex)
							{
								Logger.writeLog("Error processing MULTI_CMD_ENCAP", ex);
							}
                        }
                        break;
                    case "THERMOSTAT_MODE_REPORT":
                        ZNode tmr_ZNode = getNode(sourceNodeId);
                        ThermostatZNode tmr_ZNode2 = tmr_ZNode as ThermostatZNode;

                        if (tmr_ZNode2 == null)
                        {
                            break;
                        }
                        // The first byte of mode is cast straight to ThermostatZNodeSystemMode. As
                        // in the fan cases, an exception inside the try skips the change
                        // notification as well.
                        try
                        {
                            foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                            {
                                switch (item.ParamDefinition.Name.ToLower())
                                {
                                    case "mode":
                                        tmr_ZNode2.operatingMode = (ThermostatZNodeSystemMode)item.ByteValueList[0];
                                        break;
                                }
                            }

                            if (this.MarkedDeviceChanged != null)
                            {
                                this.MarkedDeviceChanged(tmr_ZNode);
                            }
                        }
                        catch { }
                        break;
                    case "METER_REPORT":
                        var thisValueString = Zensys.Framework.Tools.ToHexString(entry.Data);
                        
                        // All meter fields start at 0 or empty. A parameter absent from the report
                        // therefore leaves its part of the key, or its stored value, at 0.
                        int meter_type = 0;
                        String meter_type_string = "";
                        int meterSize = 0;
                        int scale = 0;
                        int delta_time = 0;
                        int precision = 0;
                        int previousMeterValue = 0;
                        int meterValue = 0;
                        bool isProprietaryData = false;
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues) {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "meter_type":
									meter_type = item.ByteValueList[0];
									// Meter types 33 and 161 mark the report as proprietary.
									// Parsing of the remaining parameters still finishes, but the
									// case breaks before any node or report is touched.
									if (meter_type == 33 || meter_type == 161)
									{
										isProprietaryData = true;
									}

                                    // Known types get a fixed label; any other type uses the
                                    // parser's TextValue. For unknown types, the label, and so the
                                    // report key, follows the XML definition's wording.
                                    switch (meter_type)
                                    {
                                        case 1:
                                            meter_type_string = "Electric";                                                
                                            break;
                                        case 33:
                                            meter_type_string = "Electric (Acc)";
                                            break;
                                        case 2:
                                            meter_type_string = "Gas";
                                            break;
                                        case 3:
                                            meter_type_string = "Water";
                                            break;
                                        default:
                                            meter_type_string = item.TextValue;
                                            break;
                                    }
                                    break;
                                // delta_time text is parsed as hex after spaces are removed, so
                                // "00 3C" becomes 60. On failure, TryParse leaves 0.
                                case "delta_time":
                                    int.TryParse(item.TextValue.Replace(" ", ""), System.Globalization.NumberStyles.HexNumber, null, out delta_time);
                                    break;
                                case "precision":
                                    precision = item.ByteValueList[0];
                                    break;
                                // scale10 and scale both feed the same scale field. If both
                                // appear, whichever comes later in the parameter list wins.
                                case "scale10":
                                    scale = item.ByteValueList[0];
                                    break;
                                case "scale":
                                    scale = item.ByteValueList[0];
                                    break;
                                case "size":
                                    meterSize = item.ByteValueList[0];
                                    break;
                                case "meter_value":
                                    // meter_value and previous_meter_value are decoded as signed
                                    // values by BitHelper. This case has no try, so an exception
                                    // from here leaves processApplicationCommand.
                                    meterValue = BitHelper.getSignedValue(item.ByteValueList);
                                    break;
                                case "previous_meter_value":
                                    previousMeterValue = BitHelper.getSignedValue(item.ByteValueList);
                                    break;
                            }
                        }

						if (isProprietaryData)
						{
							// don't process proprietary command 
							break;
						}

                        // When endPoint has a value (the multi-channel path passes the source
                        // endpoint), it prefixes the label. Endpoint 2 with type 1 gives "EP2
                        // Electric", so meters on different endpoints get different keys.
                        if (endPoint.HasValue)
                        {
                            meter_type_string = "EP" + endPoint + " " + meter_type_string;
                        }

                        ZNode meterZNode = getNode(sourceNodeId);
                        SensorMultiLevelReport meterReport = null;
                        // The key combines the command name with the numeric meter type, the label
                        // and the scale, so one meter reporting in two scales keeps two reports.
                        // FirstOrDefault over the key-value pairs yields a pair whose Value is
                        // null when no key matches, and that null is the not-found signal here.
                        string meterReportKey = SensorMultiLevelReport.getKey(entry.CommandValue.CommandDefinition.Name + meter_type, meter_type_string, scale);
                        var meterEntry = meterZNode.ccReports.Where(r => r.Key == meterReportKey).FirstOrDefault();
                        if (meterEntry.Value == null)
                        {
                            meterReport = new SensorMultiLevelReport(meterReportKey);
                            addCCReport(meterZNode, meterReport, meterReportKey);
                        }
                        else
                        {
                            meterReport = meterEntry.Value as SensorMultiLevelReport;
                            if (meterReport == null)
                            {
                                meterReport = new SensorMultiLevelReport(meterReportKey);
                            }
                        }
                        // Fields are assigned on the report found or created above, so an existing
                        // report object is overwritten with the latest type, precision, scale and
                        // value.
                        meterReport.commandClassName = entry.CommandValue.CommandDefinition.Name;
                        meterReport.sensorType = meter_type_string;
                        meterReport.precisionScaleValue.precision = precision;
                        meterReport.precisionScaleValue.scale = scale;
                        meterReport.precisionScaleValue.val = meterValue;

                        //This can be a very noisy report, lots of fluctuations so not raising the event.

                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(meterZNode);
                        }
                        break;
                    case "SENSOR_MULTILEVEL_REPORT":

                        // sensorType starts as the first parameter's text, so a report with no
                        // sensor_type parameter still gets a label. Reading ParamValues[0] throws
                        // when the list is empty.
                        string sensorType = entry.CommandValue.ParamValues[0].TextValue;
                        int size2 = 0;
                        int scale2 = 0;
                        int precision2 = 0;
                        int sensorValue = 0;
                        
                        ZNode znode2 = getNode(sourceNodeId);
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "sensor_type":
                                    sensorType = item.TextValue;
                                    if (sensorType == "5")
                                    {
                                        sensorType = "Relative humidity (version 2)";
                                    }
                                    break;
                                // size, scale and precision come from hex text with spaces
                                // removed, and a failed parse leaves 0. Example: precision "02"
                                // with sensor value 2350 stores val 2350 and precision 2.
                                case "size":
                                    int.TryParse(item.TextValue.Replace(" ", ""), System.Globalization.NumberStyles.HexNumber, null, out size2);
                                    break;
                                case "scale":
                                    int.TryParse(item.TextValue.Replace(" ", ""), System.Globalization.NumberStyles.HexNumber, null, out scale2);
                                    break;
                                case "precision":
                                    int.TryParse(item.TextValue.Replace(" ", ""), System.Globalization.NumberStyles.HexNumber, null, out precision2);
                                    break;
                                case "sensor_value":
                                    sensorValue = BitHelper.getSignedValue(item.ByteValueList);
                                    break;
                            }
                        }

                        // Unlike the meter key, this key has no scale, so there is one key per
                        // command name and sensor type. A new SensorMultiLevelReport is built on
                        // every report and handed to addCCReport for the node.
                        String reportKey2 = SensorMultiLevelReport.getKey(entry.CommandValue.CommandDefinition.Name, sensorType);
                        SensorMultiLevelReport ccr2 = new SensorMultiLevelReport(reportKey2);
                        ccr2.commandClassName = entry.CommandValue.CommandDefinition.Name;
                        ccr2.sensorType = sensorType;
                        ccr2.precisionScaleValue.precision = precision2;
                        ccr2.precisionScaleValue.scale = scale2;
                        ccr2.precisionScaleValue.val = sensorValue;

                        Byte myEnd = entry.Data[3];
						addCCReport(znode2, ccr2, reportKey2);


                        if (ccr2.sensorType.Contains("Power"))
                        {
                            //This can be a very noisy report, lots of fluctuations so not raising the event.
                        }

                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(znode2);
                        }
                        break;
                    // Binary switch and toggle reports share handling. Only the value parameter is
                    // read, and the node level becomes its first byte. LevelReported is raised
                    // only when that byte differs from the stored level.
                    case "SWITCH_BINARY_REPORT":
                    case "SWITCH_TOGGLE_BINARY_REPORT":

                        ZNode shbr = getNode(sourceNodeId);
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "value":
                                    if (shbr.level != item.ByteValueList[0])
                                    {
                                        raiseEvent(sourceNodeId, DeviceEventTypes.LevelReported, item.ByteValueList[0]);
                                    }

                                    shbr.level = item.ByteValueList[0];
                                    
                                    break;
                                default:
                                    break;
                            }                            
                        }
                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(shbr);
                        }

                        break;
                    // SWITCH_MULTILEVEL_SET and BASIC_SET sent by a device are treated as level
                    // reports. The first parameter's text is parsed as hex, so "63" is 99, then
                    // cast to byte. int.Parse throws on non-hex text, and this case has no catch.
                    case "SWITCH_MULTILEVEL_SET":
                    case "BASIC_SET":

                        ZNode bz0 = getNode(sourceNodeId);
                        int devlevel0 = int.Parse(entry.CommandValue.ParamValues[0].TextValue, System.Globalization.NumberStyles.HexNumber);//the value for the level immediately follows the second byte of the values
                        if (bz0.level != (byte)devlevel0)
                        {
                            raiseEvent(sourceNodeId, DeviceEventTypes.LevelReported, (byte)devlevel0);
                        }

                        bz0.level = (byte)devlevel0;
                        
                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(bz0);
                        }

                        break;
                    // Sensor alarm type and state are each taken from a single byte. Types 0x00
                    // and 0xff share the general label. Unlisted types keep "Unknown Alarm", so
                    // all of them collapse onto one report key.
                    case "SENSOR_ALARM_REPORT":
                        ZNode sab_ZNode = getNode(sourceNodeId);
                        int sensorTypeInt = 0;
                        int sensorState = 0;
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "sensor_type":
                                    sensorTypeInt = item.ByteValueList[0];
                                    break;
                                case "sensor_state":
                                    sensorState = item.ByteValueList[0];
                                    break;
                            }
                        }

                        string sensorTypeString = "Unknown Alarm";
                        switch (sensorTypeInt)
                        {
                            case 0x00:
                            case 0xff:          //General Purpose Alarm
                                sensorTypeString = "General Purpose Alarm";
                                break;
                            case 0x01:          //Smoke Alarm
                                sensorTypeString = "Smoke Alarm";
                                break;
                            case 0x02:          //CO Alarm
                                sensorTypeString = "CO Alarm";
                                break;
                            case 0x03:          //CO2 Alarm
                                sensorTypeString = "CO2 Alarm";
                                break;
                            case 0x04:          //Heat Alarm
                                sensorTypeString = "Heat Alarm";
                                break;
                            case 0x05:          //Water Leak Alarm
                                sensorTypeString = "Water Leak Alarm";
                                break;
                            default:
                                break;
                        }

                        // The key uses the alarm label and a fixed scale of 0. The state byte is
                        // stored as the value, with precision 0.
                        String reportKey3 = SensorMultiLevelReport.getKey(entry.CommandValue.CommandDefinition.Name, sensorTypeString, 0);
                        SensorMultiLevelReport ccr3 = new SensorMultiLevelReport(reportKey3);
                        ccr3.commandClassName = entry.CommandValue.CommandDefinition.Name;
                        ccr3.sensorType = sensorTypeString;
                        ccr3.precisionScaleValue.precision = 0;
                        ccr3.precisionScaleValue.val = sensorState;

                        ZNode sv_ZNode = getNode(sourceNodeId);
                        addCCReport(sv_ZNode, ccr3, reportKey3);

                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(sv_ZNode);
                        }

                        break;
                    case "SENSOR_BINARY_REPORT":
                        ZNode sbz0 = getNode(sourceNodeId);
						// A null node ends the case before any state is touched.
						if (sbz0 == null)
						{
							break;
						}

                        Byte sbz0_level = 0;
                        String sbz0_valueString = "";
                        String nodeName = "binary_sensor";
                        // The sensor_type text, when present, names the report, so a device with
                        // several binary sensor types keeps one key per type. An empty text falls
                        // back to binary_sensor below. Each parameter name is also echoed to the
                        // console.
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            System.Console.WriteLine("ParamDefinition.Name:" + item.ParamDefinition.Name);
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "sensor_value":
                                    sbz0_level = item.ByteValueList[0];
                                    sbz0_valueString = item.TextValue;
                                    break;
                                case "sensor_type":
                                    nodeName = item.TextValue;
                                    break;
                            }
                        }

                        if (string.IsNullOrEmpty(nodeName))
                        {
                            nodeName = "binary_sensor";
                        }

                        // LevelReported fires only when the level changes; the stored level is
                        // compared before it is overwritten.
                        if (sbz0.level != sbz0_level)
                        {
                            raiseEvent(sourceNodeId, DeviceEventTypes.LevelReported, sbz0_level);
                        }

                        sbz0.level = sbz0_level;

                        // The report is created once per key, with command class
                        // SENSOR_BINARY_REPORT. On every report, the display name, value and text
                        // of the report that getCCReport returns are then set.
                        String sbz0_reportKey = nodeName;
                        CommandClassReport sbz0_ccr = sbz0.getCCReport(sbz0_reportKey);
                        if (sbz0_ccr == null)
                        {
                            sbz0_ccr = new CommandClassReport();
                            sbz0_ccr.commandClassName = "SENSOR_BINARY_REPORT";
                            sbz0.addCCReport(sbz0_ccr, sbz0_reportKey);
                        }
                        sbz0_ccr.displayName = nodeName;
                        sbz0_ccr.val = sbz0_level;
                        sbz0_ccr.displayValue = sbz0_valueString;

                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(sbz0);
                        }

                        break;
                    case "SWITCH_MULTILEVEL_REPORT":
                    case "BASIC_REPORT":

                        ZNode bz = getNode(sourceNodeId);
                        // BASIC and SWITCH_MULTILEVEL level reports share this path. The check
                        // returns from the whole method for manufacturer id 134 with product id 96
                        // when the report came through COMMAND_CLASS_SWITCH_MULTILEVEL. That also
                        // skips any remaining entries and the wait-handle release at the end of
                        // the loop.
                        if (
                            bz.manufacturerId == 134
                            && bz.productId == 96
                            && entry.CommandClassDefinition.Name.ToUpper() == "COMMAND_CLASS_SWITCH_MULTILEVEL"
                            )
                        {
                            //this module is bad, it sends a switch multilevel report for BASICs
                            return;
                        }
                        bz.pollsToResponseRatio = 0; //ideally we trap a full timeout(ratio should go to 10), but if the device can send us updated dues, it is not asleep
                        if (bz.hasPollError)
                        {
                            bz.hasPollError = false;
                            if (this.onDeviceRecovered != null)
                            {
                                this.onDeviceRecovered(bz);
                            }
                        }
                        if (entry.Data.Length >= 3) //we have some NR's coming in that don't have basic parameters - count the bytes instead of the params
                        {
                            // Data[2] is the byte after the class and command bytes. Going through
                            // ToString and Int32.Parse yields the same decimal value: 0x63 gives
                            // 99 and 0xFF gives 255. The byte cast keeps the stored level within 0
                            // to 255.
                            int devlevel = Int32.Parse(entry.Data[2].ToString());//get the 0-100 value straight off the data array
                            if (bz.level != (byte)devlevel)
                            {
                                raiseEvent(sourceNodeId, DeviceEventTypes.LevelReported, devlevel);
                            }

                            bz.level = (byte)devlevel;
                            // A pending queue item for this node is released here when it waits on
                            // no particular command or on basic_report. The end-of-loop check may
                            // release the same item again when its trigger matches this command
                            // name.
                            if (queueWaitHandles.ContainsKey(sourceNodeId))
                            {
                                try
                                {
                                    CommandQueueItem queueItem = queueWaitHandles[sourceNodeId];
                                    if (("" == queueItem.waitTriggerCommandName) || (queueItem.waitTriggerCommandName.ToLower() == "basic_report"))
                                    {
                                        queueItem.eventWaitHandle.Set();
                                    }
                                }
                                catch (Exception exF)
                                {
                                }
                            }
                        }
                        try
                        {
                            // Only SWITCH_MULTILEVEL_REPORT maintains the Level report; a plain
                            // BASIC_REPORT updates bz.level alone. The report takes its value from
                            // bz.level, so a frame shorter than three bytes writes the previous
                            // level again.
                            if (entry.CommandValue.CommandDefinition.Name == "SWITCH_MULTILEVEL_REPORT")
                            {
                                String reportKey = "Level";
                                CommandClassReport ccr = bz.getCCReport(reportKey);
                                if (ccr == null)
                                {
                                    ccr = new CommandClassReport();
                                    ccr.commandClassName = "BASIC_REPORT";
                                    ccr.displayValue = "" + bz.level;
                                    ccr.displayName = reportKey;
                                    ccr.val = bz.level;
                                    bz.addCCReport(ccr, reportKey);
                                }
                                else
                                {
                                    ccr.displayValue = "" + bz.level;
                                    ccr.val = bz.level;
                                }
                            }
                        }
                        catch { }
                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(bz);
                        }
                        break;
                    // HAIL triggers a level refresh, but only for nodes the native device layer
                    // returns. A null from getNativeDevice ends the case with nothing queued.
                    case "HAIL":
                        System.Console.WriteLine("HAIL received from node {0}", sourceNodeId);

                        Zensys.ZWave.Devices.IDeviceInfo nativeDevice = getNativeDevice(sourceNodeId);
                        if (nativeDevice == null)
                        {
                            break;
                        }
                        requestLevelUpdate(sourceNodeId);
                        break;
                    case "BATTERY_REPORT":
                        int batteryLevelValue = 0;
                        // The first parameter's hex text is the battery percentage, so "64" is
                        // 100; a failed parse leaves 0. A new BatteryReport goes to addCCReport
                        // under the key from BatteryReport.createKey. WAKE_UP_NOTIFICATION looks
                        // it up again with that key.
                        int.TryParse(entry.CommandValue.ParamValues[0].TextValue, System.Globalization.NumberStyles.HexNumber, null, out batteryLevelValue);
                        //read it and parse the value to return the battery level, save it in the command class list with the node
                        var bNode = getNode(sourceNodeId);
                        BatteryReport batteryReport = new BatteryReport();
                        batteryReport.commandClassName = entry.CommandValue.CommandDefinition.Name;
                        batteryReport.batteryLevelPercent = batteryLevelValue;
                        addCCReport(bNode, batteryReport, BatteryReport.createKey(batteryReport.commandClassName));
                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(bNode);
                        }

                        break;
                    case "WAKE_UP_NOTIFICATION":
                        //This is an important means to start communicating with the device, and a great place to tie in internal Command Queueing...
                        Logger.writeLog(string.Format("Device {0} woke up", sourceNodeId), true);
                        // Node 119 only gets a console highlight. The original background colour
                        // is saved first and restored afterwards.
                        if (sourceNodeId == 119)
                        {
                            ConsoleColor origColor = System.Console.BackgroundColor;
                            System.Console.BackgroundColor = ConsoleColor.Green;
                            System.Console.WriteLine("WAKE UP REPORT");
                            System.Console.BackgroundColor = origColor;
                        }

                        //get a ping, battery level, and process all Queued commands for the node...
                        ZNode wakeUpNzNode = getNode(sourceNodeId);
                        
                        try
                        {
                            // The break leaves the whole switch, not just the try. A node with
                            // four or more consecutive errors therefore also skips the
                            // WakeUpNotification event and the requestSensorMultiLevel call after
                            // the try.
                            if (wakeUpNzNode.consequtiveErrorCount >= 4)
                            {
                                //Device is not getting commands
                                break;
                            }

                            else 
                            {
                                BatteryReport batteryReport2 = null;
                                // The battery report is looked up under the same key
                                // BATTERY_REPORT stores it with. A missing report, or one whose
                                // dateReported is at least one day old, queues an immediate
                                // battery request. Example: a report from 30 hours earlier gives
                                // TotalDays 1.25 and is refreshed; one from 10 hours earlier is
                                // not.
                                if (wakeUpNzNode.ccReports.ContainsKey(BatteryReport.createKey("BATTERY_REPORT")))
                                {
                                    batteryReport2 = wakeUpNzNode.ccReports[BatteryReport.createKey("BATTERY_REPORT")] as BatteryReport;
                                }
                                if (batteryReport2 == null || new TimeSpan(System.DateTime.Now.Ticks - batteryReport2.dateReported.Ticks).TotalDays >= 1)
                                {
                                    requestBatteryUpdate(wakeUpNzNode.nodeId, QueuePriority.IMMEDIATE);
                                }
                                // Binary sensors also get an immediate sensor get while they are
                                // awake. The type test is an exact string match on the node type.
                                if (wakeUpNzNode.type == "Sensor Binary")
                                {
                                    this.sendBinarySensorGet(wakeUpNzNode.deviceInfo, QueuePriority.IMMEDIATE);
                                }

                                //Raise the wake up event regardless of device type.
                                raiseEvent(sourceNodeId, DeviceEventTypes.WakeUpNotification, 255);
                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.writeLog("Error processing WAKE_UP_NOTIFICATION", ex);
                        }

                        // This runs after the try for every wake-up that did not take the
                        // error-count break, even when the try logged an exception. null is passed
                        // as the second argument.
                        requestSensorMultiLevel(sourceNodeId, null, QueuePriority.IMMEDIATE);

                        break;
                    case "ASSOCIATION_GROUPINGS_REPORT":
                        break;
					case "ASSOCIATION_REPORT":
						ZNode assocNode = this.getNode(sourceNodeId);
						// The first parameter's first byte is read as the group, and the fourth
						// parameter's byte list as the member node ids. associatedNodeIds is
						// cleared first, so it holds only the latest report's members rather than
						// a union across groups. A report with fewer than four parameters throws
						// at ParamValues[3] after the list has been cleared.
						if (entry.CommandValue.ParamValues != null && entry.CommandValue.ParamValues.Count > 0)
						{
							byte group = entry.CommandValue.ParamValues[0].ByteValueList[0];

							assocNode.associatedNodeIds.Clear();
                            if (entry.CommandValue.ParamValues[3].ByteValueList != null)
                            {
                                foreach (byte associatedId in entry.CommandValue.ParamValues[3].ByteValueList)
                                {
                                    assocNode.associatedNodeIds.Add(associatedId);
                                }
                            }
						}

						break;
                    case "RECORD_REPORT":
                        // Record report parameters are only read into locals, and the node is not
                        // changed. A failure on one parameter is swallowed and the loop moves on.
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            try
                            {
                                switch (item.ParamDefinition.Name.ToLower())
                                {
                                    case "record_number":
                                        byte record_number = item.ByteValueList[0];
                                        break;
                                    case "record_status":
                                        byte record_status = item.ByteValueList[0];
                                        break;
                                    case "event_type":
                                        byte event_type = item.ByteValueList[0];
                                        break;
                                    case "user_identifier":
                                        byte user_identifier = item.ByteValueList[0];
                                        break;
                                    case "user_code_length":
                                        byte user_code_length = item.ByteValueList[0];
                                        break;
                                    case "user_code":
                                        byte user_code = item.ByteValueList[0];
                                        break;
                                    case "v1_alarm_level":
                                        byte v1_alarm_level = item.ByteValueList[0];
                                        break;
                                    case "V1_Alarm_type":
                                        byte V1_Alarm_type = item.ByteValueList[0];
                                        break;
                                    case "alarm_type":
                                        byte alarm_type = item.ByteValueList[0];
                                        break;
                                    case "year":
                                        byte year = item.ByteValueList[0];
                                        break;
                                }
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "DOOR_LOCK_OPERATION_REPORT":
                        ZNode znodeDor = getNode(sourceNodeId);
                        // Door lock state comes from the first parameter: its first byte becomes
                        // the node level. DoorStatusReported is raised with 255 when that byte
                        // differs from the stored level. The text and the fourth parameter's byte
                        // are only read into locals.
                        String doorStatus = entry.CommandValue.ParamValues[0].TextValue;
                        bool closedDoor = (doorStatus == "Door Secured");
                        if (znodeDor.level != entry.CommandValue.ParamValues[0].ByteValueList[0])
                        {
                            raiseEvent(sourceNodeId, DeviceEventTypes.DoorStatusReported, 255);
                        }
                        znodeDor.level = entry.CommandValue.ParamValues[0].ByteValueList[0];

                        Byte drl = entry.CommandValue.ParamValues[3].ByteValueList[0];
                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(znodeDor);
                        }
                        break;
                    case "DOOR_LOCK_OPERATION_SET":
                        // The set command is only logged; the node's level and reports are left as
                        // they were.
                        Logger.writeLog("DOOR_LOCK_OPERATION_SET unprocessed!");

                        break;
                    case "NOTIFICATION_REPORT":
                        String notificationType = "";
                        String notificationStatus = "";
                        int notificationStatusInt = 0;
                        // Notification parameters are collected first. The event text keeps its
                        // raw form for display and is also parsed as hex into
                        // notificationStatusInt, so "16" becomes 22. A failure on any single
                        // parameter is swallowed.
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            try
                            {
                                switch (item.ParamDefinition.Name.ToLower())
                                {
                                    case "sequence":
                                        break;
                                    case "event_parameters_length":
                                        break;
                                    case "event":
                                        {
                                            notificationStatus = item.TextValue;
                                            int.TryParse(item.TextValue.ToString(), System.Globalization.NumberStyles.HexNumber, null, out notificationStatusInt);
                                        }
                                        break;
                                    case "notification_type":
                                        notificationType = item.TextValue;
                                        break;
                                    case "notification_status":
                                        byte notificationStatusByte = item.ByteValueList[0];
                                        break;
                                    case "zensor_net_source_node_id":
                                        break;
                                    case "v1_alarm_level":
                                        byte v1_alarm_level = item.ByteValueList[0];
                                        break;
                                    case "alarm_level":
                                        byte alarm_level = item.ByteValueList[0];
                                        break;
                                    case "v1_alarm_type":
                                        byte v1_alarm_type = item.ByteValueList[0];
                                        break;
                                    case "alarm_type":
                                        byte alarm_type = item.ByteValueList[0];
                                        break;
                                }
                            }
                            catch
                            {
                            }
                        }

                        ZNode notificationZNode = getNode(sourceNodeId);
                        // Nothing is stored unless an event text was found. A report without an
                        // event parameter leaves the node untouched and fires no change
                        // notification.
                        if ((notificationZNode != null) && (notificationStatus != ""))
                        {
                            // For Access Control, event text "05" records the byte at Data[9] as
                            // the engaged user code and clears the disengaged one to 0; "06" does
                            // the reverse. If Data has no index 9, the error is logged and the
                            // generic report below is still written.
                            if (notificationType == "Access Control")
                            {
                                if (notificationStatus == "05")//manual lock operation
                                {
                                    try
                                    {

                                        Byte userCode = entry.Data[9];

                                        notificationZNode.setUserCodeDisengagedReport(0);
                                        notificationZNode.setUserCodeEnagedReport(userCode);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.writeLog("Unable to retrieve user code from Access Control event", ex);
                                    }
                                }
                                else if (notificationStatus == "06")//manual unlock operation
                                {
                                    try
                                    {
                                        Byte userCode = entry.Data[9];

                                        notificationZNode.setUserCodeDisengagedReport(userCode);
                                        notificationZNode.setUserCodeEnagedReport(0);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.writeLog("Unable to retrieve user code from Access Control event", ex);
                                    }
                                }
                            }

                            // Reports are keyed by the notification type text, falling back to
                            // "notification", so there is one key per type. A report is created
                            // the first time a key is seen.
                            String reportKey = notificationType;
                            if (string.IsNullOrEmpty(reportKey))
                            {
                                reportKey = "notification";
                            }
                            CommandClassReport ccr = notificationZNode.getCCReport(reportKey);
                            if (ccr == null)
                            {
                                ccr = new CommandClassReport();
                                ccr.commandClassName = "NOTIFICATION_REPORT";
                                notificationZNode.addCCReport(ccr, reportKey);
                            }
                            // For Water notifications, the display text becomes Detected! for any
                            // non-zero event and None for zero. val still holds the parsed event
                            // number.
                            if (notificationType == "Water" && notificationStatusInt != 0)
                            {
                                notificationStatus = "Detected!";
                            }
                            else if (notificationType == "Water" && notificationStatusInt == 0)
                            {
                                notificationStatus = "None";
                            }
                            ccr.displayName = notificationType;
                            ccr.val = notificationStatusInt;
                            ccr.displayValue = notificationStatus;

                            if (this.MarkedDeviceChanged != null)
                            {
                                this.MarkedDeviceChanged(notificationZNode);
                            }
                        }
                        break;
                    case "ALARM_REPORT":
                        try
                        {
                            // Alarm reports split on node type. An EntryControlZNode maps alarm
                            // bytes to level 255 or 0 and user codes; any other node is stored as
                            // a sensor-style report below. The whole case is wrapped, so any
                            // exception is logged as an ALARM_REPORT processing error.
                            EntryControlZNode alarmZNode = getNode(sourceNodeId) as EntryControlZNode;
                            if (alarmZNode != null)
                            {

                                Byte alarmTypeInt = 0;
                                Byte alarmStatus = 0;
                                Byte alarmLevel = 0;
                                Byte manual_event = 0;
                                bool ProcessedEntryEvent = false;

                                foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                                {
                                    switch (item.ParamDefinition.Name.ToLower())
                                    {
                                        //For v1
                                        case "alarm_type":
                                            // The alarm_type byte drives two things. Listed values
                                            // set the level to 255 or 0 and mark the event as
                                            // processed. The byte is also kept in manual_event for
                                            // the user-code step below. Unlisted values are only
                                            // logged.
                                            manual_event = item.ByteValueList[0];

                                            if (item.ByteValueList[0] == 0x15 || item.ByteValueList[0] == 0x18 || item.ByteValueList[0] == 0x12 || item.ByteValueList[0] == 0x1b)
                                            {
                                                alarmZNode.level = 255;
                                                ProcessedEntryEvent = true;
                                            }
                                            else if (item.ByteValueList[0] == 0x16 || item.ByteValueList[0] == 0x19 || item.ByteValueList[0] == 0x13)
                                            {
                                                alarmZNode.level = 0;
                                                ProcessedEntryEvent = true;
                                            }
                                            else
                                            {
                                                Logger.writeLog("Unknown alarm_type of " + item.ByteValueList[0] + " found for node " + sourceNodeId + ".", true);
                                            }

                                            break;
                                        //For v2
                                        case "alarm_level":
                                            // Receiving alarm_level marks the report as processed
                                            // even though it changes no level. Its byte is the
                                            // user code recorded below when manual_event is 0x13.
                                            Logger.writeLog("Alarm_level " + item.ByteValueList[0] + " received from node " + sourceNodeId, true);
                                            alarmLevel = item.ByteValueList[0];
                                            ProcessedEntryEvent = true;

                                            break;
                                        //for v2
                                        case "zwave_alarm_type":
                                            // zwave_alarm_type and zwave_alarm_event check for an
                                            // empty byte list and skip it. For alarm_type and
                                            // alarm_level, an empty list throws into the outer
                                            // catch instead.
                                            if (item.ByteValueList.Count > 0)
                                            {
                                                Logger.writeLog(String.Format("parameter {0}, value={1} from node {2} alarm_report", item.ParamDefinition.Name, item.ByteValueList[0], sourceNodeId));
                                                alarmTypeInt = item.ByteValueList[0];
                                                ProcessedEntryEvent = true;
                                                Logger.writeLog(String.Format("zwave_alarm_type set with value of {0} from value {1}", alarmTypeInt, item.ByteValueList[0]));
                                            }
                                            break;
                                        //for v2
                                        case "zwave_alarm_event":
                                            if (item.ByteValueList.Count > 0)
                                            {
                                                Logger.writeLog(String.Format("parameter {0}, value={1} from node {2} alarm_report", item.ParamDefinition.Name, item.ByteValueList[0], sourceNodeId));
                                                alarmStatus = item.ByteValueList[0];
                                                ProcessedEntryEvent = true;
                                            }
                                            break;
                                        default:
                                            try
                                            {
                                                // The default log call is wrapped because a
                                                // parameter with an empty byte list would throw
                                                // while formatting. Such a parameter is just not
                                                // logged.
                                                Logger.writeLog(String.Format("Unprocessed parameter {0}, value={1} from node {2} alarm_report", item.ParamDefinition.Name, item.ByteValueList[0], sourceNodeId));
                                            }
                                            catch
                                            {
                                            }
                                            break;
                                    }
                                }

                                Logger.writeLog("Found zwaveAlarmType of `" + alarmTypeInt + "` with event of `" + alarmStatus + "`");

                                // Type 6 is examined by its event byte. Events 0x01, 0x03, 0x05,
                                // 0x09 and 0x0f set level 255, and 0x02, 0x04, 0x06 and 0x0e set
                                // 0. Other events leave whatever level the alarm_type step set.
                                if (alarmTypeInt == 6)
                                {
                                    //This is an entry event
                                    Logger.writeLog("Processing ENTRY EVENT");
                                    switch (alarmStatus)
                                    {
                                        case 0x01:
                                        case 0x03:
                                        case 0x05:
                                        case 0x09:
                                        case 0x0f:
                                            alarmZNode.level = 255;
                                            Logger.writeLog("The lock is engaged (locked)!");
                                            ProcessedEntryEvent = true;
                                            break;
                                        case 0x02:
                                        case 0x04:
                                        case 0x06:
                                        case 0x0e:
                                            alarmZNode.level = 0; 
                                            Logger.writeLog("The lock is disengaged (unlocked)!");
                                            ProcessedEntryEvent = true;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    Logger.writeLog("Unrecognized alarmType " + alarmTypeInt + " with event " + alarmStatus);
                                }

                                // For the user code, manual_event 0x13 stores alarmLevel as the
                                // disengaged code; otherwise, any processed event clears it to 0.
                                // Example: alarm_type 0x13 with alarm_level 3 records code 3,
                                // while alarm_type 0x15 records 0.
                                if (manual_event == 0x13)
                                {
                                    alarmZNode.setUserCodeDisengagedReport(alarmLevel);//unlocked
                                }
                                else if (ProcessedEntryEvent)
                                {
                                    alarmZNode.setUserCodeDisengagedReport(0);//locked
                                }

                                // MarkedDeviceChanged fires for every alarm report from an
                                // entry-control node, whether or not any byte was recognised.
                                if (this.MarkedDeviceChanged != null)
                                {
                                    this.MarkedDeviceChanged(alarmZNode);
                                }
                            }

                            //If not an entry control device, or a supported entrycontrol device...
                            if (alarmZNode == null)
                            {

                                //Alarm Report from a device other than supposed alarm device
                                ZNode anZNode = getNode(sourceNodeId);

                                int alarmSensorType = 0;//`1` (for Smoke),  `2` (for CO), `3` (for CO2), `4` (for Heat), `5` (for Water Leak)
                                String sensorTypeText = "";
                                int alarmSensorState = 0;
                                Byte alarmLevel = 0;
                                // For other nodes, alarm_type gives the state used by version 1
                                // handling. alarm_level and zwave_alarm_status both feed
                                // alarmLevel, and the later one wins. zwave_alarm_type supplies
                                // the label text even when its byte list is empty.
                                foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                                {
                                    switch (item.ParamDefinition.Name.ToLower())
                                    {
                                        case "alarm_type":
                                            alarmSensorState = item.ByteValueList[0];
                                            break;
                                        case "alarm_level":
                                            alarmLevel = item.ByteValueList[0];
                                            break;
                                        case "zwave_alarm_type":
                                            if (item.ByteValueList.Count > 0)
                                            {
                                                Logger.writeLog(String.Format("parameter {0}, value={1} from node {2} alarm_report", item.ParamDefinition.Name, item.ByteValueList[0], sourceNodeId));
                                                alarmSensorType = item.ByteValueList[0];
                                                Logger.writeLog(String.Format("zwave_alarm_type set with value of {0} from value {1}", alarmSensorType, item.ByteValueList[0]));
                                            }
                                            sensorTypeText = item.TextValue;
                                            break;
                                        case "zwave_alarm_event":
                                            if (item.ByteValueList.Count > 0)
                                            {
                                                Logger.writeLog(String.Format("parameter {0}, value={1} from node {2} alarm_report", item.ParamDefinition.Name, item.ByteValueList[0], sourceNodeId));
                                                Byte alarmStatus = item.ByteValueList[0];
                                            }
                                            break;
                                        case "zwave_alarm_status":
                                            String alarmStatusText = item.TextValue;
                                            alarmLevel = item.ByteValueList[0];
                                            break;
                                        default:
                                            try
                                            {
                                                Logger.writeLog(String.Format("Unprocessed parameter {0}, value={1} from node {2} alarm_report", item.ParamDefinition.Name, item.ByteValueList[0], sourceNodeId));
                                            }
                                            catch
                                            {
                                            }
                                            break;
                                    }
                                }

                                // Version 2 and newer reports are stored as a
                                // SensorMultiLevelReport keyed by the alarm type text with scale 0
                                // and value alarmLevel. The existing report is found by key in the
                                // same way as in METER_REPORT.
                                if (entry.CommandClassDefinition.Version > 1)
                                {
                                    //v2 and newer, use new CC report object....

                                    string reportKey = SensorMultiLevelReport.getKey(entry.CommandValue.CommandDefinition.Name, sensorTypeText, 0);
                                    var cr = anZNode.ccReports.Where(r => r.Key == reportKey).FirstOrDefault();
                                    SensorMultiLevelReport ccr = null;
                                    if (cr.Value == null)
                                    {
                                        ccr = new SensorMultiLevelReport(reportKey);
                                        addCCReport(anZNode, ccr, reportKey);
                                    }
                                    else
                                    {
                                        ccr = cr.Value as SensorMultiLevelReport;
                                        if (ccr == null)
                                        {
                                            ccr = new SensorMultiLevelReport(reportKey);
                                        }
                                    }

                                    ccr.commandClassName = entry.CommandValue.CommandDefinition.Name;
                                    ccr.sensorType = sensorTypeText;
                                    ccr.precisionScaleValue.precision = 0;
                                    ccr.precisionScaleValue.scale = 0;
                                    ccr.precisionScaleValue.val = alarmLevel;

                                    if (this.MarkedDeviceChanged != null)
                                    {
                                        this.MarkedDeviceChanged(anZNode);
                                    }

                                }
                                else if (anZNode.type == "Sensor Alarm")
                                {
                                    // Version 1 reports change something only on nodes whose type
                                    // is exactly Sensor Alarm; there, the alarm_type byte becomes
                                    // the level. Version 1 reports from any other node are left
                                    // unapplied.
                                    anZNode.level = (byte)alarmSensorState;

                                    if (this.MarkedDeviceChanged != null)
                                    {
                                        this.MarkedDeviceChanged(anZNode);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.writeLog("Error during ALARM_REPORT processing", ex);
                        }
                        break;
                    case "USERS_NUMBER_REPORT":
                        // Only maxEntryCodes is set, from supported_users, and only on an
                        // EntryControlZNode.
                        EntryControlZNode los_t_ZNode = getNode(sourceNodeId) as EntryControlZNode;

                        if (los_t_ZNode == null)
                        {
                            break;
                        }

                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "supported_users":
                                    los_t_ZNode.maxEntryCodes = item.ByteValueList[0];
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case "USER_CODE_REPORT":
                        EntryControlZNode userCodeZNode = getNode(sourceNodeId) as EntryControlZNode;

                        if (userCodeZNode == null)
                        {
                            break;
                        }

                        // user_code is stored under the most recent user_identifier, so the
                        // identifier has to come before the code in the parameter list; otherwise
                        // the code lands under id 0. An existing code for the same id is
                        // overwritten with the new text.
                        Byte userId = 0;
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "user_identifier":
                                    userId = item.ByteValueList[0];
                                    break;
                                case "user_id_status":
                                    Byte idStatus = item.ByteValueList[0];
                                    break;
                                case "user_code":
                                    if (userCodeZNode.entryCodes.ContainsKey(userId))
                                    {
                                        userCodeZNode.entryCodes[userId] = item.TextValue;
                                    }
                                    else
                                    {
                                        userCodeZNode.entryCodes.Add(userId, item.TextValue);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case "CONFIGURATION_REPORT":
                        ZNode replyZnode = getNode(sourceNodeId);
                        int param = 0;
                        // Parameter positions are fixed. Parameter 0 is the configuration
                        // parameter number and 1 the size, both as hex text; parameter 3 holds the
                        // value bytes, decoded as signed. Example: "0C" and "02" give parameter 12
                        // and size 2. A failed parse leaves 0.
                        int.TryParse(entry.CommandValue.ParamValues[0].TextValue.ToString(), System.Globalization.NumberStyles.HexNumber, null, out param);
                        int size = 0;
                        int.TryParse(entry.CommandValue.ParamValues[1].TextValue.ToString(), System.Globalization.NumberStyles.HexNumber, null, out size);
                        int sValue = BitHelper.getSignedValue(entry.CommandValue.ParamValues[3].ByteValueList);
                        // configParameters is locked with Monitor, so any other code that locks it
                        // sees the add-or-replace as a single step. lockTaken makes sure Exit runs
                        // only when Enter succeeded. Both branches store a fresh ConfigParam, so
                        // nothing is carried over from an earlier report for that number.
                        bool lockTaken = false;
                        try
                        {
                            System.Threading.Monitor.Enter(replyZnode.configParameters, ref lockTaken);
                            if (!replyZnode.configParameters.ContainsKey((byte)param))
                            {
                                replyZnode.configParameters.Add((byte)param, new ConfigParam()
                                {
                                    values = entry.CommandValue.ParamValues[3].ByteValueList.ToArray(),
                                    intValue = sValue,
                                    size = size
                                });
                            }
                            else
                            {
                                replyZnode.configParameters[(byte)param] = new ConfigParam()
                                {
                                    values = entry.CommandValue.ParamValues[3].ByteValueList.ToArray(),
                                    intValue = sValue,
                                    size = size
                                };
                            }
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                System.Threading.Monitor.Exit(replyZnode.configParameters);
                            }
                        }
                        break;
                    case "MANUFACTURER_SPECIFIC_REPORT":
                        // Identity fields are kept in two forms: the raw text and, when the text
                        // without spaces parses as hex, the integer. Example: manufacturer_id "01
                        // 0F" becomes "010F" and 271. A failed parse leaves the previous integer.
                        // The per-product check in BASIC_REPORT reads these integers.
                        ZNode ms_ZNode = getNode(sourceNodeId);

						String productTypeId = "";
						System.Console.ForegroundColor = ConsoleColor.Green;
						System.Console.WriteLine("Received Manufacture info for " + sourceNodeId);
						System.Console.ResetColor();

						foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "manufacturer_id":
                                    ms_ZNode.manufacturerIdString = item.TextValue;
                                    //note - manufacturer_id is different between version 1 and 2, version 2 spec has manufacturer and product 
                                    //both being 16 bits and no padding
                                    int mId = 0;
                                    if (int.TryParse(item.TextValue.Replace(" ", "").ToString(), System.Globalization.NumberStyles.HexNumber, null, out mId))
                                    {
                                        ms_ZNode.manufacturerId = mId;
                                    }
                                    break;
                                case "product_type_id":
                                    // The product type is kept only as text, exactly as the parser
                                    // rendered it.
                                    productTypeId = item.TextValue;
                                    ms_ZNode.productTypeId = productTypeId;
                                    //first byte is device type, second byte is type, third byte is id
                                    break;
                                case "product_id":
                                    ms_ZNode.productIdString = item.TextValue;
                                    int productId = 0;
                                    if (int.TryParse(item.TextValue.Replace(" ", ""), System.Globalization.NumberStyles.HexNumber, null, out productId))
                                    {
                                        ms_ZNode.productId = productId;
                                    }
                                    break;
                                case "product_id_2":
                                    break;
                            }
                        }
                        break;
                    case "FIRMWARE_MD_REPORT":
                        // Firmware metadata sets manufacturerId through the same hex parsing as
                        // the manufacturer report, so whichever report arrives later wins. The
                        // checksum text and number are saved only when the text parses.
                        ZNode md_ZNode = getNode(sourceNodeId);
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "manufacturer_id":
                                    int manuId = 0;
                                    if (int.TryParse(item.TextValue.Replace(" ", "").ToString(), System.Globalization.NumberStyles.HexNumber, null, out manuId))
                                    {
                                        md_ZNode.manufacturerId = manuId;
                                    }
                                    break;
                                case "checksum":
                                    int checkSum = 0;
                                    if (int.TryParse(item.TextValue.Replace(" ", "").ToString(), System.Globalization.NumberStyles.HexNumber, null, out checkSum))
                                    {
                                        md_ZNode.checksum = checkSum;
                                        md_ZNode.checksumString = item.TextValue;
                                    }
                                    break;
                                case "firmware_id":
                                    md_ZNode.firmwareId = item.TextValue;
                                    break;
                            }
                        }
                        break;
                    case "SCENE_ACTIVATION_SET":
                        // Scene activation stamps lastSecurityCommunication, a field of the
                        // controller rather than of the node, then passes scene_id to
                        // onSceneActivated. Unlike CENTRAL_SCENE_NOTIFICATION, no device event is
                        // raised.
                        lastSecurityCommunication = System.DateTime.Now;
                        ZNode szNode = getNode(sourceNodeId);
                        if (szNode == null)
                        {
                            break;
                        }
                        Byte sceneId = 0;
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "scene_id":
                                    sceneId = item.ByteValueList[0];
                                    break;
                                case "dimming_durationg":
                                    break;
                            }
                        }
                        if (onSceneActivated != null)
                        {
                            onSceneActivated(szNode, sceneId);
                        }
                        break;
                    case "SWITCH_COLOR_REPORT":
                    case "STATE_REPORT":
                        // Colour and state reports keep one key per component id: "state_report"
                        // plus the id, so component 2 becomes state_report2. The display name
                        // comes from getColorComponentName. When capability_id and
                        // color_component_id both appear the later one wins, and the same holds
                        // for value and state.
                        CommandClassReport report;
                        ZNode scrZNode = getNode(sourceNodeId);
                        Byte componentId1 = 0, value1 = 0;
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "capability_id":
                                    componentId1 = item.ByteValueList[0];
                                    break;
                                case "color_component_id":
                                    componentId1 = item.ByteValueList[0];
                                    break;
                                case "value":
                                    value1 = item.ByteValueList[0];
                                    break;
                                case "state":
                                    value1 = item.ByteValueList[0];
                                    break;
                            }
                        }
                        try
                        {
                            string reportKey = "state_report" + componentId1;
                            String colorComponentName = getColorComponentName(componentId1);
                            // Components whose name is unknown, in any letter case, are not
                            // stored, though MarkedDeviceChanged below still fires for them.
                            if (colorComponentName.ToLower() != "unknown")
                            {
                                report = scrZNode.getCCReport(reportKey);
                                if (report == null)
                                {
                                    report = new CommandClassReport();
                                    report.commandClassName = "STATE_REPORT";
                                    report.displayValue = value1.ToString();
                                    report.displayName = colorComponentName;
                                    report.val = value1;
                                    scrZNode.addCCReport(report, reportKey);
                                }
                                else
                                {
                                    report.displayValue = value1.ToString();
                                    report.val = value1;
                                }
                            }
                        }
                        catch
                        {
                        }
                        if (this.MarkedDeviceChanged != null)
                        {
                            this.MarkedDeviceChanged(scrZNode);
                        }
                        break;
                    case "SWITCH_COLOR_SUPPORTED_REPORT":
                    case "CAPABILITY_REPORT":
                        // The capability and colour masks are read into locals only; the node and
                        // its reports stay as they were.
                        Byte capibilityMask = 0, colorMask1 = 0;
                        foreach (Zensys.ZWave.Application.ParamValue item in entry.CommandValue.ParamValues)
                        {
                            switch (item.ParamDefinition.Name.ToLower())
                            {
                                case "capability_mask":
                                    capibilityMask = item.ByteValueList[0];
                                    break;
                                case "color_component_mask_1":
                                    colorMask1 = item.ByteValueList[0];
                                    break;
                                case "dimming_durationg":
                                    break;
                            }
                        }
                        break;

                    default:
                        // Unhandled command names are only written to the console. The wait-handle
                        // release after the switch still runs for them.
                        Console.WriteLine("Received unprocessed command {0}", entry.CommandValue.CommandDefinition.Name);
                        break;
                }

                //
                //Wake up the latest command that was processed off the threadpool, if applicable...
                //
                if (queueWaitHandles.ContainsKey(sourceNodeId))
                {
                    try
                    {
                        // A queued command for this node waits on eventWaitHandle. It is released
                        // when it names no trigger command, or when its trigger matches this
                        // command's name, compared case-insensitively. Example: a trigger of
                        // configuration_report is released by CONFIGURATION_REPORT but not by
                        // BATTERY_REPORT. Errors here are swallowed so the loop goes on to the
                        // next entry.
                        CommandQueueItem queueItem = queueWaitHandles[sourceNodeId];
						if (string.IsNullOrEmpty(queueItem.waitTriggerCommandName) || (queueItem.waitTriggerCommandName.ToLower() == entry.CommandValue.CommandDefinition.Name.ToLower()))
						{
							queueItem.eventWaitHandle.Set();
						}
                    }
                    catch (Exception exG)
                    {
                    }
                }

            }
        }

        #endregion //ApplicationCommandHandler
    }
}
