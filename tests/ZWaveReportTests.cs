using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InControlZWaveController;
using SELNERIO.HA.DeviceController.Common;
using Xunit;
using ZWaveStick;

namespace Tests
{
    /// <summary>
    /// Z23 incoming reports to node state and events, Z19 manufacturer and firmware details, Z20 firmware
    /// update, Z22 polling and the command queue: frames that nodes send through the stand-in stick.
    /// </summary>
    public class ZWaveReportTests : ZWaveTestBase
    {
        const string Thermostat = "node 4 listening generic=08 specific=06 classes=20,31,40,42,43,44,45 type=Thermostat";
        const string Lock = "node 5 listening generic=40 specific=03 classes=20,62,63,71,80 type=Entry Control";
        const string Meter = "node 6 listening generic=10 specific=01 classes=25,32,60 type=Switch Binary";

        /// <summary>What the host keeps for the controller: data by node and key.</summary>
        class DataAccessor : IDataAccessor
        {
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public void saveData(byte nodeId, string key, string value) { lock (Data) Data[nodeId + "/" + key] = value; }
            public string getData(byte nodeId, string key) { lock (Data) return Data.TryGetValue(nodeId + "/" + key, out string v) ? v : null; }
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

        ZNode Node(byte nodeId) { return controller.devices.First(d => d.nodeId == nodeId); }

        static int Value(ZNode node, string key) { return ((SensorMultiLevelReport)node.ccReports[key]).precisionScaleValue.val; }

        static string[] Sent() { return Stick.Sent.Select(f => f.ToString()).ToArray(); }

        [Fact]
        public void SensorMeterBatteryAndAlarmReportsAddTheirReports()
        {
            Listen("controller 1", Meter, Lock);

            Stick.Receive(6, 0x31, 0x05, 0x01, 0x22, 0x00, 0xFA);                        // temperature 25.0, size 2, precision 1
            Stick.Receive(6, 0x32, 0x02, 0x21, 0x64, 0x00, 0x00, 0x03, 0xE8, 0x00, 0x3C);  // v3 electric 1.000 kWh
            Stick.Receive(6, 0x32, 0x02, 0x21, 0x64, 0x00, 0x00, 0x07, 0xD0, 0x00, 0x3C);  // the same meter again: updated in place
            Stick.Receive(6, 0x80, 0x03, 0x5A);
            Stick.Receive(6, 0x9C, 0x02, 0x00, 0x01, 0xFF, 0x00, 0x00);                    // smoke alarm on
            Stick.Receive(6, 0x71, 0x05, 0x00, 0x00, 0x00, 0xFF, 0x07, 0x08, 0x00);        // home security, motion

            ZNode node = Node(6);
            var temperature = (SensorMultiLevelReport)node.ccReports["SENSOR_MULTILEVEL_REPORT_Temperature (version 1)"];
            Assert.Equal(new object[] { 250, 1, 0 }, new object[] { temperature.precisionScaleValue.val, temperature.precisionScaleValue.precision, temperature.precisionScaleValue.scale });
            var meter = (SensorMultiLevelReport)node.ccReports["METER_REPORT1_Electric_0"];
            Assert.Equal(new object[] { "Electric", 2000, 3 }, new object[] { meter.sensorType, meter.precisionScaleValue.val, meter.precisionScaleValue.precision });
            Assert.Equal(90, ((BatteryReport)node.ccReports["BATTERY_REPORT"]).batteryLevelPercent);
            Assert.Equal(255, Value(node, "SENSOR_ALARM_REPORT_Smoke Alarm_0"));
            // One 0x71 frame long enough for both decodes reaches the handler as an ALARM_REPORT (v2) and as a
            // NOTIFICATION_REPORT (v3): each keeps its own report.
            Assert.Equal(255, Value(node, "ALARM_REPORT_Home Security_0"));
            Assert.Equal(new object[] { 8.0, "08" }, new object[] { node.ccReports["Home Security"].val, node.ccReports["Home Security"].displayValue });
            Assert.Equal(new[] { "6:SENSOR_MULTILEVEL_REPORT_Temperature (version 1)", "6:METER_REPORT1_Electric_0", "6:BATTERY_REPORT",
                "6:SENSOR_ALARM_REPORT_Smoke Alarm_0", "6:ALARM_REPORT_Home Security_0" }, changes);
            Assert.Empty(events);
        }

