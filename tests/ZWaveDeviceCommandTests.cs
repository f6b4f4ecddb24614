using System;
using System.Collections.Generic;
using System.Linq;
using InControlZWaveController;
using SELNERIO.HA.DeviceController.Common;
using Xunit;
using Zensys.PCController.Controllers;
using ZWaveStick;

namespace Tests
{
    /// <summary>
    /// Device commands through Controller's public methods: the frames each puts on the stand-in stick,
    /// and what the node's answer sets.
    /// </summary>
    public class ZWaveDeviceCommandTests : ZWaveTestBase
    {
        const string Thermostat = "node 4 listening basic=04 generic=08 specific=06 classes=31,40,42,43,44,45,80 type=Thermostat";
        const string RgbBulb = "node 5 listening basic=04 generic=11 specific=01 classes=26,33,72 type=Multilevel Switch";
        const string Strip = "node 6 listening basic=04 generic=10 specific=01 classes=20,60 type=Binary Switch";
        const string Garage = "node 7 listening basic=04 generic=40 specific=07 classes=66,71 type=Entry Control";

        [Fact]
        public void ColourSetSendsBrightnessThenTheComponentsOfTheNodesLayout()
        {
            Connect("controller 1", RgbBulb);

            // Brightness 120 goes out as a 26 01 63 set, 0x63 being 99. A 33 05 colour set follows
            // with four components, ids 1 to 4 carrying 10, 20, 30 and 40.
            controller.sendColorColorSwitchSet(5, 120, 10, 20, 30, 40, QueuePriority.DefaultCommand);
            // A manufacturer-specific report from node 5. After it the colour sets carry five
            // components starting at id 0, so the component layout follows that report.
            Stick.Receive(5, 0x72, 0x05, 0x00, 0x86, 0x00, 0x03, 0x00, 0x62);
            // A null brightness sends no 26 frame, only the colour set.
            controller.sendColorColorSwitchSet(5, null, 10, 20, 0, 0, QueuePriority.DefaultCommand);
            controller.sendColorColorSwitchSet(5, null, 10, 0, 0, 0, QueuePriority.DefaultCommand);

            Assert.Equal(new[] { "node 5: 26 01 63", "node 5: 33 05 04 01 0A 02 14 03 1E 04 28",
                "node 5: 33 05 05 00 00 01 00 02 14 03 00 04 00", "node 5: 33 05 05 00 00 01 0A 02 00 03 00 04 00" }, SentFrames());
        }

        [Fact]
        public void EndPointGetAndPowerInBinaryAndBasicForms()
        {
            Connect("controller 1", Strip, "node 8 listening basic=04 generic=10 specific=01 classes=25,60 type=Binary Switch");

            // 60 07 is the endpoint get. Each power call wraps a set in 60 0D, with source
            // endpoint 0 and the given endpoint as destination.
            controller.sendMultiChannelEndPointGet(6, QueuePriority.DefaultCommand);
            // On in basic form gives 20 01 FF; off in binary form gives 25 01 00.
            controller.sendMcEndPointPower(6, 2, QueuePriority.DefaultCommand, true, false);
            controller.sendMcEndPointPower(6, 3, QueuePriority.DefaultCommand, false, true);
            // Node 8 lists class 25, so the binary 25 01 FF form is sent even though the basic
            // form was asked for.
            controller.sendMcEndPointPower(8, 1, QueuePriority.DefaultCommand, true, false);

            Assert.Equal(new[] { "node 6: 60 07", "node 6: 60 0D 00 02 20 01 FF", "node 6: 60 0D 00 03 25 01 00", "node 8: 60 0D 00 01 25 01 FF" },
                SentFrames());
        }

        [Fact]
        public void SensorMeterAndBatteryGetsAndTheBatteryLevelReadBack()
        {
            // The reply carries battery level 0x5A, 90, which is read back below from the single
            // BatteryReport.
            Connect("controller 1", Sensor, "reply 3 80 02 -> 80 03 5A").dataAccessor = new DataStore();
            var reports = new List<CommandClassReport>();
            controller.onDeviceCCReportChanged += (d, r, k) => reports.Add(r);

            Assert.True(controller.requestSensorMultiLevel(3, null, QueuePriority.DefaultCommand));
            // With a sensor type given, the get carries that type and then a 00 byte.
            controller.requestSensorMultiLevel(3, 0x05, null, QueuePriority.DefaultCommand);
            controller.sendBinarySensorGet(Device(3), QueuePriority.DefaultCommand);
            Assert.True(controller.requestMeterGet(3, null, QueuePriority.DefaultCommand));
            controller.requestBatteryUpdate(3, QueuePriority.DefaultCommand);
            Stick.Flush();

            Assert.Equal(new[] { "node 3: 31 04", "node 3: 31 04 05 00", "node 3: 30 02", "node 3: 32 01", "node 3: 80 02" }, SentFrames());
            Assert.Equal(0x5A, Assert.IsType<BatteryReport>(Assert.Single(reports)).batteryLevelPercent);
        }

