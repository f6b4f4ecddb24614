/*
 * Feeds frames from nodes into the controller through Stick.Receive and checks what they leave
 * behind: reports under their keys in each ZNode's ccReports, the node's level, the report-change
 * and device events that Listen records, and any frames the controller sends back. Other tests
 * read manufacturer and firmware details, send a firmware image written by HexFile, poll each kind
 * of node, and follow the command queue. For queue order, DataAccessor's Gate closes store reads
 * so the queue worker can be held at a known point while more commands are queued. Held commands,
 * audit logging and the failed-send count that marks a node offline are checked the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using InControlZWaveController;
using InControlZWaveController.CommandClassReports;
using SELNERIO.HA.DeviceController.Common;
using Xunit;
using ZWaveStick;

namespace Tests
{
    /// <summary>
    /// Incoming reports to node state and events, manufacturer and firmware details, firmware update,
    /// polling and the command queue: frames that nodes send through the stand-in stick.
    /// </summary>
    public class ZWaveReportTests : ZWaveTestBase
    {
        /// <summary>
        /// Shared node lines: the class lists and types decide the node objects the tests cast to
        /// (ThermostatZNode for node 4, EntryControlZNode for node 5).
        /// </summary>
        const string Thermostat = "node 4 listening generic=08 specific=06 classes=20,31,40,42,43,44,45 type=Thermostat";
        const string Lock = "node 5 listening generic=40 specific=03 classes=20,62,63,71,80 type=Entry Control";
        const string Meter = "node 6 listening generic=10 specific=01 classes=25,32,60 type=Switch Binary";

        /// <summary>The host's store, whose reads can be held.</summary>
        class DataAccessor : DataStore
        {
            /// <summary>While reset, a read waits for it (the queue worker asks this before each send to a sleeping node).</summary>
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            /// <summary>
            /// Set on every read, before the gate is waited on, so a test can tell that the worker
            /// has reached a read even while the gate is closed.
            /// </summary>
            public readonly ManualResetEventSlim Asked = new ManualResetEventSlim(false);
            public override string getData(byte nodeId, string key)
            {
                Asked.Set();
                // Blocks the reading thread, normally the queue worker, until a test sets Gate
                // again.
                Gate.Wait();
                return base.getData(nodeId, key);
            }
        }

        readonly DataAccessor data = new DataAccessor();
        readonly List<string> changes = new List<string>();
        readonly List<DeviceEventArgs> events = new List<DeviceEventArgs>();

        /// <summary>Connects and records the report events (key of each new report) and the device events.</summary>
        Controller Listen(params string[] lines)
        {
            Connect(lines);
            controller.dataAccessor = data;
            controller.onDeviceCCReportChanged += (node, report, key) => changes.Add(node.nodeId + ":" + key);
            controller.onDeviceEvent += e => events.Add(e);
            return controller;
        }

        /// <summary>
        /// Meter and alarm reports are stored as SensorMultiLevelReport too, so this one cast reads
        /// them all.
        /// </summary>
        static int Value(ZNode node, string key) { return ((SensorMultiLevelReport)node.ccReports[key]).precisionScaleValue.val; }

        [Fact]
        public void SensorMeterBatteryAndAlarmReportsAddTheirReports()
        {
            Listen("controller 1", Meter);
            var levelChanged = new List<string>();
            controller.onDeviceLevelChanged += n => levelChanged.Add(n.nodeId + " " + n.ccReports.Count);

            // 0x2A = 001 01 010: precision 1, scale 1, size 2; the two bytes FF D3 are -45, which
            // is -4.5 at precision 1.
            Stick.Receive(6, 0x31, 0x05, 0x01, 0x2A, 0xFF, 0xD3);                        // temperature -4.5 °F, size 2, precision 1
            Stick.Receive(6, 0x32, 0x02, 0x21, 0x64, 0x00, 0x00, 0x03, 0xE8, 0x00, 0x3C);  // v3 electric 1.000 kWh
            Stick.Receive(6, 0x32, 0x02, 0x21, 0x64, 0x00, 0x00, 0x07, 0xD0, 0x00, 0x3C);  // the same meter again: updated in place
            Stick.Receive(6, 0x80, 0x03, 0x5A);
            Stick.Receive(6, 0x9C, 0x02, 0x00, 0x01, 0xFF, 0x00, 0x00);                    // smoke alarm on
            Stick.Receive(6, 0x71, 0x05, 0x00, 0x00, 0x00, 0xFF, 0x07, 0x08, 0x00);        // home security, motion

            ZNode node = Node(6);
            var temperature = (SensorMultiLevelReport)node.ccReports["SENSOR_MULTILEVEL_REPORT_Temperature (version 1)"];
            Assert.Equal(new object[] { -45, 1, 1 }, new object[] { temperature.precisionScaleValue.val, temperature.precisionScaleValue.precision, temperature.precisionScaleValue.scale });
            var meter = (SensorMultiLevelReport)node.ccReports["METER_REPORT1_Electric_0"];
            Assert.Equal(new object[] { "Electric", 2000, 3 }, new object[] { meter.sensorType, meter.precisionScaleValue.val, meter.precisionScaleValue.precision });
            Assert.Equal(90, ((BatteryReport)node.ccReports["BATTERY_REPORT"]).batteryLevelPercent);
            Assert.Equal(255, Value(node, "SENSOR_ALARM_REPORT_Smoke Alarm_0"));
            // One 0x71 frame long enough for both decodes reaches the handler as an ALARM_REPORT (v2) and as a
            // NOTIFICATION_REPORT (v3): each keeps its own report.
            Assert.Equal(255, Value(node, "ALARM_REPORT_Home Security_0"));
            // Both the value and its display form come from the frame's event byte 0x08.
            Assert.Equal(new object[] { 8.0, "08" }, new object[] { node.ccReports["Home Security"].val, node.ccReports["Home Security"].displayValue });
            Assert.Equal(new[] { "6:SENSOR_MULTILEVEL_REPORT_Temperature (version 1)", "6:METER_REPORT1_Electric_0", "6:BATTERY_REPORT",
                "6:SENSOR_ALARM_REPORT_Smoke Alarm_0", "6:ALARM_REPORT_Home Security_0" }, changes);
            // The report count goes 1, 2, 2 because the repeated meter report replaces the first
            // one; later reports raise more changes, so only three are taken.
            Assert.Equal(new[] { "6 1", "6 2", "6 2" }, levelChanged.Take(3));
            // None of these reports raises a device event.
            Assert.Empty(events);
        }

        [Fact]
        public void LockAlarmAndAccessControlNotificationSetTheLockAndUserReports()
        {
            Listen("controller 1", Lock);
            ZNode node = Node(5);

            // Event 06 with user 3 sets user_code_entry to 3 and clears user_lock_entry; the level
            // stays 0.
            Stick.Receive(5, 0x71, 0x05, 0x00, 0x00, 0x00, 0xFF, 0x06, 0x06, 0x01, 0x03);   // keypad unlock by user 3
            Assert.Equal(0, node.level);
            Assert.Equal(new object[] { 3.0, 0.0 }, new object[] { node.ccReports["user_code_entry"].val, node.ccReports["user_lock_entry"].val });

            // The short v1 form sets the lock's level to 255.
            Stick.Receive(5, 0x71, 0x05, 0x15, 0x01);                                        // v1 alarm: locked
            Assert.Equal(255, node.level);
            // Event 05 with user 4 does the reverse of event 06, and its event byte becomes the
            // display value "05".
            Stick.Receive(5, 0x71, 0x05, 0x00, 0x00, 0x00, 0xFF, 0x06, 0x05, 0x01, 0x04);   // keypad lock by user 4
            Assert.Equal(new object[] { 0.0, 4.0 }, new object[] { node.ccReports["user_code_entry"].val, node.ccReports["user_lock_entry"].val });
            Assert.Equal("05", node.ccReports["Access Control"].displayValue);
        }

        [Fact]
        public void LevelCarryingReportsSetTheLevelAndRaiseTheirEvent()
        {
            Listen("controller 1", Meter, Lock, "node 7 listening generic=40 specific=07 classes=66 type=Entry Control",
                "node 8 sleeping generic=20 specific=01 classes=30,80,84 type=Sensor Binary");

            // The first three frames each raise LevelReported with their value byte: 0xFF = 255,
            // 0x00 = 0 and 0x63 = 99.
            Stick.Receive(6, 0x25, 0x03, 0xFF);
            Stick.Receive(6, 0x28, 0x03, 0x00);
            Stick.Receive(6, 0x20, 0x01, 0x63);
            Stick.Receive(6, 0x26, 0x01, 0x63);                  // same level: no event
            Stick.Receive(8, 0x30, 0x03, 0xFF, 0x0A);            // door/window open
            Stick.Receive(7, 0x66, 0x03, 0xFE);                  // barrier opening
            // The door lock report raises DoorStatusReported with 0xFF and sets node 5's level to
            // 255.
            Stick.Receive(5, 0x62, 0x03, 0xFF, 0x00, 0x00, 0xFE, 0xFE);

            Assert.Equal(new[] { "6 LevelReported 255", "6 LevelReported 0", "6 LevelReported 99", "8 LevelReported 255",
                "7 LevelChanged 254", "5 DoorStatusReported 255" }, events.Select(e => e.deviceId + " " + e.eventType + " " + e.eventValue));
            // Node 6 ends at 99 from the last two frames; node 7's barrier report sets 254 and
            // raises LevelChanged rather than LevelReported.
            Assert.Equal(new byte[] { 99, 255, 254, 255 }, new[] { Node(6).level, Node(8).level, Node(7).level, Node(5).level });
            Assert.Equal("FF", Node(8).ccReports["Door/Window"].displayValue);
            Assert.Equal("Opening", Node(7).ccReports["barrierState"].displayValue);
        }

        [Fact]
        public void SceneReportsRaiseSceneActivatedAndTheDeviceEvent()
        {
            Listen("controller 1", Dimmer);
            // The last byte is the scene number; the device event is raised with no scene handler
            // attached.
            Stick.Receive(2, 0x5B, 0x03, 0x01, 0x00, 0x02);      // central scene 2, key pressed
            Assert.Equal(new[] { "2 SceneActivated 2" }, events.Select(e => e.deviceId + " " + e.eventType + " " + e.eventValue));

            var scenes = new List<string>();
            controller.onSceneActivated += (node, scene) => scenes.Add(node.nodeId + " " + scene);
            // Scene 3 from a central scene frame; the 2B frame below adds scene 7 to
            // onSceneActivated without a device event, so the count stays 2.
            Stick.Receive(2, 0x5B, 0x03, 0x02, 0x00, 0x03);
            Stick.Receive(2, 0x2B, 0x01, 0x07, 0x00);            // scene activation 7
            Assert.Equal(new[] { "2 3", "2 7" }, scenes);
            Assert.Equal(2, events.Count);
        }

        [Fact]
        public void ThermostatReportsSetItsSetpointsModesAndStates()
        {
            Listen("controller 1", Thermostat, "node 7 listening generic=08 specific=06 classes=31,43 type=Thermostat General V2");
            var node = (ThermostatZNode)Node(4);

            // Byte 0x04 sets bit 2 (Cooling1); byte 0x40 sets bit 14, which adds no setpoint. The
            // list is stored as "|"-prefixed names under "setpoints".
            Stick.Receive(4, 0x43, 0x05, 0x04, 0x40);            // cooling 1 and bit 14 (away cooling, which has no case)
            Assert.Equal(new[] { ThermostatZNodeSetPointTypes.Cooling1 }, node.setpoints.Keys.ToArray());
            Assert.Equal("|Cooling1", data.getData(4, "setpoints"));

            // 0x21 = 001 00 001: precision 1, scale 0, size 1; 0xC9 = -55, so -5.5.
            Stick.Receive(4, 0x43, 0x03, 0x02, 0x21, 0xC9);          // cooling 1: -5.5 °C, size 1
            Stick.Receive(4, 0x42, 0x03, 0x01);
            Stick.Receive(4, 0x44, 0x03, 0x01);
            Stick.Receive(4, 0x45, 0x03, 0x02);
            Stick.Receive(4, 0x40, 0x03, 0x01);

            PrecisionScaleValue cooling = node.setpoints[ThermostatZNodeSetPointTypes.Cooling1].precisionScaleValue;
            Assert.Equal(new object[] { -55, 1, 0 }, new object[] { cooling.val, cooling.precision, cooling.scale });
            // The mode, fan and state reports change fields of the node but add no report keys, so
            // only the setpoint is listed.
            Assert.Equal(new[] { "4:THERMOSTAT_SETPOINT_REPORT_Cooling1" }, changes);
            Assert.Equal(ThermostatZNodeOperatingStates.Heating, node.operatingState);
            Assert.Equal(ThermostatZNodeFanMode.OnLow, node.fanMode);
            Assert.Equal(TheremostatZNodeFanState.RunningHigh, node.fanState);
            Assert.Equal(ThermostatZNodeSystemMode.Heat, node.operatingMode);

            Stick.Receive(7, 0x43, 0x05, 0x02);                  // heating 1, from a node not made a thermostat at connect
            Assert.Equal(new[] { ThermostatZNodeSetPointTypes.Heating1 }, Assert.IsType<ThermostatZNode>(Node(7)).setpoints.Keys.ToArray());

            Stick.Receive(4, 0x31, 0x05, 0x01, 0x2A, 0xFF, 0xD3);   // temperature -4.5 °F
            System.Threading.Tasks.Task<double> read;
            lock (node.ccReports)                                  // as addCCReport holds it while it writes
            {
                read = System.Threading.Tasks.Task.Run(() => node.currentTemperatureF);
                // The getter waits for the lock on ccReports, so it cannot finish in 200 ms while
                // the test holds it.
                Assert.False(read.Wait(200));
            }
            Assert.Equal(-4.5, read.Result);
        }

        [Fact]
        public void EncapsulatedCommandsReachTheirOwnHandlers()
        {
            Listen("controller 1", Meter);
            ZNode node = Node(6);

            Stick.Receive(6, 0x60, 0x08, 0x00, 0x02);                                    // two end points: each asked for its level
            Stick.Receive(6, 0x60, 0x0D, 0x02, 0x00, 0x20, 0x03, 0x63);                  // end point 2: basic report
            Stick.Receive(6, 0x60, 0x0D, 0x01, 0x00, 0x25, 0x03, 0xFF);                  // end point 1: binary switch report
            // A meter inside end point 2 is keyed with "EP2 " in its name; 03 E8 = 1000.
            Stick.Receive(6, 0x60, 0x0D, 0x02, 0x00, 0x32, 0x02, 0x21, 0x64, 0x00, 0x00, 0x03, 0xE8, 0x00, 0x3C);
            // After the count (02) each command has a length byte: 03 then 80 03 5A (battery 90),
            // 03 then 25 03 FF (switch level 255).
            Stick.Receive(6, 0x8F, 0x01, 0x02, 0x03, 0x80, 0x03, 0x5A, 0x03, 0x25, 0x03, 0xFF);   // battery and switch in one frame

            Assert.Equal(new[] { "node 6: 60 0D 00 01 20 02 00", "node 6: 60 0D 00 02 20 02 00" }, SentFrames());
            Assert.Equal(new[] { 255, 99 }, new[] { ((MultiChannelEndpointReport)node.ccReports["mcep1"]).level, ((MultiChannelEndpointReport)node.ccReports["mcep2"]).level });
            Assert.Equal(1000, Value(node, "METER_REPORT1_EP2 Electric_0"));
            Assert.Equal(90, ((BatteryReport)node.ccReports["BATTERY_REPORT"]).batteryLevelPercent);
            Assert.Equal(255, node.level);
            Assert.Equal(new[] { "6:mcep1", "6:mcep2", "6:METER_REPORT1_EP2 Electric_0", "6:BATTERY_REPORT" }, changes);
            // Only the unencapsulated switch report raises LevelReported; the end point reports
            // only add mcep1 and mcep2.
            Assert.Equal(new[] { "6 LevelReported 255" }, events.Select(e => e.deviceId + " " + e.eventType + " " + e.eventValue));
        }

        [Fact]
        public void CodeConfigurationAssociationColourIrrigationAndSecurityReportsFillTheNode()
        {
            Listen("controller 1", Dimmer, Lock, "node 9 listening classes=6B type=Switch ON/OFF (Z-Wave+, Role Type: AOS)");

            // 0x1E = 30, the maximum number of entry codes.
            Stick.Receive(5, 0x63, 0x05, 0x1E);
            // User 1's code bytes 31 32 33 34 are the ASCII characters "1234".
            Stick.Receive(5, 0x63, 0x03, 0x01, 0x01, 0x31, 0x32, 0x33, 0x34);
            // Parameter 5, size 1, value 0xFB, which is -5 as a signed byte.
            Stick.Receive(2, 0x70, 0x06, 0x05, 0x01, 0xFB);
            // Group 1's node list 01 07 becomes associatedNodeIds.
            Stick.Receive(2, 0x85, 0x03, 0x01, 0x05, 0x00, 0x01, 0x07);
            Stick.Receive(2, 0x33, 0x04, 0x02, 0xFF);
            Stick.Receive(2, 0x33, 0x04, 0x06, 0x80);
            // Master valve supported, 4 valves, 2 valve tables, table size 3.
            Stick.Receive(9, 0x6B, 0x02, 0x01, 0x04, 0x02, 0x03);
            // The secure classes 25 and 26 before EF are stored one character per byte, so they
            // read back as "%&".
            Stick.Receive(2, 0x98, 0x03, 0x00, 0x25, 0x26, 0xEF, 0x20);
            Stick.Receive(2, 0x82, 0x01);                                                  // hail: the level is asked for
            // The busy frame sets the busy, error and consecutive error counts to 1 each.
            Stick.Receive(2, 0x22, 0x01, 0x00, 0x00);                                      // application busy

            var lockNode = (EntryControlZNode)Node(5);
            Assert.Equal(30, lockNode.maxEntryCodes);
            Assert.Equal("1234", lockNode.entryCodes[1]);
            ZNode node = Node(2);
            ConfigParam config = node.configParameters[5];
            Assert.Equal(new object[] { 1, -5, "FB" }, new object[] { config.size, config.intValue, Stick.Hex(config.values) });
            Assert.Equal(new byte[] { 1, 7 }, node.associatedNodeIds);
            Assert.Equal(new object[] { "Red", 255.0 }, new object[] { node.ccReports["state_report2"].displayName, node.ccReports["state_report2"].val });
            Assert.Equal("Cyan", node.ccReports["state_report6"].displayName);
            CcIrrigationReport irrigation = ((IrrigationZNode)Node(9)).irrigationReport;
            Assert.Equal(new object[] { true, 4, 2, 3 }, new object[] { irrigation.supportsMasterValve, irrigation.supportedValveCount, irrigation.valveTables, irrigation.tableMaxSize });
            Assert.Equal("%&", data.getData(2, DeviceMetaDataKeys.SecurelySupportedCommandClasses.ToString()));
            Assert.Equal(new[] { 1, 1, 1 }, new[] { node.appBusyError, node.errorCount, node.consequtiveErrorCount });
            // Only the hail makes the controller send a frame.
            Assert.Equal(new[] { "node 2: 20 02" }, SentFrames());
        }

        [Fact]
        public void ReportsWithNothingToKeepAndFramesThatDoNotDecodeLeaveTheNodeAsItWas()
        {
            Listen("controller 1", Dimmer);
            ZNode node = Node(2);

            Stick.Receive(2, 0xEE, 0x01, 0x02);                   // unknown class
            Stick.Receive(2, 0x80, 0x07);                         // unknown command of a known class
            // The unknown class and unknown command leave lastCommunication unset; the frames
            // after them set it even though nothing else changes.
            Assert.Equal(default(DateTime), node.lastCommunication);
            Stick.Receive(2, 0x31, 0x05);                         // a sensor report without its parameters
            Stick.Receive(2, 0x80, 0x03);                         // a battery report without its level

            // Each of these frames is handled without adding a report, a level, an event or a sent
            // frame.
            Stick.Receive(2, 0x5E, 0x02, 0x01, 0x05, 0x00, 0x06, 0x00, 0x06, 0x00);
            Stick.Receive(2, 0x85, 0x06, 0x03);
            Stick.Receive(2, 0x4C, 0x04, 0x01, 0x07, 0xE8, 0x01, 0x02, 0x0A, 0x1E, 0x00, 0x01, 0x03, 0x04, 0x31, 0x32, 0x33, 0x34);
            Stick.Receive(2, 0x62, 0x01, 0xFF);
            Stick.Receive(2, 0x6B, 0x09, 0x03, 0x01, 0x10, 0x00);
            Stick.Receive(2, 0x33, 0x02, 0x1C, 0x00);
            Assert.NotEqual(default(DateTime), node.lastCommunication);
            Assert.Empty(node.ccReports);
            Assert.Equal(0, node.level);
            Assert.Empty(changes);
            Assert.Empty(events);
            Assert.Empty(Stick.Sent);

            Stick.Receive(2, 0x80, 0x03, 0x5A);                   // the next good frame is handled
            // The bad frames leave no state behind, so the next battery report is handled as
            // usual.
            Assert.Equal(new[] { "2:BATTERY_REPORT" }, changes);
        }

        [Fact]
        public void ManufacturerAndFirmwareDetailsAreReadFromTheNodesAnswers()
        {
            Listen("controller 1", Dimmer, "reply 2 72 04 -> 72 05 00 86 00 03 00 0B", "reply 2 7A 01 -> 7A 02 01 0F 01 02 AB CD");
            ZNode node = Node(2);

            // The answer 72 05 00 86 00 03 00 0B gives manufacturer 0x86, product type 3 and
            // product 0x0B, each also kept as a spaced hex string.
            controller.populateManufactureDetails(node);
            Assert.Equal(new object[] { 0x86, "00 86", "00 03", 0x0B, "00 0B" },
                new object[] { node.manufacturerId, node.manufacturerIdString, node.productTypeId, node.productId, node.productIdString });
            // The firmware answer sets manufacturerId again, to 0x010F, over the earlier 0x86.
            controller.populateFirmwareDetails(node);
            Assert.Equal(new object[] { 0x010F, "01 02", 0xABCD, "AB CD" }, new object[] { node.manufacturerId, node.firmwareId, node.checksum, node.checksumString });

            Assert.Equal(new[] { "node 2: 72 04", "node 2: 7A 01" }, SentFrames());
        }

        /// <summary>Writes the image as an Intel HEX file: 16-byte data records, then the end record.</summary>
        string HexFile(byte[] image)
        {
            var lines = new List<string>();
            for (int at = 0; at < image.Length; at += 16)
            {
                // Record header: data length (16, or what remains, so 4 for the last record of a
                // 100-byte image), the two-byte big-endian address, then record type 0 for data.
                var record = new List<byte> { (byte)Math.Min(16, image.Length - at), (byte)(at >> 8), (byte)at, 0 };
                record.AddRange(image.Skip(at).Take(16));
                // The checksum is the byte sum negated, so all bytes of a record, checksum
                // included, add up to 0 modulo 256.
                record.Add((byte)-record.Sum(b => b));
                lines.Add(":" + string.Concat(record.Select(b => b.ToString("X2"))));
            }
            lines.Add(":00000001FF");
            // StickFile takes the lines and returns the path that updateFirmware is given.
            return StickFile(lines.ToArray());
        }

        [Fact]
        public void UpdateFirmwareSendsTheImageAndReportsProgressThenCompletion()
        {
            Listen("controller 1", "node 2 listening classes=20,72,7A type=Multilevel Switch");
            // These two answers give the node a manufacturer (0x86) and firmware id (01 02), which
            // the first frame carries.
            Stick.Receive(2, 0x72, 0x05, 0x00, 0x86, 0x00, 0x03, 0x00, 0x0B);
            Stick.Receive(2, 0x7A, 0x02, 0x00, 0x86, 0x01, 0x02, 0xAB, 0xCD);
            var status = new List<string>();
            controller.onFirmwareStatusChange += (nodeId, s, percent, message) => status.Add(nodeId + " " + s + " " + percent);
            byte[] image = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();

            // A missing file throws FileNotFoundException before any frame is sent.
            Assert.Throws<FileNotFoundException>(() => controller.updateFirmware(2, Path.Combine(Path.GetTempPath(), "no-such-image.hex")));
            Assert.Empty(Stick.Sent);
            Assert.True(controller.updateFirmware(2, HexFile(image)));

            Frame[] sent = Stick.Sent;
            Assert.Equal("node 2: 7A 03 00 86 01 02 D3 23", sent[0].ToString());   // CRC-16 (0x1D0F) of the image
            // Each data frame starts with 7A 06 and a two-byte report number; the last one sets
            // bit 7, giving 80 03.
            Assert.Equal(new[] { "7A 06 00 01", "7A 06 00 02", "7A 06 80 03" }, sent.Skip(1).Select(f => Stick.Hex(f.Bytes.Take(4).ToArray())));
            // The bytes after each four-byte header, joined in order, are exactly the image.
            Assert.Equal(image, sent.Skip(1).SelectMany(f => f.Bytes.Skip(4)));
            // One IN_PROGRESS status per data frame, then COMPLETE.
            Assert.Equal(new[] { "2 IN_PROGRESS 40", "2 IN_PROGRESS 80", "2 IN_PROGRESS 100", "2 COMPLETE 100" }, status);
        }

        [Fact]
        public void PollDeviceAsksEachKindOfNodeForItsState()
        {
            Listen("controller 1", "node 2 listening classes=20,26,33,72 type=Switch Multilevel", Sensor, Thermostat, Lock, Meter,
                "node 7 listening generic=40 specific=07 classes=66 type=Entry Control", "node 8 sleeping classes=30,80,84 type=Sensor Binary",
                "reply 2 20 02 -> 20 03 45", "reply 4 20 02 -> 20 03 00", "reply 2 70 05 5A -> 70 06 5A 02 FE 80");
            var levelChanged = new List<ZNode>();
            controller.onDeviceLevelChanged += n => levelChanged.Add(n);
            Stick.Receive(2, 0x72, 0x05, 0x00, 0x86, 0x00, 0x03, 0x00, 0x0B);      // the product whose parameter 90 is read

            // Only node 2's poll returns a level here: 0x45 from the basic answer.
            Assert.Equal((byte)0x45, controller.pollDevice(2, QueuePriority.HIGH));
            // Parameter 90 (0x5A) answers with size 2 and value FE 80, which becomes -1.5 under
            // config_temp.
            Assert.Equal(-1.5, Node(2).ccReports["config_temp"].val);
            Assert.Equal(new[] { Node(2), Node(2) }, levelChanged);         // the level report, then the configured temperature
            foreach (byte nodeId in new byte[] { 3, 4, 5, 6, 7, 8 })
                Assert.Null(controller.pollDevice(nodeId, QueuePriority.DefaultCommand));

            // Frames follow each node's kind: the thermostat is asked for setpoint, sensor, modes
            // and states; the lock for its door and battery; the meter node for switch, meter and
            // end points; the sleeping sensor for three sensor types.
            Assert.Equal(new[] {
                "node 2: 20 02", "node 2: 70 05 5A", "node 2: 26 02", "node 2: 33 03 01", "node 2: 33 03 02", "node 2: 33 03 03", "node 2: 33 03 04",
                "node 3: 31 04", "node 3: 20 02",
                "node 4: 20 02", "node 4: 43 04 01", "node 4: 31 04", "node 4: 42 02", "node 4: 45 02", "node 4: 44 02", "node 4: 40 02", "node 4: 20 02",
                "node 5: 62 02", "node 5: 80 02", "node 5: 20 02",
                "node 6: 20 02", "node 6: 25 02", "node 6: 32 01", "node 6: 60 07",
                "node 7: 66 02", "node 7: 20 02",
                "node 8: 31 04 01 00", "node 8: 31 04 03 00", "node 8: 31 04 05 00", "node 8: 20 02" }, SentFrames());
        }

        [Fact]
        public void PollDeviceGoesOnWhenTheNodeLacksParameter90()
        {
            // The answer is for parameter 0x5B, not 0x5A, so no temperature is kept.
            Listen("controller 1", "node 2 listening classes=20,25 type=Switch Binary", "reply 2 70 05 5A -> 70 06 5B 01 00");
            Stick.Receive(2, 0x72, 0x05, 0x00, 0x86, 0x00, 0x03, 0x00, 0x0B);

            Assert.Null(controller.pollDevice(2, QueuePriority.DefaultCommand));
            Assert.Null(Node(2).getCCReport("config_temp"));
            // The poll goes on to the binary switch get after the unmatched answer.
            Assert.Equal(new[] { "node 2: 20 02", "node 2: 70 05 5A", "node 2: 25 02" }, SentFrames());
        }

        [Fact]
        public void HighPriorityCommandsGoBeforeLowPriorityOnes()
        {
            Listen("controller 1", Dimmer, Sensor);
            // With the gate closed, any store read blocks the queue worker.
            data.Gate.Reset();
            data.Asked.Reset();

            var sends = new List<Thread>
            {
                new Thread(() => controller.requestBatteryUpdate(3, QueuePriority.DefaultCommand)),   // holds the worker until the gate opens
                new Thread(() => controller.sendMultiLevelGet(2, QueuePriority.Low)),
                new Thread(() => controller.setLevel(2, 20, QueuePriority.High)),
            };
            sends[0].Start();
            // The battery get to the sleeping node 3 makes the worker read the store, so here it
            // is held inside getData.
            Assert.True(data.Asked.Wait(5000));
            sends[1].Start();
            sends[2].Start();
            // Gives the other two threads time to queue their commands while the worker is held.
            Thread.Sleep(300);
            data.Gate.Set();
            sends.ForEach(t => t.Join());

            // The held battery get goes first; the high-priority set (0x14 = 20) then goes before
            // the low-priority get.
            Assert.Equal(new[] { "node 3: 80 02", "node 2: 20 01 14", "node 2: 26 02" }, SentFrames());
        }

        [Fact]
        public void CommandsForASleepingNodeAreHeldUntilItWakesUp()
        {
            Listen("controller 1", Sensor);
            // With this flag every command for node 3 is queued until the node wakes up.
            data.saveData(3, DeviceMetaDataKeys.HoldCommandsUntilWake.ToString(), "True");

            controller.requestBatteryUpdate(3, QueuePriority.DefaultCommand);
            controller.requestMeterGet(3, null, QueuePriority.DefaultCommand);
            Assert.Equal(2, controller.getQueuedCommandCount(3));
            Assert.Empty(Stick.Sent);

            // The two held frames go out in the order they were queued, then the sensor get.
            Stick.Receive(3, 0x84, 0x07);                         // wake-up: the held frames go out, and the node is asked for its sensor
            Assert.Equal(0, controller.getQueuedCommandCount(3));
            Assert.Equal(new[] { "node 3: 80 02", "node 3: 32 01", "node 3: 31 04" }, SentFrames());
            Assert.Equal(new[] { "3 WakeUpNotification 255" }, events.Select(e => e.deviceId + " " + e.eventType + " " + e.eventValue));
        }

        [Fact]
        public void AuditNodesGetTheirFramesInTheLog()
        {
            Listen("controller 1", Dimmer, "reply 2 20 02 -> 20 03 45");
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
            // Only text written after this offset belongs to this test, since the log file may
            // already exist.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;

            controller.addAuditNode(2);
            Assert.True(controller.requestLevelUpdate(2, null, QueuePriority.DefaultCommand));
            Stick.Flush();

            string written;
            // FileShare.ReadWrite lets the file be opened while another handle may still have it
            // open for writing.
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                written = new StreamReader(stream).ReadToEnd();
            }
            Assert.Contains("Node Audit:\r\n\tNode: 2\r\n\tCommand: COMMAND_CLASS_BASIC.BASIC_GET\r\n\tPriority: DefaultCommand", written);
            Assert.Contains("\tResult: Completed", written);
            // The report's bytes 20 03 45 are logged in decimal as 32 3 69.
            Assert.Contains("Node Audit:\r\n\tNode: 2\r\n\tCommand: BASIC_REPORT\r\n\tVersion: 1\r\n\tData: 45,{32 3 69 }", written);
        }

        [Fact]
        public void FailedSendsAreCountedAndRaiseNodeCommunicationFailed()
        {
            Listen("controller 1", "node 2 listening dead classes=20 type=Switch Binary");
            // With this flag enough failed sends mark the node offline.
            data.saveData(2, DeviceMetaDataKeys.MarkOfflineOnFailedPolls.ToString(), "True");
            var failed = new List<string>();
            controller.nodeCommunicationFailed += (nodeId, command) => failed.Add(nodeId + " " + command);
            var offline = new List<ZNode>();
            controller.onDeviceLevelChanged += n => offline.Add(n);
            // Sets level 0x63 and raises the first level-changed event.
            Stick.Receive(2, 0x20, 0x03, 0x63);

            for (int i = 1; i < 10; i++)
                Assert.False(controller.setLevel(2, 0x10, QueuePriority.High));
            Assert.Equal(9, Node(2).consequtiveErrorCount);
            // Nine failures leave the level as it was.
            Assert.Equal(0x63, Node(2).level);
            Assert.False(controller.setLevel(2, 0x10, QueuePriority.High));

            Assert.Equal(Enumerable.Repeat("2 COMMAND_CLASS_BASIC.BASIC_SET Value=10", 10), failed);
            Assert.Equal(new[] { Node(2), Node(2) }, offline);              // the level report, then the node marked offline
            Assert.Equal(0, Node(2).level);
            // The tenth failure marks the node offline: level 0, a second level-changed event, and
            // the consecutive count reset to 0.
            Assert.Equal(0, Node(2).consequtiveErrorCount);
        }
    }
}