        [Fact]
        public void LockAlarmAndAccessControlNotificationSetTheLockAndUserReports()
        {
            Listen("controller 1", Lock);
            ZNode node = Node(5);

            Stick.Receive(5, 0x71, 0x05, 0x00, 0x00, 0x00, 0xFF, 0x06, 0x06, 0x01, 0x03);   // keypad unlock by user 3
            Assert.Equal(0, node.level);
            Assert.Equal(new object[] { 3.0, 0.0 }, new object[] { node.ccReports["user_code_entry"].val, node.ccReports["user_lock_entry"].val });

            Stick.Receive(5, 0x71, 0x05, 0x15, 0x01);                                        // v1 alarm: locked
            Assert.Equal(255, node.level);
            Stick.Receive(5, 0x71, 0x05, 0x00, 0x00, 0x00, 0xFF, 0x06, 0x05, 0x01, 0x04);   // keypad lock by user 4
            Assert.Equal(new object[] { 0.0, 4.0 }, new object[] { node.ccReports["user_code_entry"].val, node.ccReports["user_lock_entry"].val });
            Assert.Equal("05", node.ccReports["Access Control"].displayValue);
        }

        [Fact]
        public void LevelCarryingReportsSetTheLevelAndRaiseTheirEvent()
        {
            Listen("controller 1", Meter, Lock, "node 7 listening generic=40 specific=07 classes=66 type=Entry Control",
                "node 8 sleeping generic=20 specific=01 classes=30,80,84 type=Sensor Binary");

            Stick.Receive(6, 0x25, 0x03, 0xFF);
            Stick.Receive(6, 0x28, 0x03, 0x00);
            Stick.Receive(6, 0x20, 0x01, 0x63);
            Stick.Receive(6, 0x26, 0x01, 0x63);                  // same level: no event
            Stick.Receive(8, 0x30, 0x03, 0xFF, 0x0A);            // door/window open
            Stick.Receive(7, 0x66, 0x03, 0xFE);                  // barrier opening
            Stick.Receive(5, 0x62, 0x03, 0xFF, 0x00, 0x00, 0xFE, 0xFE);

            Assert.Equal(new[] { "6 LevelReported 255", "6 LevelReported 0", "6 LevelReported 99", "8 LevelReported 255",
                "7 LevelChanged 254", "5 DoorStatusReported 255" }, events.Select(e => e.deviceId + " " + e.eventType + " " + e.eventValue));
            Assert.Equal(new byte[] { 99, 255, 254, 255 }, new[] { Node(6).level, Node(8).level, Node(7).level, Node(5).level });
            Assert.Equal("FF", Node(8).ccReports["Door/Window"].displayValue);
            Assert.Equal("Opening", Node(7).ccReports["barrierState"].displayValue);
        }

        [Fact]
        public void SceneReportsRaiseSceneActivatedAndTheDeviceEvent()
        {
            Listen("controller 1", Dimmer);
            Stick.Receive(2, 0x5B, 0x03, 0x01, 0x00, 0x02);      // central scene 2, key pressed
            Assert.Equal(new[] { "2 SceneActivated 2" }, events.Select(e => e.deviceId + " " + e.eventType + " " + e.eventValue));

            var scenes = new List<string>();
            controller.onSceneActivated += (node, scene) => scenes.Add(node.nodeId + " " + scene);
            Stick.Receive(2, 0x5B, 0x03, 0x02, 0x00, 0x03);
            Stick.Receive(2, 0x2B, 0x01, 0x07, 0x00);            // scene activation 7
            Assert.Equal(new[] { "2 3", "2 7" }, scenes);
            Assert.Equal(2, events.Count);
        }

        [Fact]
        public void ThermostatReportsSetItsSetpointsModesAndStates()
        {
            Listen("controller 1", Thermostat);
            var node = (ThermostatZNode)Node(4);

            Stick.Receive(4, 0x43, 0x05, 0x04, 0x40);            // cooling 1 and bit 14 (away cooling, which has no case)
            Assert.Equal(new[] { ThermostatZNodeSetPointTypes.Cooling1 }, node.setpoints.Keys.ToArray());
            Assert.Equal("|Cooling1", data.getData(4, "setpoints"));

            Stick.Receive(4, 0x43, 0x03, 0x02, 0x22, 0x00, 0xD2);    // cooling 1: 21.0 °C
            Stick.Receive(4, 0x42, 0x03, 0x01);
            Stick.Receive(4, 0x44, 0x03, 0x01);
            Stick.Receive(4, 0x45, 0x03, 0x02);
            Stick.Receive(4, 0x40, 0x03, 0x01);

            PrecisionScaleValue cooling = node.setpoints[ThermostatZNodeSetPointTypes.Cooling1].precisionScaleValue;
            Assert.Equal(new object[] { 210, 1, 0 }, new object[] { cooling.val, cooling.precision, cooling.scale });
            Assert.Equal(new[] { "4:THERMOSTAT_SETPOINT_REPORT_Cooling1" }, changes);
            Assert.Equal(ThermostatZNodeOperatingStates.Heating, node.operatingState);
            Assert.Equal(ThermostatZNodeFanMode.OnLow, node.fanMode);
            Assert.Equal(TheremostatZNodeFanState.RunningHigh, node.fanState);
            Assert.Equal(ThermostatZNodeSystemMode.Heat, node.operatingMode);
        }
    }
}
