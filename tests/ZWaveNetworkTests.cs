/*
 * Drives the controller's network operations against the test stick: each test passes script lines
 * (the controller, nodes, nodes waiting to be included or excluded, and canned replies) to Connect
 * through ConnectWithStore, which also points the controller's dataAccessor at this class's
 * DataStore. The test then calls add, remove, cancel, node information, auto-configuration, heal,
 * reset or primary-role methods on the controller. Results are read back from return values, the
 * devices list, the include-status event, the stored node data, the frames sent to nodes and the
 * stick's log of requests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InControlZWaveController;
using SELNERIO.HA.DeviceController.Common;
using Xunit;
using Zensys.PCController.Controllers;
using Zensys.ZWave.Devices;
using ZWaveStick;

namespace Tests
{
    /// <summary>
    /// Network management on the stand-in stick: inclusion, exclusion, node information, auto-configuration,
    /// heal, reset and the primary role.
    /// </summary>
    public class ZWaveNetworkTests : ZWaveTestBase
    {
        /// <summary>
        /// Keeps every heal update as "message percent" so one assertion can check the whole
        /// sequence, percents included.
        /// </summary>
        class HealProgress : IHealNetworkStatusUpdates
        {
            public readonly List<string> Updates = new List<string>();
            public void statusUpdate(string message, int percent) { Updates.Add(message + " " + percent); }
        }

        /// <summary>
        /// xUnit builds a new test class instance per test, so each test starts with an empty
        /// store.
        /// </summary>
        readonly DataStore store = new DataStore();

        Controller ConnectWithStore(params string[] lines)
        {
            Connect(lines);
            // Assigned only after Connect returns, so the store serves the calls the test makes
            // from here on.
            controller.dataAccessor = store;
            return controller;
        }

        /// <summary>A binary switch waiting to be included, which answers the association and manufacturer requests.</summary>
        static string[] Includable(byte id)
        {
            return new[]
            {
                "include " + id + " listening basic=04 generic=10 specific=01 classes=25,5E,72 type=Binary Switch",
                "reply " + id + " 85 02 01 -> 85 03 01 05 00 01",
                "reply " + id + " 72 04 -> 72 05 00 63 49 52 30 31",
            };
        }

        [Fact]
        public void IncludeThreeWaysAddsTheNodesThenExcludeAndCancel()
        {
            // Script: controller 1, the dimmer (node 2), node 5 waiting to be excluded, and nodes
            // 5, 6 and 7 waiting to be included; each add call below takes the next waiting node
            // in order.
            ConnectWithStore(new[] { "controller 1", Dimmer, "exclude 5" }.Concat(Includable(5)).Concat(Includable(6)).Concat(Includable(7)).ToArray());
            var included = new List<string>();
            controller.onDeviceIncludeStatusChange += (id, status) => included.Add(id + " " + status);
            Assert.Equal(new byte[] { 1, 2 }, controller.devices.Select(d => d.nodeId));

            // The three add calls report their node differently: a bool, an out id (6) and a
            // nullable id (7).
            Assert.True(controller.addNode());
            Assert.True(controller.addNodeAlternate(out byte alternateId));
            Assert.Equal(6, alternateId);
            Assert.Equal((byte?)7, controller.addNodeNetworkWide());

            Assert.Equal(new[] { "5 STARTED", "6 STARTED", "7 STARTED" }, included);
            Assert.Equal(new byte[] { 1, 2, 5, 6, 7 }, controller.devices.Select(d => d.nodeId));
            Assert.Equal(new[] { "node 5: 85 01 01 01", "node 5: 85 02 01", "node 5: 72 04" }, Stick.Sent.Where(f => f.NodeId == 5).Select(f => f.ToString()));
            // The classes from node 7's include line are stored as raw bytes under
            // "supportedClasses".
            Assert.Equal(new byte[] { 0x25, 0x5E, 0x72 }, store.Bytes(7, "supportedClasses"));
            Assert.Equal(0x63, controller.devices.First(d => d.nodeId == 7).manufacturerId);
            Assert.Contains("NodeAddedProtocolDone", Stick.Log);

            // The "exclude 5" line lets the first removeNode succeed; with no further exclude line
            // the second one returns false and the device list stays as it is.
            Assert.True(controller.removeNode());
            Assert.Equal(new byte[] { 1, 2, 6, 7 }, controller.devices.Select(d => d.nodeId));
            Assert.False(controller.removeNode());

            Assert.True(controller.cancelCurrentOperation());
            Assert.True(controller.cancelAddOperation());
            Assert.True(controller.cancelRemoveOperation());
            // The last three log entries: cancelCurrentOperation and cancelRemoveOperation log a
            // stop of 4B, cancelAddOperation a stop of 4A.
            Assert.Equal(new[] { "StopRequest 4B", "StopRequest 4A", "StopRequest 4B" }, Stick.Log.Skip(Stick.Log.Length - 3));
        }

        [Fact]
        public void IncludeFailsWhenNoNodeWaitsAndLeavesTheQueueToExcludeAndSend()
        {
            // No include line is scripted, so every add call must fail; "exclude 3" removes the
            // sensor later.
            ConnectWithStore("controller 1", Dimmer, Sensor, "exclude 3");
            var included = new List<byte?>();
            controller.onDeviceIncludeStatusChange += (id, status) => included.Add(id);

            Assert.False(controller.addNode());
            Assert.False(controller.addNodeAlternate(out byte alternateId));
            // On failure the out id is left at 0 and the network-wide add returns null.
            Assert.Equal(0, alternateId);
            Assert.Null(controller.addNodeNetworkWide());
            Assert.Empty(included);
            Assert.Equal(new byte[] { 1, 2, 3 }, controller.devices.Select(d => d.nodeId));

            Assert.True(controller.removeNode());
            // A send after the exclusion still completes.
            Assert.True(controller.setLevel(2, 10, QueuePriority.DefaultCommand));
            Assert.Equal(new byte[] { 1, 2 }, controller.devices.Select(d => d.nodeId));
        }

        [Fact]
        public void NodeInformationAndSecureClassesAreReadAndStored()
        {
            ConnectWithStore("controller 1", "node 4 listening basic=04 generic=40 specific=03 classes=5E,72,86,98 type=Entry Control",
                "reply 4 98 02 -> 98 03 00 62 85 86 EF 20");
            var asked = new DeviceInfo(4);

            controller.sendNodeInfoRequest(asked);
            controller.abortNodeInfoRequest();
            controller.getNodeSupportedCommandClasses(asked);
            Stick.Flush();

            // sendNodeInfoRequest logs an execute of 60 for node 4, abortNodeInfoRequest a stop of
            // 60, and getNodeSupportedCommandClasses a node information request.
            Assert.Equal(new[] { "ExecuteRequest 60 04", "StopRequest 60", "RequestNodeInfo 4" }, Stick.Log);
            // The basic, generic and specific bytes and the class list come from node 4's script
            // line.
            Assert.Equal(new byte[] { 0x04, 0x40, 0x03 }, new[] { asked.Basic, asked.Generic, asked.Specific });
            Assert.Equal(new byte[] { 0x5E, 0x72, 0x86, 0x98 }, asked.SupportedCommandClasses);
            Assert.Equal(new[] { "node 4: 98 02" }, SentFrames());
            Assert.Equal(new byte[] { 0x62, 0x85, 0x86 }, store.Bytes(4, DeviceMetaDataKeys.SecurelySupportedCommandClasses.ToString()));

            // After a restart the node's classes are unknown: the first send loads the saved ones.
            store.saveData(4, "supportedClasses", Encoding.GetEncoding(1252).GetString(asked.SupportedCommandClasses));
            controller.disconnect();
            ConnectWithStore("controller 1", "node 4 listening basic=04 generic=40 specific=03 type=Entry Control");
            controller.setLevel(4, 0xFF, QueuePriority.DefaultCommand);
            Assert.Equal(new byte[] { 0x5E, 0x72, 0x86, 0x98 }, Device(4).SupportedCommandClasses);
            // The secure class 0x62 stored earlier is also known to the document model's class
            // store after the reconnect.
            Assert.True(ControllerManager.Instance.DocumentModel.Controller.CommandClassesStore.IsSupported(4, 0x62));
        }

        [Fact]
        public void NodeInformationOfANodeThatNeverAnswers()
        {
            // A dead node answers nothing, so the security request fails.
            ConnectWithStore("controller 1", "node 8 listening dead classes=20,98");
            var failed = new List<string>();
            controller.nodeCommunicationFailed += (id, command) => failed.Add(id + " " + command);
            var asked = new DeviceInfo(8);

            controller.getNodeSupportedCommandClasses(asked);
            // The request is sent once, raises nodeCommunicationFailed with the command's name,
            // and stores no secure classes.
            controller.getSecurityCommandClasses(8, null, QueuePriority.High);

            Assert.Empty(asked.SupportedCommandClasses);
            Assert.Equal(new[] { "node 8: 98 02" }, SentFrames());
            Assert.Equal(new[] { "8 COMMAND_CLASS_SECURITY.SECURITY_COMMANDS_SUPPORTED_GET" }, failed);
            Assert.Null(store.getData(8, DeviceMetaDataKeys.SecurelySupportedCommandClasses.ToString()));
        }

        [Fact]
        public void AutoConfigureASleepingSensorAssociatesSetsWakeUpAndRunsItsModelSteps()
        {
            ConnectWithStore("controller 1", "node 4 sleeping basic=04 generic=20 specific=01 classes=30,70,72,80,84,85 type=Sensor Binary",
                "reply 4 85 02 01 -> 85 03 01 05 00 01", "reply 4 72 04 -> 72 05 00 86 00 02 00 1D");

            CommandResult result = controller.autoConfigureDevice(4);

            Assert.True(result.success);
            // Carriage returns are stripped so the expected text needs only "\n" line breaks.
            Assert.Equal("Auto-configuration node 4\nAssociating device with main controller...\n.... Success!\n"
                + "Manufacturer Id is 134. Product Id is 29.\n"
                + "Configuring G2 Door/Windows Sensor (Aeon Labs)\nSetting wake up timer to 12 minutes...\n", result.message.Replace("\r", ""));
            // After the association and manufacturer frames the model steps send two wake-up
            // frames; the second carries 0x0002D0 = 720 seconds, the 12 minutes in the message.
            Assert.Equal(new[] { "node 4: 85 01 01 01", "node 4: 85 02 01", "node 4: 72 04", "node 4: 84 04 00 A8 C0 01", "node 4: 84 04 00 02 D0 01" },
                SentFrames());
        }

        [Fact]
        public void AutoConfigureToAssociateOnlyStopsAfterTheAssociationAndTellsItsFailure()
        {
            // This association answer ends without node 1, so the association fails.
            ConnectWithStore("controller 1", Dimmer, "reply 2 85 02 01 -> 85 03 01 05 00", "reply 2 72 04 -> 72 05 00 86 00 03 00 1B");

            CommandResult result = controller.autoConfigureDevice(2, true);

            Assert.Equal("Auto-configuration node 2\nAssociating device with main controller...\n.... Fail!\n", result.message.Replace("\r", ""));
            // With the second argument true the run stops after the association, so no
            // manufacturer get is sent.
            Assert.Equal(new[] { "node 2: 85 01 01 01", "node 2: 85 02 01" }, SentFrames());
        }

        [Fact]
        public void HealNetworkAndNodeRefreshTheTopology()
        {
            // Node 3 is dead and lists node 2 as its neighbor.
            ConnectWithStore("controller 1", Dimmer, "node 3 listening dead neighbors=2");
            var progress = new HealProgress();
            Assert.Equal(0x05, controller.getTopology()[1].routing[0]);

            Assert.True(controller.healNetwork(progress));

            // Percent is node position out of 3 nodes in integer steps: 1 → 33, 2 → 66, 3 → 100.
            Assert.Equal(new[] { "Starting heal process with 3 0", "Healing node 1 33", "Healing node 2 66", "Healing node 3 100", "Network heal complete. 100" }, progress.Updates);
            // Neighbor updates are requested only for nodes 2 and 3, not for the controller's node
            // 1.
            Assert.Equal(new[] { "RequestNodeNeighborUpdate 2", "RequestNodeNeighborUpdate 3" }, Stick.Log);
            Assert.Equal(0x01, controller.getTopology()[1].routing[0]);
            Assert.True(controller.healNode(2));
            // Healing the dead node 3 fails.
            Assert.False(controller.healNode(3));
        }

        [Fact]
        public void HardResetAndTransferOfThePrimaryRole()
        {
            // The waiting static controller (node 9) is what the primary-role transfer includes.
            ConnectWithStore("controller 1", Dimmer, Sensor, "include 9 listening basic=02 generic=02 specific=01 type=Static Controller");
            var included = new List<byte?>();
            controller.onDeviceIncludeStatusChange += (id, status) => included.Add(id);

            Assert.True(controller.transferPrimaryRole());
            Assert.Equal(new byte?[] { 9 }, included);
            Assert.Equal(new byte[] { 1, 2, 3, 9 }, ControllerManager.Instance.DocumentModel.Devices.Select(d => d.Id));

            Assert.True(controller.hardReset());
            // The transfer logs an add-node request and the hard reset a set-default request.
            Assert.Equal(new[] { "AddNodeToNetwork", "SetDefault" }, Stick.Log);
            // After the reset the document model keeps only the controller's own node.
            Assert.Equal(new byte[] { 1 }, ControllerManager.Instance.DocumentModel.Devices.Select(d => d.Id));
        }
    }
}
