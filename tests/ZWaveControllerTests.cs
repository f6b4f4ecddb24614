using System;
using System.Collections.Generic;
using System.IO;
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
    /// The Z-Wave controller on the stand-in stick. The SDK's controller manager is one static
    /// instance, so every Z-Wave test class belongs to this one collection.
    /// </summary>
    [CollectionDefinition("ZWave", DisableParallelization = true)]
    public class ZWaveCollection
    {
    }

    /// <summary>
    /// What every Z-Wave test class shares: a stick file written by the test, a controller connected to it,
    /// and the disconnect afterwards.
    /// </summary>
    [Collection("ZWave")]
    public abstract class ZWaveTestBase : IDisposable
    {
        /// <summary>
        /// One node per line: id, listening or sleeping, basic, generic and specific classes,
        /// supported command classes in hex, neighbour ids and a type name. Dimmer and Sensor list
        /// each other as neighbours.
        /// </summary>
        protected const string Dimmer = "node 2 listening basic=04 generic=11 specific=01 classes=20,26,72,86 neighbors=1,3 type=Multilevel Switch";
        protected const string Sensor = "node 3 sleeping basic=04 generic=21 specific=01 classes=31,80,84 neighbors=2 type=Sensor Multilevel";

        /// <summary>
        /// Every stick file written by StickFile, deleted in Dispose.
        /// </summary>
        readonly List<string> files = new List<string>();
        protected Controller controller;

        /// <summary>Writes a stick file for the test; each line is one line of the file.</summary>
        protected string StickFile(params string[] lines)
        {
            // A GUID in the name keeps the files of separate tests apart in the shared temp
            // folder.
            string path = Path.Combine(Path.GetTempPath(), "stick-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            files.Add(path);
            return path;
        }

        protected Controller Connect(params string[] lines)
        {
            controller = new Controller(StickFile(lines));
            // Tests read controller.devices and isConnected as soon as this returns.
            controller.connect(false, null);
            return controller;
        }

        /// <summary>The frames the stick sent, each as "node 2: 20 01 32".</summary>
        protected static string[] SentFrames() { return Stick.Sent.Select(f => f.ToString()).ToArray(); }

        /// <summary>
        /// First throws when no device has the id, which fails the test.
        /// </summary>
        protected ZNode Node(byte nodeId) { return controller.devices.First(d => d.nodeId == nodeId); }

        /// <summary>The host's store of per-node values.</summary>
        protected class DataStore : IDataAccessor
        {
            /// <summary>
            /// Keys join node and key as "nodeId/key", so node 2's "level" is stored under
            /// "2/level".
            /// </summary>
            readonly Dictionary<string, string> values = new Dictionary<string, string>();

            public void saveData(byte nodeId, string key, string value) { lock (values) values[nodeId + "/" + key] = value; }

            /// <summary>
            /// Returns null for a key never saved; it is virtual so that a test can override reads.
            /// </summary>
            public virtual string getData(byte nodeId, string key)
            {
                lock (values)
                    return values.TryGetValue(nodeId + "/" + key, out string value) ? value : null;
            }

            /// <summary>
            /// Turns a stored string back into bytes, one byte per character, with code page 1252.
            /// </summary>
            public byte[] Bytes(byte nodeId, string key) { return Encoding.GetEncoding(1252).GetBytes(getData(nodeId, key)); }
        }

        protected static IDeviceInfo Device(byte nodeId)
        {
            // Reads from the static ControllerManager's document model, because IDeviceInfo is the
            // type that getDeviceLevel, sendBinarySensorGet and one setWakeUpInterval overload
            // take.
            return ControllerManager.Instance.DocumentModel.Devices.First(d => d.Id == nodeId);
        }

        public void Dispose()
        {
            // controller is null when a test never called Connect or set it, hence the null check.
            controller?.disconnect();
            files.ForEach(File.Delete);
        }
    }

    public class ZWaveControllerTests : ZWaveTestBase
    {

        [Fact]
        public void ConnectListsDevicesAndTopologyThenDisconnects()
        {
            Connect("controller 1", Dimmer, Sensor);

            Assert.True(controller.isConnected);
            Assert.Equal(1, controller.id);
            // Node 1 is the controller itself, listed before the nodes of the file.
            Assert.Equal(new byte[] { 1, 2, 3 }, controller.devices.Select(d => d.nodeId));
            // The controller and the listening dimmer count as listening; the sleeping sensor does
            // not.
            Assert.Equal(new[] { true, true, false }, controller.devices.Select(d => d.IsListening));
            var topology = controller.getTopology();
            Assert.Equal(new byte[] { 1, 2, 3 }, topology.Select(t => t.nodeId));
            // Routing is a neighbour bit mask: node 2's neighbours 1 and 3 set bits 0 and 2,
            // giving 0x05.
            Assert.Equal(0x05, topology[1].routing[0]);

            controller.disconnect();
            Assert.False(controller.isConnected);

            controller.connect(false, null);                      // the same stick again
            var changed = new List<byte>();
            controller.onDeviceLevelChanged += n => changed.Add(n.nodeId);
            // The handler is added after reconnecting, so the event shows that incoming frames are
            // handled again on the second connection.
            Stick.Receive(3, 0x80, 0x03, 0x5A);
            Assert.Equal(new byte[] { 3 }, changed);
        }

        [Fact]
        public void ConnectToAMissingStickThrowsItsError()
        {
            string path = Path.Combine(Path.GetTempPath(), "no-such-stick.txt");
            // A path that was never written, so connect must fail.
            controller = new Controller(path);

            // ThrowsAny accepts any exception type; only the message is checked.
            var e = Assert.ThrowsAny<Exception>(() => controller.connect(false, null));
            Assert.Equal("No Z-Wave stick at " + path, e.Message);
            Assert.False(controller.isConnected);
        }

        [Fact]
        public void SwitchAndDimPutTheirFramesOnTheStick()
        {
            // The reply line makes the stick answer a 20 02 get to node 2 with 20 03 45, which
            // getDeviceLevel returns as 0x45.
            Connect("controller 1", Dimmer, "reply 2 20 02 -> 20 03 45");

            Assert.Equal(0x45, controller.getDeviceLevel(Device(2), QueuePriority.DefaultCommand));
            Assert.True(controller.setLevel(2, 50, QueuePriority.DefaultCommand));
            Assert.True(controller.sendMultiLevelSet(2, 30, QueuePriority.High));
            Assert.True(controller.sendMultiLevelGet(2, QueuePriority.Low));
            Assert.True(controller.sendMultiLevelStop(2, QueuePriority.DefaultCommand));
            Assert.True(controller.requestLevelUpdate(2, null, QueuePriority.DefaultCommand));

            // Frames appear in call order whatever priority was given. 50 goes out as 0x32 and 30
            // as 0x1E, and requestLevelUpdate sends the same 20 02 get as getDeviceLevel.
            Assert.Equal(new[] { "node 2: 20 02", "node 2: 20 01 32", "node 2: 26 01 1E", "node 2: 26 02", "node 2: 26 05", "node 2: 20 02" },
                SentFrames());
        }

        [Fact]
        public void LevelReportsSetTheLevelAndRaiseLevelReportedOnlyOnChange()
        {
            Connect("controller 1", Dimmer);
            var events = new List<DeviceEventArgs>();
            controller.onDeviceEvent += e => events.Add(e);
            ZNode node = controller.devices.First(d => d.nodeId == 2);

            // A 26 03 report and a 20 03 report both set node.level.
            Stick.Receive(2, 0x26, 0x03, 0x20);
            Assert.Equal(0x20, node.level);
            Stick.Receive(2, 0x20, 0x03, 0x40);
            Assert.Equal(0x40, node.level);
            // A repeat of the same level raises nothing, so only two events are recorded.
            Stick.Receive(2, 0x20, 0x03, 0x40);

            Assert.Equal(new object[] { 0x20, 0x40 }, events.Select(e => e.eventValue));
            Assert.All(events, e => { Assert.Equal(DeviceEventTypes.LevelReported, e.eventType); Assert.Equal(2, e.deviceId); });
        }
    }
}