        [Fact]
        public void SetpointsInCelsiusAndFahrenheitWholeAndHalfDegrees()
        {
            Connect("controller 1", Thermostat, "reply 4 43 02 01 -> 43 03 01 2A 02 D5");

            // The byte after the setpoint type packs precision, scale and size into its top 3,
            // middle 2 and low 3 bits. 20 °C is 01 with the single byte 0x14, and 21.5 °C is 0x22
            // (precision 1, size 2) with 215 as 00 D7. Celsius false sets scale 1, so 72 is 09 48
            // and 72.5 is 0x2A with 725 as 02 D5.
            controller.setThermostatSetpoint(4, 1, 20m, true);
            controller.setThermostatSetpoint(4, 1, 21.5m, true);
            controller.setThermostatSetpoint(4, 2, 72m, false);
            controller.setThermostatSetpoint(4, 2, 72.5m, false);
            Assert.True(controller.getThermostatSetpoint(4, 1, null, QueuePriority.DefaultCommand));
            Stick.Flush();

            Assert.Equal(new[] { "node 4: 43 01 01 01 14", "node 4: 43 01 01 22 00 D7", "node 4: 43 01 02 09 48", "node 4: 43 01 02 2A 02 D5",
                "node 4: 43 02 01" }, SentFrames());
            // The reply 43 03 01 2A 02 D5 fills the Heating1 setpoint: 725 at precision 1 gives
            // 72.5, with scale 1.
            var node = Assert.IsType<ThermostatZNode>(controller.devices.First(d => d.nodeId == 4));
            var heating = node.setpoints[ThermostatZNodeSetPointTypes.Heating1].precisionScaleValue;
            Assert.Equal(72.5, heating.calculatedValue);
            Assert.Equal(1, heating.scale);
        }

        [Fact]
        public void ThermostatModesStateGetsAndTheSupportedSetpoints()
        {
            Connect("controller 1", Thermostat);

            controller.getThermostatSetpointSupported(4, null, QueuePriority.DefaultCommand);
            // Fan Auto and On go out as 00 and 01; system modes Heat, EnergyHeat and EnergyCool go
            // out as 01, 0B and 0C.
            controller.setThermostatFanMode(4, ThermoFanMode.Auto);
            controller.setThermostatFanMode(4, ThermoFanMode.On);
            controller.getThermostatFanMode(4);
            controller.setThermostatSystemMode(4, ThermoSystemMode.Heat);
            controller.setThermostatSystemMode(4, ThermoSystemMode.EnergyHeat);
            controller.setThermostatSystemMode(4, ThermoSystemMode.EnergyCool);
            controller.getThermostatSysMode(4);
            controller.getThermostatOpState(4, null, QueuePriority.DefaultCommand);
            controller.getThermostatFanState(4, null, QueuePriority.DefaultCommand);

            Assert.Equal(new[] { "node 4: 43 04 01", "node 4: 44 01 00", "node 4: 44 01 01", "node 4: 44 02", "node 4: 40 01 01", "node 4: 40 01 0B",
                "node 4: 40 01 0C", "node 4: 40 02", "node 4: 42 02", "node 4: 45 02" }, SentFrames());
        }

        [Fact]
        public void NotificationAndAlarmSetTurnATypeOnAndOff()
        {
            Connect("controller 1", Garage);

            // Notification and alarm sets produce the same 71 06 frame: the type byte, then FF for
            // on or 00 for off.
            Assert.True(controller.sendNotificationSet(7, 6, true, null, QueuePriority.DefaultCommand));
            controller.sendNotificationSet(7, 7, false, null, QueuePriority.DefaultCommand);
            controller.sendAlarmSet(7, 1, true, null, QueuePriority.Low);
            controller.sendAlarmSet(7, 5, false, null, QueuePriority.Low);

            Assert.Equal(new[] { "node 7: 71 06 06 FF", "node 7: 71 06 07 00", "node 7: 71 06 01 FF", "node 7: 71 06 05 00" }, SentFrames());
        }

