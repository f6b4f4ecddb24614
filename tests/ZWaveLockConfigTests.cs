/*
 * Covers the Controller calls that wait for or store a node's answer: door lock operation and
 * status, user codes, configuration parameters, associations, scene-controller setup and
 * irrigation. Each test scripts the node's replies as reply lines in the stick file, then checks
 * both the returned values and the frames sent. The last three tests cover failure: a get that
 * gets no reply, replies of other kinds arriving first, and lock or irrigation calls aimed at a
 * node of another kind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using InControlZWaveController;
using SELNERIO.HA.DeviceController.Common;
using Xunit;
using ZWaveStick;

namespace Tests
{
    /// <summary>
    /// Door lock, lock user codes, configuration parameters, associations and scene-controller setup,
    /// and irrigation, on the stand-in stick.
    /// </summary>
    public class ZWaveLockConfigTests : ZWaveTestBase
    {
        const string Lock = "node 4 listening basic=04 generic=40 specific=03 classes=62,63,4C,70,80 type=Entry Control";
        const string Configurable = "node 5 listening basic=04 generic=21 specific=01 classes=70,85,86 type=Sensor Multilevel";
        const string Irrigation = "node 6 listening basic=04 generic=10 specific=01 classes=6B,5E type=Switch ON/OFF (Z-Wave+, Role Type: AOS)";

        [Fact]
        public void DoorLockOperationStatusAndLogging()
        {
            // The reply to the 62 02 status get sets the lock node's level to 0xFF and raises the
            // single DoorStatusReported event; the operation calls raise no event.
            Connect("controller 1", Lock, "reply 4 62 02 -> 62 03 FF 00 00 FE FE");
            var events = new List<DeviceEventArgs>();
            controller.onDeviceEvent += e => events.Add(e);

            Assert.True(controller.sendLockOperation(4, true));
            Assert.True(controller.sendDoorLockOperationCommand(4, false, null, QueuePriority.DefaultCommand));
            Assert.True(controller.requestDoorLockStatus(4, null, QueuePriority.DefaultCommand));
            Stick.Flush();
            // The logging get carries record number 7 as 4C 03 07.
            Assert.True(controller.sendDoorLockLoggingGet(4, 7, null, QueuePriority.Low));

            Assert.Equal(new[] { "node 4: 62 01 FF", "node 4: 62 01 00", "node 4: 62 02", "node 4: 4C 03 07" }, SentFrames());
            Assert.IsType<EntryControlZNode>(Node(4));
            Assert.Equal(0xFF, Node(4).level);
            var ev = Assert.Single(events);
            Assert.Equal(DeviceEventTypes.DoorStatusReported, ev.eventType);
            Assert.Equal(4, ev.deviceId);
        }

        [Fact]
        public void LockUserCodesAreCountedReadSetAndDeleted()
        {
            // 63 05 1E gives 30 codes. The slot 3 report carries the ASCII digits 31 32 33 34,
            // read as "1234". The set and the delete are answered with a slot 5 report: status 01
            // with the code, then status 00 with none.
            Connect("controller 1", Lock,
                "reply 4 63 04 -> 63 05 1E",
                "reply 4 63 02 03 -> 63 03 03 01 31 32 33 34",
                "reply 4 63 01 05 01 -> 63 03 05 01 39 38 37 36",
                "reply 4 63 01 05 00 -> 63 03 05 00");
            var lockNode = (EntryControlZNode)Node(4);

            Assert.Equal(30, controller.getMaxUserCodes(4));
            Assert.Equal("1234", controller.getUserCode(4, 3));
            // setDoorUserCode sends status 01 with the code's ASCII bytes and stores the reported
            // code in entryCodes.
            Assert.True(controller.setDoorUserCode(4, 5, "9876"));
            Assert.Equal("9876", lockNode.entryCodes[5]);
            CommandResult deleted = controller.deleteUserCode(4, 5);
            Assert.True(deleted.success);
            // After the delete the slot holds an empty string, not null.
            Assert.Equal("", lockNode.entryCodes[5]);

            Assert.Equal(new[] { "node 4: 63 04", "node 4: 63 02 03", "node 4: 63 01 05 01 39 38 37 36", "node 4: 63 01 05 00" }, SentFrames());
        }

        [Fact]
        public void ConfigurationParametersAreReadBackAndSet()
        {
            Connect("controller 1", Configurable, "reply 5 70 05 0A -> 70 06 0A 02 FE D4");

            // The reply carries size 2 and FE D4. Read as a signed big-endian value this is -300:
            // 0xFED4 is 65236, minus 65536.
            ConfigurationCommandResult read = controller.getConfigurationValue(5, 10);
            Assert.True(read.success);
            Assert.Equal(2, read.size);
            Assert.Equal(new byte[] { 0xFE, 0xD4 }, read.paramValue);
            Assert.Equal(-300, read.paramIntValue);

            // Setting -300 at size 2 writes the same FE D4; 7 at size 1 is 07, and 70000 at size 4
            // is 00 01 11 70.
            Assert.True(controller.setConfigurationValue(5, 10, 2, -300).success);
            Assert.True(controller.setConfiguration(5, 12, 1, 7, QueuePriority.DefaultCommand).success);
            Assert.True(controller.setConfiguration(5, 13, 4, 70000, null, QueuePriority.DefaultCommand).success);
            controller.requestConfiguration(5, 10, null, QueuePriority.DefaultCommand);
            Stick.Flush();

            // Waits for the send, not for a report (none comes) nor the whole 10 s.
            var watch = Stopwatch.StartNew();
            controller.setConfigurationValueAndWaitForSend(5, 11, 1, 5);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "waited " + watch.Elapsed);

            Assert.Equal(new[] { "node 5: 70 05 0A", "node 5: 70 04 0A 02 FE D4", "node 5: 70 04 0C 01 07", "node 5: 70 04 0D 04 00 01 11 70",
                "node 5: 70 05 0A", "node 5: 70 04 0B 01 05" }, SentFrames());
        }

        [Fact]
        public void ConfigurationValuesOfZeroOrBelowTakeTheGivenSize()
        {
            Connect("controller 1", Configurable);

            // Zero and negative values are written in two's complement across the given size: -2
            // is FF FE at size 2 and FF FF FF FE at size 4.
            controller.setConfiguration(5, 1, 1, 0, QueuePriority.DefaultCommand);
            controller.setConfiguration(5, 2, 2, -2, QueuePriority.DefaultCommand);
            controller.setConfiguration(5, 3, 4, -2, QueuePriority.DefaultCommand);

            Assert.Equal(new[] { "node 5: 70 04 01 01 00", "node 5: 70 04 02 02 FF FE", "node 5: 70 04 03 04 FF FF FF FE" }, SentFrames());
        }

        [Fact]
        public void AssociationsAndSceneControllerSetup()
        {
            Connect("controller 1", Dimmer, "reply 2 85 02 01 -> 85 03 01 05 00 01 03");

            // Arguments run node, target node, group. setAssociation(2, 1, 1) adds node 1 to group
            // 1 as 85 01 01 01, and removeAssociation(2, 3, 1) removes node 3 from group 1 as 85
            // 04 01 03.
            Assert.True(controller.setAssociation(2, 1, 1));
            Assert.True(controller.removeAssociation(2, 3, 1));
            // The report 85 03 01 05 00 01 03 lists nodes 1 and 3 after its group, maximum and
            // follow-up bytes.
            Assert.Equal(new byte[] { 1, 3 }, controller.getGroupAssociations(2, 1));
            Assert.True(controller.sendAssociation(2, 1, 2, null));
            Assert.True(controller.sendAssociationRemove(2, 1, 2));
            controller.requestAssociations(2, 3, null, QueuePriority.DefaultCommand);
            // The association command configuration goes out as 9B 03 with its arguments in order,
            // and the scene controller set as 2D 01 01 05 00.
            Assert.True(controller.setAssociationCommandConfiguration(2, 1, 3, 3, 0x20, 0x01, 0xFF));
            Assert.True(controller.setSceneControllerConfSet(2, 1, 5));

            Assert.Equal(new[] { "node 2: 85 01 01 01", "node 2: 85 04 01 03", "node 2: 85 02 01", "node 2: 85 01 02 01", "node 2: 85 04 02 01",
                "node 2: 85 02 03", "node 2: 9B 03 01 03 03 20 01 FF", "node 2: 2D 01 01 05 00" }, SentFrames());
            // Besides the frames, the stick logs two return-route assignments, both from node 2 to
            // node 1.
            Assert.Equal(new[] { "AssignReturnRoute 2 1", "AssignReturnRoute 2 1" }, Stick.Log);
        }

        [Fact]
        public void IrrigationSystemInfoAndValveRun()
        {
            // The reply to the 6B 01 get fills IrrigationData: four valves, a master valve, and
            // two tables of at most 15 entries.
            Connect("controller 1", Irrigation, "reply 6 6B 01 -> 6B 02 01 04 02 0F");

            IrrigationData data = controller.getIrrigationData(6);
            Assert.Equal(4, data.supportedValveCount);
            Assert.True(data.supportsMasterValve);
            Assert.Equal(2, data.valveTables);
            Assert.Equal(15, data.tableMaxSize);
            // Valve 2 for 300 s goes out as 6B 0D 00 02 01 2C, with the duration 300 as 01 2C.
            Assert.True(controller.irrigationValveRun(6, 2, 300));

            Assert.IsType<IrrigationZNode>(Node(6));
            Assert.Equal(new[] { "node 6: 6B 01", "node 6: 6B 0D 00 02 01 2C" }, SentFrames());
        }

        [Fact]
        public void ConfigurationNeverReportedWithinTheWaitFails()
        {
            // There is no reply line, so the get waits out its time and fails.
            Connect("controller 1", Configurable);

            ConfigurationCommandResult read = controller.getConfigurationValue(5, 10);

            Assert.False(read.success);
            Assert.Null(read.paramValue);
            Assert.StartsWith("No configuration parameter could be found.", read.message);
            // Only the one get is sent; the failed read is not retried.
            Assert.Equal(new[] { "node 5: 70 05 0A" }, SentFrames());
        }

        [Fact]
        public void GetUserCodeWaitsForItsOwnReportAndReadsAnUnknownCodeAsEmpty()
        {
            // The stick answers the slot 3 get first with an association report, then a
            // configuration report. getUserCode passes over both while it waits for the user code
            // report.
            Connect("controller 1", Lock,
                "reply 4 63 02 03 -> 85 03 01 05 00 01",
                "reply 4 63 02 03 -> 70 06 0A 01 05",
                "reply 4 63 02 03 -> 63 03 03 01 31 32 33 34",
                "reply 4 63 02 09 -> 63 03 09 00");

            Assert.Equal("1234", controller.getUserCode(4, 3));
            // A report with status 00 and no code bytes reads as an empty string.
            Assert.Equal("", controller.getUserCode(4, 9));
        }

        [Fact]
        public void LockAndIrrigationCallsOnANodeOfAnotherKindGiveNothing()
        {
            // The dimmer is scripted to answer lock and irrigation gets, so the results below come
            // from the node's kind, not from a missing reply.
            Connect("controller 1", Dimmer,
                "reply 2 63 04 -> 63 05 1E",
                "reply 2 63 02 -> 63 03 01 01 31 32",
                "reply 2 63 01 -> 63 03 01 00",
                "reply 2 6B 01 -> 6B 02 01 04 02 0F");

            // Each call gives its no-result value: -1 for the count, null for the code and the
            // irrigation data, and a failed result with no message.
            Assert.Equal(-1, controller.getMaxUserCodes(2));
            Assert.Null(controller.getUserCode(2, 1));
            CommandResult deleted = controller.deleteUserCode(2, 1);
            Assert.False(deleted.success);
            Assert.Null(deleted.message);
            Assert.Null(controller.getIrrigationData(2));
        }
    }
}
