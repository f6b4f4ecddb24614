/*
 * Turns controller requests into Z-Wave command frames built from the XML command definitions and
 * pushes them through two in-memory send queues: one for Low priority and one for everything else.
 * Callers of sendCommand block for up to 30 seconds on a per-command wait handle. Meanwhile the
 * processQueuedCommands loop takes high-priority work first, runs each send on a task, and may
 * stop a low-priority send when high-priority work is waiting. sendCommandActual decides per node
 * whether a frame is sent, held until the node wakes, or skipped as a duplicate of one already
 * queued, and it keeps the node's command classes in the data store. Network-wide inclusion and
 * node removal stop the queue loop through the shouldProcessCommands and
 * isFinishedProcessingCommands flags, then start it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Zensys.ZWave.SerialPortApplication.Devices;
using Zensys.ZWave.Application;
using Zensys.ZWave.ZWaveHAL.Actions;
using Zensys.ZWave.ZWaveHAL;
using Zensys.ZWave.Devices;
using Zensys.ZWave.ZWaveXml.Generated;

using Zensys.ZWave.Enums;

using SELNERIO.Common;
using SELNERIO.HA.DeviceController.Common;

namespace InControlZWaveController
{
    public partial class Controller
    {
        /// <summary>
        /// Gets the Thermostat Fan Mode
        /// </summary>
        /// <param name="nodeId"></param>
        public void getThermostatFanMode(byte nodeId)
        {
            // Builds a THERMOSTAT_FAN_MODE_GET frame from an empty parameter list and queues it at
            // High priority; the method returns nothing, so the caller gets neither a reply value
            // nor the send result.
            IDeviceInfo device = getNativeDevice(nodeId);
            string commandClassKeyId = "COMMAND_CLASS_THERMOSTAT_FAN_MODE";
            string commandKeyId = "THERMOSTAT_FAN_MODE_GET";
            Command command = xmlDataManager.FindCommand(commandClassKeyId, 1, commandKeyId);
            List<ParamValue> commandParams = new List<ParamValue>();

            byte[] commandParamBytes = xmlDataManager.FillParameters(commandParams);
            byte[] commandData = xmlDataManager.FillCommand(commandClassKeyId, commandKeyId, commandParamBytes.ToArray());

            // this will block until the command completes or times out.
            sendCommand(device, commandData, null, QueuePriority.High);
        }

        /// <summary>
        /// Gets the Thermostat System Mode
        /// </summary>
        /// <param name="nodeId"></param>
        public void getThermostatSysMode(byte nodeId)
        {
            // Same pattern as the fan mode request, but for THERMOSTAT_MODE_GET; the send result
            // is not passed back to the caller.
            IDeviceInfo device = getNativeDevice(nodeId);
            string commandClassKeyId = "COMMAND_CLASS_THERMOSTAT_MODE";
            string commandKeyId = "THERMOSTAT_MODE_GET";
            Command command = xmlDataManager.FindCommand(commandClassKeyId, 1, commandKeyId);
            List<ParamValue> commandParams = new List<ParamValue>();

            byte[] commandParamBytes = xmlDataManager.FillParameters(commandParams);
            byte[] commandData = xmlDataManager.FillCommand(commandClassKeyId, commandKeyId, commandParamBytes.ToArray());

            // this will block until the command completes or times out.
            sendCommand(device, commandData, null, QueuePriority.High);
        }

        /// <summary>
        /// Sends node info request for the specified node.
        /// </summary>
        /// <param name="device"></param>
        public void sendNodeInfoRequest(IDeviceInfo device)
        {
            try
            {
                // Only a controller that is a Device exposes the session layer used here to send
                // the raw REQUEST_NODE_INFO function with the node id as its single byte.
                // Otherwise nothing is sent, and any exception is swallowed, so the caller gets no
                // sign of failure.
                Device dev = controller as Device;
                if (dev != null)
                {
                    dev.SessionLayer.ExecuteRequest(((byte)Zensys.ZWave.Enums.SerialApi.Function.REQUEST_NODE_INFO), new byte[] { device.Id });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the controller to stop a pending REQUEST_NODE_INFO request, such as one started by
        /// sendNodeInfoRequest.
        /// </summary>
        public void abortNodeInfoRequest()
        {
            controller.StopRequest(((byte)Zensys.ZWave.Enums.SerialApi.Function.REQUEST_NODE_INFO));
        }

        /// <summary>
        /// Asks the controller for the node's information. When the reply lists command classes, it
        /// copies the basic, generic and specific device classes onto the caller's device,
        /// registers every class for the node in the controller's store, and replaces the device's
        /// class list. If the Security class is among them, the secure class list is requested next
        /// at High priority. A null reply or a null class list leaves the device untouched.
        /// </summary>
        public void getNodeSupportedCommandClasses(IDeviceInfo device)
        {
            IDeviceInfo nativeDevice = controller.RequestNodeInfo(device.Id);
            if (nativeDevice != null && nativeDevice.SupportedCommandClasses != null)
            {
                device.Basic = nativeDevice.Basic;
                device.Generic = nativeDevice.Generic;
                device.Specific = nativeDevice.Specific;
                foreach (byte classKey in nativeDevice.SupportedCommandClasses)
                {
                    controller.CommandClassesStore.Store(nativeDevice.Id, classKey);
                }
                device.SupportedCommandClasses = nativeDevice.SupportedCommandClasses;
                if (Array.IndexOf(device.SupportedCommandClasses, xmlDataManager.GetCommandClassKey("COMMAND_CLASS_SECURITY")) > -1)
                {
                    // get our command classes
                    getSecurityCommandClasses(nativeDevice.Id, null, QueuePriority.High);
                }
            }
        }

        /// <summary>
        /// Gets our supported "secure" command classes.
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        public void getSecurityCommandClasses(byte nodeId, CommandQueueItem qItem, QueuePriority priority)
        {
            // Sends SECURITY_COMMANDS_SUPPORTED_GET with no parameters; qItem is passed on so a
            // caller can wait on its handle, and priority picks the send queue.
            IDeviceInfo device = getNativeDevice(nodeId);

            byte[] commandData = xmlDataManager.FillCommand("COMMAND_CLASS_SECURITY", "SECURITY_COMMANDS_SUPPORTED_GET", null);
            sendCommand(device, commandData, qItem, priority);
        }

        /// <summary>
        /// Builds a SENSOR_MULTILEVEL_GET from version 5 of the command class definition with the
        /// requested sensor type, then sends it at the given priority without a queue item.
        /// </summary>
        public void requestSensorMultiLevel(byte nodeId, byte sensorType, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            Command command = xmlDataManager.FindCommand("COMMAND_CLASS_SENSOR_MULTILEVEL", 5, "SENSOR_MULTILEVEL_GET");
            List<ParamValue> commandParamValues = new List<ParamValue>();
            foreach (Param param in command.Param)
            {
                ParamValue paramValue = ParamValue.CreateParamValue(param);
                commandParamValues.Add(paramValue);
                // Parameter names are compared in lower case, and only sensor_type is filled; the
                // other parameters keep the values CreateParamValue gave them. The first byte is
                // overwritten, or added when the list is empty, so sensorType 1 gives a first
                // sensor_type byte of 1.
                switch (param.Name.ToLower())
                {
                    case "sensor_type":
                        if (paramValue.ByteValueList.Count == 0)
                        {
                            paramValue.ByteValueList.Add(sensorType);
                        }
                        else
                        {
                            paramValue.ByteValueList[0] = sensorType;
                        }
                        break;
                }
            }

            byte[] commandParameterBytes = xmlDataManager.FillParameters(commandParamValues);
            byte[] commandData = xmlDataManager.FillCommand(command.Parent.KeyId, command.KeyId, commandParameterBytes);
            sendCommand(device, commandData, null, priority);
        }

        /// <summary>
        /// Builds an ALARM_SET from version 1 of the alarm command class and sends it at High
        /// priority, passing the caller's queue item along.
        /// </summary>
        public void sendAlarmSet(byte nodeId, byte alarmType, bool alarmActive, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            IDeviceInfo device = getNativeDevice(nodeId);

            string alarmCommandClass = "COMMAND_CLASS_ALARM";
            string alarmCommandString = "ALARM_SET";
            Command command = xmlDataManager.FindCommand(alarmCommandClass, 1, alarmCommandString);

            List<ParamValue> commandParamValues = new List<ParamValue>();
            // A definition without parameters leaves the value list empty, so no alarm type or
            // status is filled in.
            if (command.Param != null)
            {
                foreach (Zensys.ZWave.Application.Param param in command.Param)
                {
                    ParamValue paramValue = ParamValue.CreateParamValue(param);
                    commandParamValues.Add(paramValue);
                    switch (param.Name.ToLower())
                    {
                        case "zwave_alarm_type":
                            if (paramValue.ByteValueList.Count == 0)
                            {
                                paramValue.ByteValueList.Add(alarmType);
                            }
                            else
                            {
                                paramValue.ByteValueList[0] = alarmType;
                            }
                            break;
                        case "zwave_alarm_status":
                            // The status byte is 255 when alarmActive is true and 0 otherwise;
                            // like the type, it replaces the first value or is added to an empty
                            // list.
                            byte status = (alarmActive ? (byte)255 : (byte)0);
                            if (paramValue.ByteValueList.Count == 0)
                            {
                                paramValue.ByteValueList.Add(status);
                            }
                            else
                            {
                                paramValue.ByteValueList[0] = status;
                            }
                            break;
                    }
                }
            }

            byte[] commandParameterBytes = xmlDataManager.FillParameters(commandParamValues);
            byte[] commandData = xmlDataManager.FillCommand(alarmCommandClass, alarmCommandString, commandParameterBytes.ToArray());


            sendCommand(device, commandData, commandQueueItem, QueuePriority.High);
        }

        public void setWakeUpInterval(int wakeUpInterval, IController controller, IDeviceInfo device)
        {
            // The interval is multiplied by 60 and split into three bytes, high byte first, then
            // followed by the controller's id in the WAKE_UP_INTERVAL_SET parameters. For example,
            // 90 becomes 5400, which is 0x001518, giving 0x00, 0x15, 0x18. The masks keep only the
            // low 24 bits of the scaled value.
            wakeUpInterval = wakeUpInterval * 60;

            uint b3 = (uint)((wakeUpInterval >> 16) & 0xff);
            uint b2 = (uint)((wakeUpInterval >> 8) & 0xff);
            uint b1 = (uint)((wakeUpInterval >> 0) & 0xff);

            byte h = Convert.ToByte(b3);
            byte m = Convert.ToByte(b2);
            byte l = Convert.ToByte(b1);

            // The controller argument only supplies the id placed last in the frame; the send
            // itself goes through this class's queue at High priority.
            byte[] commandData = xmlDataManager.FillCommand("COMMAND_CLASS_WAKE_UP", "WAKE_UP_INTERVAL_SET", new byte[] { h, m, l, controller.Id });
            sendCommand(device, commandData, null, QueuePriority.High);
        }

        /// <summary>
        /// Restores the controller to its default state, clears the stored command class data, then
        /// reads the version again; it returns true whenever these calls complete without throwing.
        /// </summary>
        public bool hardReset()
        {
            controller.SetDefault();
            controller.CommandClassesStore.ClearEEPROMData();
            controller.GetVersion();
            return true;
        }

        /// <summary>
        /// Looks up the command class by the frame's first byte and the command by its second byte;
        /// a short array, unknown ids or any other exception yields an empty string.
        /// </summary>
        private string getCommandName(byte[] commandData)
        {
            string commandName = "";
            try
            {
                CommandClass commandClass = xmlDataManager.FindCommandClass(commandData[0]);
                Command command = xmlDataManager.FindCommand(commandClass, commandData[1]);
                commandName = command.Name;
            }
            catch
            {
            }
            return commandName;
        }

        /// <summary>
        /// Returns true if its time to dequeue.
        /// </summary>
        private bool canDequeueItem()
        {
            return true;
        }

        /// <summary>
        /// Saves a node's secure command class list under the SecurelySupportedCommandClasses key;
        /// a failure is logged, not rethrown.
        /// </summary>
        private void saveDeviceSupportedSecureClasses(byte nodeId, List<byte> supportedClasses)
        {
            try
            {
                if (supportedClasses == null || supportedClasses.Count == 0)
                {
                    return;
                }
                // Classes are stored as a string made of their raw bytes. Loading must use the
                // same single-byte Windows-1252 to get them back. Empty or null lists are not saved.
                string supportedClassString = System.Text.Encoding.GetEncoding(1252).GetString(supportedClasses.ToArray());
                dataAccessor.saveData(nodeId, DeviceMetaDataKeys.SecurelySupportedCommandClasses.ToString(), supportedClassString);
            }
            catch (Exception ex)
            {
                Logger.writeLog("Error saving device supported classe", ex);
            }
        }

        /// <summary>
        /// Saves the device's class list under the supportedClasses key as a Windows-1252 string,
        /// one character per class byte, which loadDeviceSupportedClasses reads back. An empty list
        /// is skipped, and failures are logged, not rethrown.
        /// </summary>
        private void saveDeviceSupportedClasses(IDeviceInfo device)
        {
            try
            {
                if (device.SupportedCommandClasses.Length == 0)
                {
                    return;
                }
                string supportedClassString = System.Text.Encoding.GetEncoding(1252).GetString(device.SupportedCommandClasses);
                dataAccessor.saveData(device.Id, "supportedClasses", supportedClassString);
            }
            catch (Exception ex)
            {
                Logger.writeLog("Error saving device supported classe", ex);
            }
        }

        /// <summary>
        /// Returns true only when stored data gives the device a non-empty class list; on any
        /// exception it logs and returns false.
        /// </summary>
        private bool loadDeviceSupportedClasses(IDeviceInfo device)
        {
            try
            {
                // A saved secure class list goes to the secure store; the class list itself is read
                // from the "supportedClasses" key that saveDeviceSupportedClasses writes. A missing
                // class list returns false, so the caller asks the node instead.
                string data = dataAccessor.getData(device.Id, DeviceMetaDataKeys.SecurelySupportedCommandClasses.ToString());
                if (data != null)
                {
                    // The secure list is restored into the stores before the plain list is read,
                    // so it is loaded even when the plain list is missing and false is returned.
                    storeSecureCommandClasses(device.Id, System.Text.Encoding.GetEncoding(1252).GetBytes(data));
                }
                data = dataAccessor.getData(device.Id, "supportedClasses");
                if (data == null)
                {
                    return false;
                }
                byte[] classBytes = System.Text.Encoding.GetEncoding(1252).GetBytes(data);
                if (classBytes != null)
                {
                    device.SupportedCommandClasses = classBytes;
                }
                return device.SupportedCommandClasses.Length > 0;
            }
            catch (Exception ex)
            {
                Logger.writeLog("Error saving device supported classe", ex);
            }
            return false;
        }

        /// <summary>
        /// Registers each secure class for the node in both the controller's store and the security
        /// entry point's custom store, so both report it as supported. The cast requires the entry
        /// point to be the security HAL type; any other type makes it throw.
        /// </summary>
        private void storeSecureCommandClasses(byte nodeId, byte[] supportedSecurityCommandClasses)
        {
            CommandClassesStore securityCommandStore = ((Zensys.ZWave.SecurityCustomHAL.EntryPointHAL)CommandClassHAL.mEntryPointHAL).CustomCommandClassesStore;
            foreach (byte cmdId in supportedSecurityCommandClasses)
            {
                controller.CommandClassesStore.Store(nodeId, cmdId);
                securityCommandStore.Store(nodeId, cmdId);
            }
            // After the loop, Basic is added to the secure store and Security to the controller's
            // store when either is absent, so a node restored from saved bytes lists both even if
            // the bytes lacked them.
            if (!securityCommandStore.IsSupported(nodeId, COMMAND_CLASS_BASIC.ID))
            {
                // basic is all most devices will response with.
                securityCommandStore.Store(nodeId, COMMAND_CLASS_BASIC.ID);
            }
            if (!controller.CommandClassesStore.IsSupported(nodeId, COMMAND_CLASS_SECURITY.ID))
            {
                // add security to the command class store.
                controller.CommandClassesStore.Store(nodeId, COMMAND_CLASS_SECURITY.ID);
            }
        }

        private void stopCommandQueueProcessor()
        {
        }

        /// <summary>
        /// Requests a level update through requestLevelUpdate, then blocks up to 10 seconds on an
        /// auto-reset handle held in the queue item. Once something sets that handle, the level
        /// recorded on the node's ZNode is returned. If requestLevelUpdate returns false, an
        /// exception is thrown at once; a timeout throws "Device did not respond.". The using block
        /// disposes the handle on every path.
        /// </summary>
        public byte getDeviceLevel(IDeviceInfo deviceInfo, QueuePriority priority)
        {
            CommandQueueItem item = new CommandQueueItem();

            using (EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset))
            {
                item.eventWaitHandle = waitHandle;
                if (requestLevelUpdate(deviceInfo.Id, item, priority))
                {
                    bool signaled = item.eventWaitHandle.WaitOne(10000);
                    if (!signaled)
                    {
                        throw new Exception("Device did not respond.");
                    }
                    else
                    {
                        ZNode node = getNode(deviceInfo.Id);
                        return node.level;
                    }
                }
                else
                {
                    throw new Exception("The device is unavailable (is it sleeping?)");
                }
            }

        }

        /// <summary>
        /// Returns how many frames the controller manager holds for the node; a missing node key, a
        /// null collection or any other exception gives 0.
        /// </summary>
        public int getQueuedCommandCount(byte nodeId)
        {
            int queuedCommands = 0;
            try
            {
                queuedCommands = ControllerManager.FramesToSend[nodeId].Count;
            }
            catch
            {
            }
            return queuedCommands;
        }

        /// <summary>
        /// Shorthand overloads that send at DefaultCommand priority. That priority goes to the
        /// high-priority queue, because only Low uses the other queue.
        /// </summary>
        private bool sendCommand(IDeviceInfo device, byte[] commandData)
        {
            return sendCommand(device, commandData, null, QueuePriority.DefaultCommand);
        }

        private bool sendCommand(IDeviceInfo device, byte[] commandData, CommandQueueItem commandQueueItem)
        {
            return sendCommand(device, commandData, commandQueueItem, QueuePriority.DefaultCommand);
        }

        /// <summary>
        ///  Sends the specified command to a device. Handles command queuing if the device is asleep.
        ///  If the device is marked as awake on this call we will sent the command regardless of asleep status.
        /// </summary>
        /// <param name="device">Device to send the command to</param>
        /// <param name="commandData">Command to send</param>
        /// <returns>true if the command was sent successfully.</returns>
        private bool sendCommand(IDeviceInfo device, byte[] commandData, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            // A ManualReset handle stays signalled once set, so the later WaitOne still returns
            // true even if the worker finishes before this thread starts waiting.
            EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            SendCommandData cmd = new SendCommandData()
            {
                device = device,
                commandData = commandData,
                commandQueueItem = commandQueueItem,
                priority = priority,
                waitHandle = waitHandle
            };

            // Only Low priority goes to the low queue; High and DefaultCommand share the high
            // queue.
            if (priority == QueuePriority.Low)
            {
                this.sendDataLowPriorityQueue.Enqueue(cmd);
            }
            else
            {
                this.sendDataHighPriorityQueue.Enqueue(cmd);
            }


            // The worker that runs the command sets waitHandle only after sendCommandActual
            // returns or throws. A send that runs past 30 seconds is reported as failed here, even
            // if it later succeeds and sets cmd.success. A handle that was set is disposed; one
            // that timed out is left to the worker, which may still set it.
            if (!waitHandle.WaitOne(new TimeSpan(0,0,30))) // give it 30 seconds until unblocking
            {
                cmd.success = false;
            }
            else
            {
                waitHandle.Dispose();
            }

            return cmd.success;

        }

        /// <summary>
        /// Runs until shouldProcessCommands is cleared and takes one command per pass, drawing from
        /// the low queue only when the high queue is empty. isFinishedProcessingCommands is false
        /// while the loop runs and true only after it exits, which is the flag
        /// stopCommandQueueAndWait polls.
        /// </summary>
        public void processQueuedCommands()
        {
            while (this.shouldProcessCommands)
            {
                isFinishedProcessingCommands = false;
                try
                {
                    SendCommandData cmd = null;
                    if (this.sendDataHighPriorityQueue.Count > 0)
                    {
                        this.sendDataHighPriorityQueue.TryDequeue(out cmd);
                    }
                    else if (this.sendDataLowPriorityQueue.Count > 0)
                    {
                        this.sendDataLowPriorityQueue.TryDequeue(out cmd);
                    }
                    bool cmdResult = false;
                    if (cmd != null)
                    {
                        // The send runs on a task so this thread can keep polling. processCommand
                        // always returns true, so cmdResult only marks that the send has finished,
                        // not that it succeeded.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            cmdResult = processCommand(cmd);
                        });
                    }
                    if (cmd != null)
                    {
                        // wait until first is complete, but if a new high priority command comes through tell the
                        // first to stop.
                        DateTime cmdStartTime = DateTime.Now;
                        bool stopWaiting = false;
                        // Polls every 200 ms. After the first second, each poll that finds
                        // high-priority work waiting while a Low command runs asks the controller
                        // to stop SEND_DATA, which ends that send so the next pass can take the
                        // waiting command. For example, a Low send that has run 1.2 s when a High
                        // command arrives is stopped at that poll. Past 30 seconds the wait ends
                        // and SEND_DATA is stopped whatever the priority.
                        while (!stopWaiting)
                        {
                            if (cmdResult)
                            {
                                stopWaiting = true;
                            }
                            TimeSpan elapsedTime = DateTime.Now - cmdStartTime;
                            if (elapsedTime.TotalSeconds >= 1)
                            {
                                if (this.sendDataHighPriorityQueue.Count > 0 && cmd.priority == QueuePriority.Low)
                                {
                                    Console.WriteLine("Aborting low priority request");
                                    // abort low priority.
                                    controller.StopRequest((byte)SerialApi.Function.SEND_DATA);
                                }
                            }
                            if ((DateTime.Now - cmdStartTime).TotalSeconds > 30)
                            {
                                stopWaiting = true;
                                controller.StopRequest((byte)SerialApi.Function.SEND_DATA);
                            }
                            Thread.Sleep(200);
                        }
                    }
                    
                    // With both queues empty the loop sleeps 400 ms before checking again; any
                    // exception in a pass is swallowed and the loop carries on.
                    if (this.sendDataHighPriorityQueue.Count == 0 && this.sendDataLowPriorityQueue.Count == 0)
                    {
                        Thread.Sleep(400);
                    }
                }
                catch
                {
                }
            }
            isFinishedProcessingCommands = true;
        }

        /// <summary>
        /// Runs the real send and records its result in cmd.success, then sets the sendCommand
        /// handle so the blocked caller wakes. When the queue item asks to wait only for the send,
        /// its own handle is set here too; otherwise this method does not set it. A send exception
        /// is logged and leaves success unchanged.
        /// </summary>
        private bool processCommand(SendCommandData cmd)
        {
            Stopwatch stopwatch = new Stopwatch();
            Console.WriteLine("SendCommandActual started");
            stopwatch.Start();

            try
            {
                cmd.success = sendCommandActual(cmd.device, cmd.commandData, cmd.commandQueueItem, cmd.priority);
            }
            catch (Exception ex)
            {
                Logger.writeLog("Error sending command", ex);
            }

            stopwatch.Stop();
            Console.WriteLine("SendCommandActual done in " + stopwatch.ElapsedMilliseconds + " ms");
            try
            {
                cmd.waitHandle.Set();
                if (cmd.commandQueueItem != null && cmd.commandQueueItem.waitForSendOnly)
                    cmd.commandQueueItem.eventWaitHandle.Set();
            }
            catch
            {
            }
            return true;
        }


        private bool sendCommandActual(IDeviceInfo device, byte[] commandData, CommandQueueItem commandQueueItem, QueuePriority priority)
        {
            // A null device is never sent to and reports false.
            if (device == null)
            {
                return false;
            }

            // With no known classes, the stored list is tried first and the node is asked over the
            // network only when that fails.
            if (device.SupportedCommandClasses.Length == 0)
            {
                // the command classes are unknown, load or request them.

                if (!loadDeviceSupportedClasses(device))
                {
                    getSupportedCommands(device);
                }
            }

            // The queue item is registered per node id, replacing any earlier item for that node,
            // so only the latest one is kept; the lock serialises access to the shared dictionary.
            if (commandQueueItem != null)
            {
                lock (queueWaitHandles)
                {
                    if (queueWaitHandles.ContainsKey(device.Id))
                    {
                        queueWaitHandles.Remove(device.Id);
                    }
                    queueWaitHandles.Add(device.Id, commandQueueItem);
                }
            }

            // Low-priority frames may replace a matching low-priority frame already waiting, other
            // priorities are sent without substitution, and a sleeping node set to hold commands
            // until wake gets Enqueue instead.
            SubstituteModes mode = priority == QueuePriority.Low ? SubstituteModes.ReplaceSameLowPriority : SubstituteModes.NoSubstitutions;

            // Trace for a non-listening node: a High send sets the override, but if the node's
            // hold-until-wake setting is on, the next block clears it and picks Enqueue, so the
            // stored setting wins. With the setting off, the override is set at any priority.
            if (priority == QueuePriority.High && !device.IsListening)
            {
                // if someone is sending a high priority command 
                // we need to make sure its not queued.

                device.CommandQueueOverrided = true;
            }

            if (!device.IsListening && shouldQueueCommands(device.Id))
            {
                device.CommandQueueOverrided = false;
                mode = SubstituteModes.Enqueue;
            }
            else if(!device.IsListening && !shouldQueueCommands(device.Id))
            {
                // its waiting for a specific event in the framework at this point.
                // if we do not override it, those commands wont get through.
                device.CommandQueueOverrided = true;
            }

            // For a node in the audit list, a text record of the send is built here and logged
            // together with the result once the send returns.
            bool auditCurrentNode = isAuditNode(device.Id);
            string message = "";
            if (auditCurrentNode)
            {
                message = String.Format("Node Audit:\r\n\tNode: {0}\r\n\tCommand: {1}\r\n\tPriority: {3}\r\n\tIsListening: {4}\r\n\tIsCommandQueueOverrided: {5}\r\n\tSecurity0x20: {6}\r\n\tSecurity0x40: {7}\r\n\tSent: {2}\r\n",
                device.Id, getCmdName(commandData), DateTime.Now, priority, device.IsListening, device.IsCommandQueueOverrided, ((device.Security & 0x20) != 0), ((device.Security & 0x40) != 0));
            }

            bool commandAlreadyQueued = false;

            try
            {
                // A frame is skipped when its bytes exactly equal the command bytes of one already
                // waiting for this node, taken from the third action-handler parameter. Entries
                // with fewer than three parameters, a non-byte-array value or a different length
                // are ignored. A failure while scanning is logged and the frame is sent anyway.
                if (ControllerManager.FramesToSend != null && ControllerManager.FramesToSend.ContainsKey(device.Id))
                {
                    var commands = ControllerManager.FramesToSend[device.Id];
                    foreach (var cmd in commands)
                    {
                        if (cmd.ActionHandlerParameters.Length < 3)
                            continue;

                        byte[] cb = cmd.ActionHandlerParameters[2] as byte[];
                        if (cb == null || cb.Length != commandData.Length)
                            continue;
                        bool match = true;
                        for (int i = 0; i < cb.Length; i++)
                        {
                            if (cb[i] != commandData[i])
                            {
                                match = false;
                                break;
                            }
                        }
                        if (match)
                        {
                            commandAlreadyQueued = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.writeLog("Non-fatal exception during queue check", ex);
            }

            if (commandAlreadyQueued)
            {
                message += String.Format("Command already queued, skipping send.");
                // A duplicate returns false without sending, so the caller sees the same result as
                // for a failed send.
                return false;
            }

            DateTime startTime = DateTime.Now;
            // DoAction runs SendDataWrapper with the controller, device, frame and substitution
            // mode under the SEND_DATA function, the same function the queue loop's StopRequest
            // calls target; its boxed result may be null.
            object result = this.ControllerManager.DoAction(new FunctionCaller<bool, IController, IDeviceInfo, byte[], SubstituteModes>
                (CommandClassHAL.SendDataWrapper), new object[] { this.ControllerManager.DocumentModel.Controller, device, commandData, mode }, "Sending command", true,
                (byte)SerialApi.Function.SEND_DATA);

            DateTime endTime = DateTime.Now;
            TimeSpan commandTime = endTime - startTime;

            // Sends taking over 10 seconds are reported through onNodeDelayed with the time in milliseconds,
            // for example 12.5 s gives 12500.
            if (commandTime.TotalSeconds > 10)
            {
                if (onNodeDelayed != null)
                {
                    onNodeDelayed(device.Id, commandTime.TotalMilliseconds, getCmdName(commandData));
                }
            }

            if (auditCurrentNode && result != null)
            {
                message += String.Format("\tResult: {1} at {0}", DateTime.Now, ((bool)result) ? "Completed" : "Failed");
                Logger.writeLog(message);
            }
            // A successful send clears the node's consecutive failure count that
            // raiseFailedNodeMessage increases; errors while looking up the node are ignored.
            if (result != null && ((bool)result) == true)
            {
                // reset node error counter.
                try
                {
                    ZNode node = getNode(device.Id);
                    node.consequtiveErrorCount = 0;
                }
                catch
                {
                }
            }
            // A null result counts as a failure.
            return result == null ? false : (bool)result;
        }

        /// <summary>
        /// Returns the node's hold-commands-until-wake flag, reading it from the data store at most
        /// once a minute and caching it on the ZNode between reads. A missing or unparseable value
        /// gives false through TryParse, and an unknown node gives false.
        /// </summary>
        private bool shouldQueueCommands(byte nodeId)
        {
            ZNode node = getNode(nodeId);
            if (node != null)
            {
                // Checking to see if we've refreshed our state in a while so we can figure out if we should queue commands or not...
                if ((DateTime.Now - node.lastQueueCommandUntilWakeCheck).TotalMinutes >= 1)
                {
                    // it has been 1 minute since our last request, request it again.
                    string shouldQueueTillWake = dataAccessor.getData(nodeId, DeviceMetaDataKeys.HoldCommandsUntilWake.ToString());
                    bool queueTillWake;
                    bool.TryParse(shouldQueueTillWake, out queueTillWake);
                    node.lastQueueCommandUntilWakeCheck = DateTime.Now;
                    node.queueCommandUntilWake = queueTillWake;
                }
                return node.queueCommandUntilWake;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Scans auditNodes under its lock; a null list means no node is audited.
        /// </summary>
        private bool isAuditNode(byte nodeId)
        {
            if (auditNodes != null)
            {
                lock(auditNodes)
                foreach (byte nid in auditNodes)
                {
                    if (nid == nodeId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        

        /// <summary>
        /// Frames of two or more bytes are named by the XML data manager, a single zero byte is
        /// named NOP, and anything else, null included, yields an empty string.
        /// </summary>
        protected string getCmdName(byte[] data)
        {
            string cmdName = "";
            if (data != null && data.Length >= 2)
            {
                cmdName = xmlDataManager.ToString(data);
            }
            else if (data != null && data.Length == 1 && data[0] == 0)
            {
                cmdName = "NOP";
            }
            return cmdName;
        }

        /// <summary>
        /// Runs a REQUEST_NODE_INFO action through the controller manager with the device as its
        /// target, then saves the class list of the device that the action returns.
        /// </summary>
        private void getSupportedCommands(IDeviceInfo device)
        {
            QueueAction node_info = new QueueAction
                (new FunctionCaller<IDeviceInfo, IController, byte, IDeviceInfo>(NodesHAL.NodeInfoAction), new object[]
                    { this.ControllerManager.DocumentModel.Controller, device.Id, device }, "Requesting node information", true,
                        (byte)SerialApi.Function.REQUEST_NODE_INFO, "Request Node Information", (byte)0);

            var result = this.ControllerManager.DoAction(node_info);
            IDeviceInfo newDevice = (IDeviceInfo)result;
            device = newDevice;
            saveDeviceSupportedClasses(device);
        }

        /// <summary>
        /// Asks the queue loop to stop, then polls every 500 ms until it reports finished. After 60
        /// seconds it sets shouldProcessCommands back to true so the loop keeps running, and
        /// returns false, which makes addNodeNetworkWide and removeNode give up.
        /// </summary>
        private bool stopCommandQueueAndWait()
        {
            stopQueueProcessor();
            // wait for it to clear up, 
            // if it doesn't clear in 60 seconds then give up
            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (this.isFinishedProcessingCommands == false)
            {
                Thread.Sleep(500);
                
                if (sw.Elapsed.TotalSeconds > 60)
                {
                    this.shouldProcessCommands = true; // cancel the cancel.
                    sw.Stop();
                    return false;
                }
            }
            sw.Stop();
            return true;
        }

        /// <summary>
        /// Runs network-wide inclusion with the send queue stopped. It returns the new node's id,
        /// or null when no node joined or the queue could not be stopped.
        /// </summary>
        public byte? addNodeNetworkWide()
        {
            // requires some special handling of the command queue processor, we need to make sure that has been disabled and put to sleep.
            // we also need to continously add nodes to the network:
            IDeviceInfo newNode = null;
            try
            {

                if (!stopCommandQueueAndWait())
                {
                    return null;
                }

                ControllerManager.ProgressActionCanceled = false;
                // Recorded so cancelCurrentOperation stops the inclusion request.
                currentZWaveCommand = (byte)SerialApi.Function.ADD_NODE_TO_NETWORK;
                DateTime startTime = DateTime.Now;

                int retryCount = 0;
                bool retryAddNode = true;
                // An empty result within one second counts as an early abort and is retried up to
                // 4 times, so at most 5 attempts run; an empty result after more than a second
                // ends the loop. For example, attempts that fail after 0.3 s, 0.4 s and then 20 s
                // make three attempts in all and return null.
                while (retryAddNode)
                {
                    Logger.writeLog("Inclusion: Starting NW inclusion");
                    DateTime localStartTime = DateTime.Now;
                    newNode = NodesHAL.NetworkWideInclusionAction(this.ControllerManager.DocumentModel.Controller);
                    if (newNode != null)
                    {
                        retryAddNode = false;
                        Logger.writeLog("Inclusion: Included a new node");
                    }
                    else
                    {
                        if ((DateTime.Now - localStartTime).TotalSeconds <= 1 && retryCount < 4)
                        {
                            Logger.writeLog("Inclusion: Aborted prior to completion, restarting.");
                            retryAddNode = true;
                            retryCount++;
                        }
                        else
                        {
                            retryAddNode = false;
                        }
                    }
                }
                // The queue is started here and again in finally whenever the loop has reported
                // finished, so it runs again even if inclusion throws.
                if (isFinishedProcessingCommands)
                {
                    startQueueProcessor();
                }

                if (newNode != null)
                {
                    // The new node is marked with CommandQueueOverrided before autoConfigureDevice
                    // runs and its class list is saved.
                    newNode.CommandQueueOverrided = true;
                    autoConfigureDevice(newNode.Id);
                    saveDeviceSupportedClasses(newNode);
                }
            }
            finally
            {
                if (isFinishedProcessingCommands)
                {
                    startQueueProcessor();
                }
            }
            if (newNode == null)
            {
                return null;
            }
            return newNode.Id;
        }

        /// <summary>
        /// Includes a single node through the controller manager's AddNodeAction without stopping
        /// the send queue. On success, nodeId holds the new id and the node is configured and its
        /// classes saved; otherwise nodeId stays 0 and false is returned.
        /// </summary>
        public bool addNodeAlternate(out byte nodeId)
        {
            nodeId = 0;
            IDeviceInfo newNode = (IDeviceInfo)ControllerManager.DoAction(new FunctionCaller<IDeviceInfo, IController>(NodesHAL.AddNodeAction),
                new object[] {ControllerManager.DocumentModel.Controller }, "Adding node", true,
                        (byte)SerialApi.Function.ADD_NODE_TO_NETWORK);
               
            if (newNode != null)
            {
                nodeId = newNode.Id;
                newNode.CommandQueueOverrided = true;
                autoConfigureDevice(newNode.Id);
                saveDeviceSupportedClasses(newNode);
            }
            return (newNode != null);
        }

        /// <summary>
        /// Includes one node directly through the controller, retrying once when the first attempt
        /// returns nothing within 3 seconds. It then finishes inclusion with protocol info, class
        /// registration, the security step and configuration.
        /// </summary>
        public bool addNode()
        {
            try
            {
                Logger.writeLog("Starting to addNode...");
                DateTime startTime = DateTime.Now;
                IDeviceInfo newNode = controller.AddNodeToNetwork(Mode.AddNodeAny);
                if (newNode == null)
                {
                    // check if timeout or aborted
                    TimeSpan timeElapsed = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);
                    if (timeElapsed.TotalSeconds <= 3) // aborts take 1 second, so I missed the start.
                    {
                        Logger.writeLog("First attempt to addnode failed, trying again...");
                        // try it again.
                        newNode = controller.AddNodeToNetwork(Mode.AddNodeAny);

                    }
                }
                if (newNode != null)
                {
                    try
                    {
                        // WE ADDED, LETS SEE IF IT WAS "SECRURE" etc
                        Logger.writeLog("Node added! Checking security information");
                        // Capability, security and reserved bytes come from a fresh protocol info
                        // read rather than from the inclusion result.
                        IDeviceInfo ptI = controller.GetProtocolInfo(newNode.Id, false);
                        newNode.Capability = ptI.Capability;
                        newNode.Security = ptI.Security;
                        newNode.Reserved = ptI.Reserved;

                        if (newNode.SupportedCommandClasses != null)
                        {
                            foreach (byte cmdClassIndex in newNode.SupportedCommandClasses)
                                controller.CommandClassesStore.Store(newNode.Id, cmdClassIndex);
                        }
                        // complete add node protocol   
                        controller.NodeAddedProtocolDone();
                        Logger.writeLog("Adding node security");
                        // add node security
                        bool addSecurity = addNodeSecurity(newNode);
                        Logger.writeLog("Node Securely added: " + addSecurity);
                        autoConfigureDevice(newNode.Id);
                        Thread.Sleep(3000);
                    }
                    catch (Exception ex)
                    {
                        // A failure while finishing inclusion is logged, but the method still
                        // returns true because a node was added.
                        Logger.writeLog("Error completing the inclusion of node " + newNode.Id, ex);
                    }

                }
                else
                {
                    Logger.writeLog("Node NOT added!");
                }
                return newNode != null;
            }
            catch (Exception)
            {
                // Any exception from the inclusion calls themselves gives false.
                return false;
            }
        }

        /// <summary>
        /// Runs exclusion with the send queue stopped, and a removed node is dropped from the
        /// devices list by its id. False covers no removal, a queue that would not stop, and an
        /// exception.
        /// </summary>
        public bool removeNode()
        {
            try
            {
                if (!stopCommandQueueAndWait())
                {
                    return false;
                }
                // Recorded so cancelCurrentOperation stops this request the same way
                // cancelRemoveOperation does.
                currentZWaveCommand = 75;

                DateTime startTime = DateTime.Now;
                IDeviceInfo newNode = controller.RemoveNodeFromNetwork();
                if (newNode == null)
                {
                    // check if timeout or aborted
                    TimeSpan timeElapsed = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);
                    // An empty result within 3 seconds is retried once; a slower empty result is
                    // taken as final.
                    if (timeElapsed.TotalSeconds <= 3) // aborts take 1 second, so I missed the start.
                    {
                        // try it again.
                        newNode = controller.RemoveNodeFromNetwork();

                    }
                }
                if (newNode != null)
                {
                    devices.RemoveAll(n => n.nodeId == newNode.Id);
                }
                return (newNode != null);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Restarts the queue on every return path, but only once the loop has reported
                // finished.
                if (isFinishedProcessingCommands)
                {
                    startQueueProcessor();
                }
            }
        }

        /// <summary>
        /// Each cancel method asks the controller to stop one request and reports false only when
        /// that call throws.
        /// </summary>
        public bool cancelAddOperation()
        {
            try
            {
                // This is the code that addNodeNetworkWide sets as currentZWaveCommand, and 75 is
                // the one removeNode sets.
                controller.StopRequest((byte)SerialApi.Function.ADD_NODE_TO_NETWORK);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stops whichever request addNodeNetworkWide or removeNode last recorded in
        /// currentZWaveCommand.
        /// </summary>
        public bool cancelCurrentOperation()
        {
            try
            {
                controller.StopRequest(currentZWaveCommand);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool cancelRemoveOperation()
        {
            try
            {
                controller.StopRequest(75);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected bool addNodeSecurity(IDeviceInfo addedNode)
        {
            return false;
        }

        public void addNodeToSecureNetwork(IDeviceInfo node)
        {
        }

        /// <summary>
        /// Requests a neighbour update from each included node except the controller itself,
        /// reports progress through the optional callback, then reloads the topology. A failure on
        /// one node is logged and the loop moves on; only an error outside the per-node calls
        /// returns false.
        /// </summary>
        public bool healNetwork(IHealNetworkStatusUpdates callback)
        {
            try
            {
                if (callback != null)
                {
                    callback.statusUpdate("Starting heal process with " + controller.IncludedNodes.Count, 0);
                }
                int i = 0;
                int count = controller.IncludedNodes.Count;
                
                foreach (IDeviceInfo node in controller.IncludedNodes)
                {
                    i++;
                    if (callback != null)
                    {
                        // Progress is the truncated share of nodes reached so far: with 8 nodes,
                        // the third reports 37, since 3/8 is 37.5 percent.
                        callback.statusUpdate("Healing node " + node.Id, (int)((i / (double)count) * 100.0));
                
                    }
                    try
                    {
                        if (node.Id != controller.Id)
                        {
                            controller.RequestNodeNeighborUpdate(node.Id);
                            Logger.writeLog("Node " + node.Id + " has been healed");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.writeLog("Unable to heal node " + node.Id, ex);
                    }
                }
                if (callback != null)
                {
                    callback.statusUpdate("Network heal complete.", 100);
                }
                reloadTopology();
                return true;
            }
            catch (Exception ex)
            {
                Logger.writeLog("Error healNetwork", ex);
                return false;
            }
        }

        private void raiseFailedNodeMessage(byte nodeId, string commandName)
        {
            try
            {
                // Errors during the node lookup or counting are swallowed, so the failure event
                // below is still raised.
                ZNode node = getNode(nodeId);
                node.consequtiveErrorCount++;
                // After 10 consecutive failures the node may be marked offline with level 0, and
                // the counter is reset. Every failure still goes to nodeCommunicationFailed.
                if (node.consequtiveErrorCount >= 10) // lets try at least 10.
                {
                    // When shouldMarkNodeAsOfflineForFailedPolls declines, the count is kept, so
                    // every later failure repeats this check.
                    if (shouldMarkNodeAsOfflineForFailedPolls(nodeId))
                    {
                        node.consequtiveErrorCount = 0;

                        Logger.writeLog(string.Format("Too many failed polls, settings node {0} offline with level 0.", nodeId));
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
            }
            if (nodeCommunicationFailed != null)
            {
                nodeCommunicationFailed(nodeId, commandName);
            }

        }
    }
}