        [Fact]
        public void BarrierOpensClosesAndReadsItsState()
        {
            Connect("controller 1", Garage, "reply 7 66 02 -> 66 03 FC");

            // Open sends FF and close sends 00. The scripted reply to the 66 02 get puts 0xFC into
            // the node's level.
            Assert.True(controller.sendBarrierOperation(7, true, null, QueuePriority.DefaultCommand));
            Assert.True(controller.sendBarrierOperation(7, false, null, QueuePriority.DefaultCommand));
            Assert.True(controller.requestBarrierState(7, null, QueuePriority.DefaultCommand));
            Stick.Flush();

            Assert.Equal(new[] { "node 7: 66 01 FF", "node 7: 66 01 00", "node 7: 66 02" }, SentFrames());
            Assert.Equal(0xFC, controller.devices.First(d => d.nodeId == 7).level);
        }

        [Fact]
        public void WakeUpIntervalInSecondsAndInMinutes()
        {
            // The "controller 7" line sets the controller id that ends each wake-up frame.
            Connect("controller 7", Sensor).dataAccessor = new DataStore();

            // 3600 seconds goes out as the three bytes 00 0E 10, followed by controller id 07.
            Assert.True(controller.setWakeupInterval(3, 3600, null, QueuePriority.DefaultCommand));
            // This form sends 0x123456 and target node 9 exactly as given.
            Assert.True(controller.setWakeUpInterval(3, 0x123456, 9, null));
            // This overload takes minutes: 90 becomes 5400 seconds, 00 15 18, followed by 07 from
            // the document model's controller.
            controller.setWakeUpInterval(90, ControllerManager.Instance.DocumentModel.Controller, Device(3));

            Assert.Equal(new[] { "node 3: 84 04 00 0E 10 07", "node 3: 84 04 12 34 56 09", "node 3: 84 04 00 15 18 07" }, SentFrames());
        }

        [Fact]
        public void SendTimeSendsTheUtcTimeWithTheYearHighByteFirst()
        {
            Connect("controller 1", Garage);

            // 2024 is sent as 07 E8, high byte first. Month, day, hour, minute and second follow
            // as one byte each: 03 09 0E 05 07.
            controller.sendTime(7, new DateTime(2024, 3, 9, 14, 5, 7, DateTimeKind.Utc), QueuePriority.DefaultCommand);
            // 1999 gives 07 CF, and 31 December 23:59:58 gives 0C 1F 17 3B 3A.
            controller.sendTime(7, new DateTime(1999, 12, 31, 23, 59, 58, DateTimeKind.Utc), QueuePriority.DefaultCommand);

            Assert.Equal(new[] { "node 7: 8B 01 07 E8 03 09 0E 05 07", "node 7: 8B 01 07 CF 0C 1F 17 3B 3A" }, SentFrames());
        }

        [Fact]
        public void ADeadNodeFailsTheSendAndAnUnknownNodeSendsNothing()
        {
            // Adding dead after listening in the stick line makes node 7 fail to answer.
            Connect("controller 1", Garage.Replace("listening", "listening dead"));
            var failed = new List<byte>();
            controller.nodeCommunicationFailed += (id, cmd) => failed.Add(id);

            // Each send to the dead node returns false and raises nodeCommunicationFailed with its
            // id.
            Assert.False(controller.sendBarrierOperation(7, true, null, QueuePriority.DefaultCommand));
            Assert.False(controller.sendNotificationSet(7, 6, true, null, QueuePriority.DefaultCommand));
            Assert.False(controller.getThermostatSetpoint(7, 1, null, QueuePriority.DefaultCommand));
            Assert.Equal(new byte[] { 7, 7, 7 }, failed);

            // Node 9 is not in the stick file, so these calls return false without a frame.
            // Stick.Sent holds only the three dead-node attempts.
            Assert.False(controller.requestBarrierState(9, null, QueuePriority.DefaultCommand));
            Assert.False(controller.setWakeupInterval(9, 60, null, QueuePriority.DefaultCommand));
            Assert.Equal(3, Stick.Sent.Length);
        }
    }
}
