/*
 * Configures Z-Wave nodes and manages the connection to the controller stick. autoConfigureDevice
 * associates a node with the controller and fills in missing manufacturer details. It then applies
 * settings chosen by manufacturer and product id (configuration parameters, associations, scene
 * buttons, wake-up intervals) and writes a readable report into a StringBuilder. The public
 * connect stores the network key, starts ControllerManager and runs the private connect, which
 * detects the device from controllerUri, sets it up and wires the HAL objects and event handlers;
 * it then rebuilds the topology collection that getTopology copies out. disconnect removes those
 * subscriptions and closes and disposes the controller held in ControllerManager.DocumentModel,
 * and the remaining handlers turn library events for inclusion, firmware update and aborted
 * commands into this class's own callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SELNERIO.HA.DeviceController.Common;
using System.Threading;
using Zensys.PCController;
using Zensys.PCController.Controllers;
using Zensys.PCController.Models;
using Zensys.ZWave;
using Zensys.ZWave.Devices;
using Zensys.ZWave.Enums;
using Zensys.ZWave.Events;
using IHAZensys.ZWave.CommandClasses;
using SELNERIO.Common;

using Zensys.ZWave.ZWaveHAL.Actions;
using Zensys.ZWave.ZWaveHAL;
using Zensys.Framework;

namespace InControlZWaveController
{
    public partial class Controller
    {
        /// <summary>
        /// Blocks the calling thread throughout: the association wait takes up to 10 s, the
        /// entry-control wait up to 20 s, and several device branches sleep between writes. Every
        /// return sets success = true, so step failures show up only as text in message, and
        /// callers must read it to learn what failed. With associateOnly the method returns right
        /// after the association step.
        /// </summary>
        public CommandResult autoConfigureDevice(byte nodeId, bool associateOnly)
        {
            var node = getNode(nodeId);
            // The controller's own node is looked up so that the stick can be recognised and
            // skipped below.
            var usbstickNode = getNode(controller.Id);

            var doAssociate = true;
            var meetsMinimumWaitTime = false;
            var sb = new StringBuilder(String.Format("Auto-configuration node {0}\r\n", node.nodeId));

            // Command-class and command discovery run before the stick check, so they also run
            // when nodeId is the stick's own id.
            getNodeSupportedCommandClasses(node.deviceInfo);

            getSupportedCommands(node.deviceInfo);

            if (usbstickNode.nodeId == node.nodeId)
            {
                return new CommandResult
                {
                    success = true,
                    message = "USB stick has been configured."
                };
            }

            // Some devices cannot auto report their group associations
            if (node.manufacturerId == Convert.ToInt32("0086", 16) && node.productId == Convert.ToInt32("0003", 16))
            {
                // The ids are parsed from hex strings: "0086" gives 0x86 (134) with "0003" giving
                // 3, and "0x11a" gives 282 with "0xb03" giving 2819, because Convert.ToInt32 with
                // base 16 accepts the 0x prefix. These pairs match the 0x86/0x03 and 0x11a/0xb03
                // branches of the switch below, which set up those devices with their own
                // association calls, so the generic group-1 step is skipped for them.
                doAssociate = false;
            }
            else if (node.manufacturerId == Convert.ToInt32("0x11a", 16) && node.productId == Convert.ToInt32("0xb03", 16))
            {
                doAssociate = false;
            }

            // Records whether both ids were already known on entry, before
            // populateManufactureDetails may fill them in. The 0x86/0x03 branch treats false as a
            // reason to add its go-back-to-sleep note to the report.
            if (node.manufacturerId != 0 && node.productId != 0)
            {
                meetsMinimumWaitTime = true;
            }

            if (doAssociate)
            {
                // ManualReset keeps the handle set once signalled, and the using block disposes it
                // as soon as the wait and check are done.
                using (EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
                {
                    sb.AppendLine("Associating device with main controller...");

                    // Adds the controller to association group 1 of the node, then asks for that
                    // group's members through a queue item that names association_report as the
                    // command meant to release the wait.
                    sendAssociation(node.nodeId, controller.Id, 1, null);
                    CommandQueueItem qItem = new CommandQueueItem();
                    qItem.waitTriggerCommandName = "association_report";
                    qItem.eventWaitHandle = waitHandle;
                    requestAssociations(node.nodeId, 1, qItem);
                    // Waits at most 10000 ms and ignores the return value. Success is judged only
                    // from associatedNodeIds below, so a report that arrives after the timeout
                    // still reads as Fail.
                    waitHandle.WaitOne(10000);
                    if (node.associatedNodeIds.Contains(controller.Id))
                    {
                        sb.AppendLine(".... Success!");
                    }
                    else
                    {
                        sb.AppendLine(".... Fail!");
                    }
                }

            }

            if (associateOnly)
            {
                // Only the association result and header are in the message at this point; no
                // manufacturer lookup or device settings have run.
                return new CommandResult { success = true, message = sb.ToString() };
            }

            // productId 0 means discovery left it unset, so it gets one retry through
            // populateManufactureDetails. If it is still 0, no product case in the switch can
            // match (none is 0), and only the wake-up and entry-control steps still apply.
            if (node.productId == 0)
            {
                populateManufactureDetails(node);
                if (node.productId == 0)
                {
                    sb.AppendFormat("Unable to retrieve manufacturer info from device. Performing basic configuration. NOTE: Please attempt a second auto-configure.");
                }
            }

            if (node.productId != 0)
            {
                sb.AppendFormat("Manufacturer Id is {0}. ", node.manufacturerId);
                sb.AppendFormat("Product Id is {0}.\r\n", node.productId);
            }

            // Nodes that are not always listening get a default wake-up interval pointing at the
            // controller. A device branch below may set a different value afterwards, as the 0x02
            // branch does with 900.
            if (!node.IsListening)
            {
                setWakeUpInterval(node.nodeId, 43200, controller.Id, null);
            }

            // Device-specific steps are keyed on manufacturer id, then product id, and ids without
            // a case get none of them. The Thread.Sleep calls space out successive commands to the
            // same node.
            switch(node.manufacturerId)
            {
                case 21076:
                    switch(node.productId)
                    {
                        case 34048:
                            // All eight associations are sent back to back without waiting or
                            // checking; only the scene calls that follow are paced.
                            sb.AppendFormat("Associating controller to button groups... \r\n");
                            sendAssociation(node.nodeId, controller.Id, 1, null);
                            sendAssociation(node.nodeId, controller.Id, 2, null);
                            sendAssociation(node.nodeId, controller.Id, 3, null);
                            sendAssociation(node.nodeId, controller.Id, 4, null);
                            sendAssociation(node.nodeId, controller.Id, 5, null);
                            sendAssociation(node.nodeId, controller.Id, 6, null);
                            sendAssociation(node.nodeId, controller.Id, 7, null);
                            sendAssociation(node.nodeId, controller.Id, 8, null);

                            sb.AppendFormat("Setting up scene buttons... \r\n");
                            // Button i is given scene i for i = 1..8, with a 400 ms pause after
                            // each call. Nothing is read back to confirm the settings.
                            setSceneControllerConfSet(node.nodeId, 1, 1);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 2, 2);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 3, 3);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 4, 4);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 5, 5);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 6, 6);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 7, 7);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 8, 8);
                            Thread.Sleep(400);
                            break;
                    }
                    break;
                case 0x10f:
                    switch(node.productId)
                    {
                        case 0x2001:
                            // For this product only association group 3 is pointed at the
                            // controller.
                            sendAssociation(node.nodeId, controller.Id, 3, null);
                            break;
                        case 0x1001:
                            // The first entry only gives the list its element type; Clear drops it,
                            // so only the three entries added after it are sent.
                            var setparams = new[] { new { paramNumber = (byte)1, size = 1, value = 1 } }.ToList();
                            setparams.Clear();
                            setparams.Add(new { paramNumber = (byte)30, size = 1, value = 0 });
                            setparams.Add(new { paramNumber = (byte)32, size = 1, value = 1 });
                            setparams.Add(new { paramNumber = (byte)33, size = 1, value = 0 });
                            foreach (var setparam in setparams)
                            {
                                // Writes parameter 30 = 0, 32 = 1 and 33 = 0, each one byte wide,
                                // with a 100 ms pause after each. No read-back checks them.
                                this.setConfigurationValue(node.nodeId, setparam.paramNumber, setparam.size, setparam.value);
                                Thread.Sleep(100);
                            }
                            break;
                    }
                    break;
                case 0x131:
                    switch (node.productId)
                    {
                        case 0x02:
                            break;
                    }
                    break;
                case 0x99:
                    switch (node.productId)
                    {
                        case 0x02:
                            break;
                    }
                    break;
                case 0x11a:
                    switch(node.productId)
                    {
                        case 0xb03:
                            // Same pattern as the 21076/34048 branch but with seven groups and
                            // seven scene buttons.
                            sb.AppendFormat("Associating controller to button groups... \r\n");
                            sendAssociation(node.nodeId, controller.Id, 1, null);
                            sendAssociation(node.nodeId, controller.Id, 2, null);
                            sendAssociation(node.nodeId, controller.Id, 3, null);
                            sendAssociation(node.nodeId, controller.Id, 4, null);
                            sendAssociation(node.nodeId, controller.Id, 5, null);
                            sendAssociation(node.nodeId, controller.Id, 6, null);
                            sendAssociation(node.nodeId, controller.Id, 7, null);

                            sb.AppendFormat("Setting up scene buttons... \r\n");
                            setSceneControllerConfSet(node.nodeId, 1, 1);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 2, 2);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 3, 3);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 4, 4);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 5, 5);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 6, 6);
                            Thread.Sleep(400);
                            setSceneControllerConfSet(node.nodeId, 7, 7);
                            Thread.Sleep(400);
                            break;
                    }
                    break;
                case 0x02:
                    switch(node.productId)
                    {
                        case 0x02:
                        case 0x03:
                            sb.AppendFormat("Wake up interval set to 15 minutes", node.manufacturerId);
                            // Overrides the default interval set earlier with 900, which the
                            // message calls 15 minutes.
                            setWakeUpInterval(node.nodeId, 900, controller.Id, null);
                            doAssociate = false;
                            break;
                    }
                    break;
                case 0x90:
                    switch (node.productId)
                    {
                        case 0x01:
                            sb.AppendLine("Configuring Lock (Kwikset)");
                            // Requests node info again from the controller and copies the existing
                            // Capability, Security and Reserved values onto it. Each reported
                            // command class is then stored under the node id in the controller's
                            // CommandClassesStore, and a null class list stores nothing.
                            var lockInfo = controller.RequestNodeInfo(node.nodeId);
                            lockInfo.Capability = node.deviceInfo.Capability;
                            lockInfo.Security = node.deviceInfo.Security;
                            lockInfo.Reserved = node.deviceInfo.Reserved;
                            if (lockInfo.SupportedCommandClasses != null)
                            {
                                foreach (byte commandClass in lockInfo.SupportedCommandClasses)
                                {
                                    controller.CommandClassesStore.Store(lockInfo.Id, commandClass);
                                }
                            }
                            break;
                    }
                    break;
                case 0x86:
                    switch (node.productId)
                    {
                        case 0x03:
                            // Collects every reason to tell the user to wake the device and run
                            // auto-configure again.
                            bool sleepWarning = false;

                            sb.AppendLine("Configuring Minimote (Aeon Labs)");
                            if (!meetsMinimumWaitTime)
                            {
                                sleepWarning = true;
                            }
                            else
                            {
                                sb.AppendLine("Enable scene functionality...");
                            }
                            // Parameters 241 to 248 are each set to 1 with one-byte writes. These
                            // calls return nothing that is checked, so only the association calls
                            // below and the unknown-id case can raise the warning.
                            setConfigurationValue(node.nodeId, 241, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 242, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 243, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 244, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 245, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 246, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 247, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 248, 1, 1);
                            Thread.Sleep(100);

                            // Eight calls pair the second argument 0, 20, 40 … 140 (steps of 20)
                            // with the last argument 0x01 … 0x08. Each false result sets
                            // sleepWarning, yet every call is still attempted.
                            var r = setAssociationCommandConfiguration(node.nodeId, 0, controller.Id, 3, 43, 1, 0x01);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            r = setAssociationCommandConfiguration(node.nodeId, 20, controller.Id, 3, 43, 1, 0x02);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            r = setAssociationCommandConfiguration(node.nodeId, 40, controller.Id, 3, 43, 1, 0x03);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            r = setAssociationCommandConfiguration(node.nodeId, 60, controller.Id, 3, 43, 1, 0x04);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            r = setAssociationCommandConfiguration(node.nodeId, 80, controller.Id, 3, 43, 1, 0x05);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            r = setAssociationCommandConfiguration(node.nodeId, 100, controller.Id, 3, 43, 1, 0x06);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            r = setAssociationCommandConfiguration(node.nodeId, 120, controller.Id, 3, 43, 1, 0x07);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            r = setAssociationCommandConfiguration(node.nodeId, 140, controller.Id, 3, 43, 1, 0x08);
                            if (!r)
                            {
                                sleepWarning = true;
                            }
                            Thread.Sleep(100);
                            // Parameter 250 receives the controller's own node id as its value,
                            // not a fixed flag.
                            setConfigurationValue(node.nodeId, 250, 1, controller.Id);

                            // The note appears if any association call failed or the ids were
                            // unknown on entry; otherwise the success text is written even though
                            // the parameter writes were never verified.
                            if (sleepWarning)
                            {
                                sb.AppendLine("");
                                sb.AppendLine("NOTE! Minimote went back to sleep prior to completion. Please wake the device and AUTO-CONFIGURE again to continue the process.");
                            }
                            else
                            {
                                sb.AppendLine("Configuration appears successful! Test using 'Remote control button' feature in scene setup.");
                            }
                            break;
                        case 0x16:
                            sb.AppendLine("Configuring Keyfob (Aeon Labs)");
                            sb.AppendLine("Enable scene functionality...");
                            // Write-then-verify: the value is sent and the send is waited for,
                            // then read back. Success needs both a successful read and an equal
                            // value, so a node that stops answering between the two reports Fail.
                            setConfigurationValueAndWaitForSend(node.nodeId, 250, 1, 1);
                            var r1 = getConfigurationValue(node.nodeId, 250);

                            if (r1.success && r1.paramIntValue == 1)
                            {
                                sb.AppendLine(".... success!");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail!");
                            }
                            break;
                        case 0x05:
                            sb.AppendLine("Configuring Multi-Sensor (Aeon Labs)");
                            sb.AppendLine("Auto-report sensor readings...");
                            // The bit string is converted once, and the same number is both
                            // written to parameter 101 (4 bytes) and compared with the read-back
                            // value.
                            var reportNums = BitHelper.getBitValueOfBinaryString("11100001");
                            setConfigurationValueAndWaitForSend(node.nodeId, 101, 4, reportNums);
                            var r2 = getConfigurationValue(node.nodeId, 101);

                            if (r2.success && r2.paramIntValue == reportNums)
                            {
                                sb.AppendLine(".... success! (Receiving Humidity, Luminosity and Temp)");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail!");
                            }
                            break;
                        case 0x1d:
                            sb.AppendLine("Configuring G2 Door/Windows Sensor (Aeon Labs)");
                            sb.AppendLine("Setting wake up timer to 12 minutes...");
                            // Uses another setWakeUpInterval overload that takes the minute count,
                            // the controller and the device info instead of a node id.
                            setWakeUpInterval(12, controller, node.deviceInfo);
                            break;
                        case 0x60:
                            // Three writes without read-back: 101 = 14 (4 bytes), 90 = 1 (1 byte)
                            // and 111 = 90 (4 bytes), each followed by a 100 ms pause.
                            setConfigurationValue(node.nodeId, 101, 4, 14);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 90, 1, 1);
                            Thread.Sleep(100);
                            setConfigurationValue(node.nodeId, 111, 4, 90);
                            Thread.Sleep(100);
                            break;
                        case 0x1b:
                            sb.AppendLine("Configuring Micro Switch (Aeon Labs)");
                            sb.AppendLine("Auto-report status changes...");

                            // Parameter 80 is set to 2 in one byte and verified by reading it
                            // back.
                            setConfigurationValueAndWaitForSend(node.nodeId, 80, 1, 2);
                            var r4 = getConfigurationValue(node.nodeId, 80);

                            if (r4.success && r4.paramIntValue == 2)
                            {
                                sb.AppendLine(".... success! (you can safely increase POLL TIME)");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail!");
                            }
                            break;
                        case 0x06:
                        case 0x11:
                        case 0x12:
                        case 0x13:
                            sb.AppendLine("Configuring Smart Energy Micro Switch (Aeon Labs)");
                            sb.AppendLine("Auto-report status changes...");

                            // Five independent write/verify steps follow on parameters 80, 90, 91,
                            // 101 and 111. A failure is only noted and the later steps still run,
                            // and r5 is reused for every read-back.
                            setConfigurationValueAndWaitForSend(node.nodeId, 80, 1, 2);
                            var r5 = getConfigurationValue(node.nodeId, 80);

                            if (r5.success && r5.paramIntValue == 2)
                            {
                                sb.AppendLine(".... success! (you can safely increase POLL TIME)");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail!");
                            }

                            sb.AppendLine("Enable reporting for energy changes...");
                            setConfigurationValueAndWaitForSend(node.nodeId, 90, 1, 1);
                            r5 = getConfigurationValue(node.nodeId, 90);

                            if (r5.success && r5.paramIntValue == 1)
                            {
                                sb.AppendLine(".... success!");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail!");
                            }

                            sb.AppendLine("Set WATT trigger to 10...");
                            // The watt trigger is written as a two-byte value of 10 and must read
                            // back as exactly 10.
                            setConfigurationValueAndWaitForSend(node.nodeId, 91, 2, 10);
                            r5 = getConfigurationValue(node.nodeId, 91);

                            if (r5.success && r5.paramIntValue == 10)
                            {
                                sb.AppendLine(".... success!");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail! Unable to configure watt report trigger.");
                            }

                            // As in the multi-sensor branch, this converted value is both written
                            // to parameter 101 and used for the comparison.
                            var wattreportTypes = BitHelper.getBitValueOfBinaryString("00001110");

                            sb.AppendLine("Set report types...");
                            setConfigurationValueAndWaitForSend(node.nodeId, 101, 4, wattreportTypes);
                            r5 = getConfigurationValue(node.nodeId, 101);

                            if (r5.success && r5.paramIntValue == wattreportTypes)
                            {
                                sb.AppendLine(".... success!");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail!");
                            }

                            sb.AppendLine("Set report interval to 30 seconds...");
                            // Parameter 111 is set to 30 in four bytes, matching the 30-second
                            // text above.
                            setConfigurationValueAndWaitForSend(node.nodeId, 111, 4, 30);
                            r5 = getConfigurationValue(node.nodeId, 111);

                            if (r5.success && r5.paramIntValue == 30)
                            {
                                sb.AppendLine(".... success!");
                            }
                            else
                            {
                                sb.AppendLine(".... Fail!");
                            }
                            break;
                    }
                    break;
            }

            // Matched case-insensitively on the device type text, so this runs for any
            // manufacturer that passed the steps above. Type must not be null here or ToLower
            // throws.
            if (node.deviceInfo.Type.ToLower().Contains("entry control"))
            {
                sb.AppendLine("Auto-configuring Access Control event notifications...");

                // EventWaitHandle still blocks the thread even when called via BeginInvoke.
                // We make sure that a different server thread is captive here so that the main thread isn't locked down
                using (EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
                {
                    CommandQueueItem qItem = new CommandQueueItem();
                    qItem.eventWaitHandle = waitHandle;
                    // The started task is never awaited, and its exceptions are not observed here.
                    // The message depends only on whether the queue item's handle is set within
                    // 20000 ms.
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            sendNotificationSet(node.nodeId, 6, true, qItem);
                        });

                    if (waitHandle.WaitOne(1000 * 20))
                        sb.AppendLine("Successfully subscribed to event notifications.");
                    else
                        sb.AppendLine("Event notification configuration failed. Node did not respond or is asleep.");
                }
            }

            // Reaching this point means every applicable step was attempted, not that each step
            // succeeded.
            return new CommandResult
            {
                success = true,
                message = sb.ToString()
            };
        }

        /// <summary>
        /// Rebuilds the topology collection from scratch between BeginUpdate and EndUpdate. With no
        /// controller present, the existing items are left untouched.
        /// </summary>
        void reloadTopology()
        {
            if (ControllerManager.DocumentModel.Controller != null)
            {
                //Re-read topology info
                //Update the topology map item collection
                ControllerManager.DocumentModel.TopologyMapItemCollection.BeginUpdate();

                //Clean the old items
                ControllerManager.DocumentModel.TopologyMapItemCollection.Clear();

                //Add newly created TopologyMapItems to the collection
                foreach (Zensys.ZWave.Devices.IDeviceInfo device in ControllerManager.DocumentModel.Controller.IncludedNodes)
                {
                    // Routing info is requested for each included node, with both trailing
                    // arguments set to 0.
                    byte[] routingInfo = ControllerManager.DocumentModel.Controller.GetRoutingInfo(device.Id, 0, 0);
                    ControllerManager.DocumentModel.TopologyMapItemCollection.Add(new Zensys.PCController.Models.TopologyMapItem(device, routingInfo, ControllerManager.XmlDataManager));
                }

                ControllerManager.DocumentModel.TopologyMapItemCollection.EndUpdate();
            }
        }

        /// <summary>
        /// Copies the cached collection built by reloadTopology into the common type, keeping only
        /// each node id and its routing bytes. It sends nothing to the network, so the result is
        /// only as current as the last rebuild and is empty when the collection is.
        /// </summary>
        public List<SELNERIO.HA.DeviceController.Common.TopologyMapItem> getTopology()
        {
            var items = new List<SELNERIO.HA.DeviceController.Common.TopologyMapItem>();

            foreach (Zensys.PCController.Models.TopologyMapItem t in ControllerManager.DocumentModel.TopologyMapItemCollection)
            {
                items.Add(new SELNERIO.HA.DeviceController.Common.TopologyMapItem(t.Device.Id, t.DeviceRoutingInfo));
            }

            return items;
        }

        /// <summary>
        /// networkKey is stored first because the private connect passes it to SetUpController. Any
        /// failure stops ControllerManager and rethrows, so a failed call leaves the manager
        /// stopped, and reloadTopology runs only after the private connect returned normally.
        /// </summary>
        public void connect(bool retryConnection, String networkKey)
        {
            this.networkKey = networkKey;

            try
            {
                ControllerManager.Start(null);
                connect();

                reloadTopology();
            }
            catch (Exception e)
            {
                ControllerManager.stop();
                throw e;
            }
        }

        /// <summary>
        /// True only while the private connect runs; its finally block resets the flag even when
        /// connecting throws.
        /// </summary>
        public bool isConnecting { get; set; }
        /// <summary>
        /// Never throws. Each group of unsubscriptions has its own empty catch so that one failure
        /// cannot keep the controller from closing, and the outer catch swallows whatever remains.
        /// With no controller it does nothing at all.
        /// </summary>
        public void disconnect()
        {
            try
            {
                if (ControllerManager.DocumentModel.Controller != null)
                {
                    try
                    {
                        controller.NodeStatusChanged -= controller_NodeStatusChanged;
                    }
                    catch
                    {
                    }

                    try
                    {
                        Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.FirmwareMetaDataErrorReceived -= ControllerHAL_FirmwareMetaDataErrorReceived;
                        Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.FirmwareMetaDataUpdateProgressChanged -= ControllerHAL_FirmwareMetaDataUpdateProgressChanged;
                        Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.FirmwareMetaDataUpdateCompleted -= ControllerHAL_FirmwareMetaDataUpdateCompleted;
                        CommandClassHAL.onCommandAborted -= this.CommandClassHAL_onCommandAborted;
                        CustomLoader.Instance.OnProcessApplicationCommandHandler -= Instance_OnProcessApplicationCommandHandler;
                    }
                    catch
                    {
                    }

                    // Leaves DocumentModel.Controller null, which reloadTopology and disconnect
                    // both read as not connected.
                    ControllerManager.DocumentModel.Controller.Close();
                    ControllerManager.DocumentModel.Controller.Dispose();
                    ControllerManager.DocumentModel.Controller = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each call adds one subscription to each handler below, and each disconnect removes one.
        /// </summary>
        private void connect()
        {
            IController device = null;

            isConnecting = true;

            try
            {
                // Any existing controller is closed, disposed and cleared before detection, so a
                // reconnect starts from no device.
                ControllerManager.Actions.CommonActions.FinalizeEntryPointHAL();

                if (ControllerManager.DocumentModel.Controller != null)
                {
                    ControllerManager.DocumentModel.Controller.Close();
                    ControllerManager.DocumentModel.Controller.Dispose();
                    ControllerManager.DocumentModel.Controller = null;
                }

                // The handler captures errorMessage and device. DetectDevice fills errorMessage
                // through its out parameter, and that text becomes the exception message when no
                // device is found.
                string errorMessage = "";
                ControllerManager.DoAction(new EventHandler((object sender, EventArgs args) =>
                {
                    try
                    {
                        if (ControllerManager.DocumentModel.Controller != null)
                        {
                            ControllerManager.DocumentModel.Controller.Close();
                        }

                        if (controllerUri != null && !string.IsNullOrEmpty(controllerUri) && controllerUri.Contains("socket:///"))
                        {
                            device = ControllerManager.Actions.CommonActions.DetectDevice(controllerUri, true, out errorMessage);
                        }
                        else if (controllerUri != null)
                        {
                            device = ControllerManager.Actions.CommonActions.DetectDevice(controllerUri, false, out errorMessage);
                        }

                        if (device == null)
                        {
                            throw new UnauthorizedAccessException(errorMessage);
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }), null, "", false, (byte)0);

                // device is read after DoAction returns and is non-null only if detection
                // succeeded by then. Setup errors are swallowed, so connect goes on to the HAL
                // wiring even when setup failed.
                if (device != null)
                {
                    try
                    {
                        ControllerManager.DocumentModel.SetUpController(device);
                        ControllerManager.Actions.CommonActions.SetUpController(networkKey);
                    }
                    catch(Exception)
                    {
                    }
                }


                // Initialize CommandClassHAL object
                CommandClassHAL = CustomLoader.CommandClassViewActions;
                // Both HAL objects get the same log, exception and XML managers and add queue
                // commands through ControllerManager; only NodesHAL also gets the execute
                // callback.
                CommandClassHAL.Initialize(ControllerManager.LogManager, ControllerManager.ExceptionManager, ControllerManager.XmlDataManager);
                CommandClassHAL.AddQueueCommandCallback = ControllerManager.AddQueueCommand;
                CommandClassHAL.onCommandAborted += this.CommandClassHAL_onCommandAborted;

                // Initialize NodesHAL object
                NodesHAL = CustomLoader.NodesViewActions;
                NodesHAL.Initialize(ControllerManager.LogManager, ControllerManager.ExceptionManager, ControllerManager.XmlDataManager);
                NodesHAL.AddQueueCommandCallback = ControllerManager.AddQueueCommand;
                NodesHAL.ExecuteQueueCommandCallback = ControllerManager.ExecuteQueueCommand;

                // Handlers are attached on every connect and detached in disconnect, except
                // communicationFailed, which goes with the controller that disconnect disposes.
                ControllerManager.DocumentModel.Controller.communicationFailed += Controller_communicationFailed;

                // These three firmware handlers feed onFirmwareStatusChange, tagged with
                // firmwareUpdatingNodeId.
                Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.FirmwareMetaDataErrorReceived += ControllerHAL_FirmwareMetaDataErrorReceived;
                Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.FirmwareMetaDataUpdateProgressChanged += ControllerHAL_FirmwareMetaDataUpdateProgressChanged;
                Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.FirmwareMetaDataUpdateCompleted += ControllerHAL_FirmwareMetaDataUpdateCompleted;

                CustomLoader.Instance.OnProcessApplicationCommandHandler += Instance_OnProcessApplicationCommandHandler;

                // Records when this connection was made and the port name in use at that moment.
                controllerConnectionStarted = DateTime.Now;
                originalComPortDeviceName = getComName();

                // Subscribed last, after the controller and HAL objects are in place; disconnect
                // removes it first.
                controller.NodeStatusChanged += controller_NodeStatusChanged;
            }
            finally
            {
                isConnecting = false;
            }
        }

        #region Sigma Inclusion Security Mode Fix
        /// <summary>
        /// Forwards only CONTROLLER_COMMAND events with status
        /// NODE_INCLUDE_STATIC_UPDATE_CONTROLLER_DONE, reported as InclusionStatus.STARTED for the
        /// event's source node. Every other command type or status is ignored.
        /// </summary>
        void controller_NodeStatusChanged(NodeStatusChangedEventArgs args)
        {
            //Intercept 0x02's CMD_DONE response and fire our event here 
            if (args.CommandType == CommandTypes.CONTROLLER_COMMAND)
            {
                switch (args.Status)
                {
                    case NodeStatuses.NODE_INCLUDE_STATIC_UPDATE_CONTROLLER_DONE:
                        if (onDeviceIncludeStatusChange != null)
                        {
                            onDeviceIncludeStatusChange.Invoke(args.SourceNodeId, InclusionStatus.STARTED);
                        }

                        break;
                }
            }
        }
        #endregion

        #region Handler for 0x02->0xEF->FIRMWARE_META_DATA_RD_END_NOTIFY (Condition 4)
        /// <summary>
        /// A Status of 1 is reported as ERROR at 0 percent and also logged; any other status is
        /// reported as COMPLETE at 100 percent. Both pass the library's message through unchanged.
        /// </summary>
        private void ControllerHAL_FirmwareMetaDataUpdateCompleted(object sender, FirmwareMDUpdateCompletedEventArgs e)
        {
            if (onFirmwareStatusChange != null)
            {
                if (e.Status == 1)
                {
                    Logger.writeLog("Error updating firmware: " + e.Message);
                    onFirmwareStatusChange.Invoke(firmwareUpdatingNodeId, FirmwareStatus.ERROR, 0.0, e.Message);
                }
                else
                {
                    onFirmwareStatusChange.Invoke(firmwareUpdatingNodeId, FirmwareStatus.COMPLETE, 100.0, e.Message);
                }
            }

            // Cleared whether or not a listener exists, so any firmware event that arrives after
            // completion is reported for node 0.
            firmwareUpdatingNodeId = 0;
        }
        #endregion

        #region Handler for 0x02->0xEF->FIRMWARE_META_DATA_RD_DATA (Condition 3)
        /// <summary>
        /// Current is cast to double before dividing, so the division is floating-point: Current 50
        /// of Maximum 200 gives 25.0. A Maximum of 0 yields infinity or NaN rather than an
        /// exception.
        /// </summary>
        private void ControllerHAL_FirmwareMetaDataUpdateProgressChanged(object sender, FirmwareMDUpdateProgressChangedEventArgs e)
        {
            if (onFirmwareStatusChange != null)
            {
                onFirmwareStatusChange.Invoke(firmwareUpdatingNodeId, FirmwareStatus.IN_PROGRESS, (((double)e.Current / e.Maximum) * 100), "");
            }
        }
        #endregion

        #region Handler for 0x02->0xEF->FIRMWARE_META_DATA_RD_RPRT (Condition 2)
        /// <summary>
        /// Reports ERROR at 0 percent but, unlike the completion handler, leaves
        /// firmwareUpdatingNodeId set.
        /// </summary>
        private void ControllerHAL_FirmwareMetaDataErrorReceived(object sender, FirmwareMetaDataErrorReceivedEventArgs e)
        {
            if (onFirmwareStatusChange != null)
            {
                onFirmwareStatusChange.Invoke(firmwareUpdatingNodeId, FirmwareStatus.ERROR, 0.0, e.Message);
            }
        }
        #endregion

        /// <summary>
        /// The node is looked up only when a listener exists, and every aborted command is reported
        /// with the same fixed text.
        /// </summary>
        private void CommandClassHAL_onCommandAborted(byte nodeId)
        {
            if (onDeviceError != null)
            {
                ZNode node = getNode(nodeId);
                onDeviceError.Invoke(node, "Command was aborted");
            }
        }
    }
}
