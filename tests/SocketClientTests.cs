/*
 * Exercises SocketClient against an AutomationServer on a loopback port. Each test starts a server
 * with a scripted list of JSON messages, connects a client and polls until an event fires. Most
 * message tests go through Receive, which appends a dismissControllerMessage to the script and
 * records every raised event as a line of text, so the order and values of events can be compared
 * as one array. Msg builds messages carrying Json.NET $type names, the shape the client reads.
 * Each test frees its client and server in a finally block, so a timed-out wait does not leave a
 * listener holding the port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AutomationServerStandIn;
using InControl.SocketClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELNERIO.HA.DeviceController.Common;
using Xunit;

public class SocketClientTests
{
    /// <summary>
    /// Assembly-qualified Json.NET type name for Dictionary&lt;string, object&gt;; Msg writes it as
    /// commandData's $type so the client can rebuild the data as that dictionary.
    /// </summary>
    const string Dict = "System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.Object, mscorlib]], mscorlib";
    const string Asm = "SELNERIO.HA.DeviceController.Common";
    const string G1 = "0f8fad5b-d9cb-469f-a165-70867728950e", G2 = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    /// <summary>
    /// Asks the OS for an unused loopback port by listening on port 0 and reading back the port it
    /// was given. The listener is stopped at once so that the server or a test can bind that
    /// number.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Polls done every 20 ms for up to 10 seconds, then checks it once more. A condition that
    /// turns true at the deadline still passes, and one never met fails with "timed out" instead of
    /// hanging the run.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until)
            Thread.Sleep(20);
        Assert.True(done(), "timed out");
    }

    /// <summary>A server message as the client expects it: commandData is a Dictionary named by its $type, first.</summary>
    static string Msg(string type, object data = null)
    {
        // $type is added before the other properties because Json.NET, with default metadata
        // handling, reads $type only when it is the first property of an object.
        var root = new JObject(new JProperty("$type", Asm + ".HaCommand, " + Asm), new JProperty("commandType", type));
        if (data != null)
            root.Add("commandData", new JObject(new JProperty("$type", Dict), JObject.FromObject(data).Properties()));
        return root.ToString(Formatting.None);
    }

    /// <summary>Serves the messages to one client, whose every event is written to a list; ends when the last
    /// message (a dismisscontrollermessage) has come, which shows every earlier one was handled.</summary>
    static List<string> Receive(params string[] messages)
    {
        int port = FreePort();
        // The dismiss message is appended last, so the wait below, which ends on its event, comes
        // after the client has handled every message before it.
        var server = new AutomationServer(port, messages.Concat(new[] { Msg("dismissControllerMessage") }));
        server.Start();
        var client = new SocketClient("127.0.0.1", port, "");
        var seen = new List<string>();
        bool dismissed = false;
        // Events can come from the client's receiving side while the test thread reads, so every
        // write and the final copy take the lock on seen.
        Action<string> add = s => { lock (seen) seen.Add(s); };
        client.onDismissMessage += (s, e) => dismissed = true;
        client.onSceneActivationButtonPressed += (id, scene) => add($"scene {id} {scene}");
        client.onDeviceError += (id, m) => add($"error {id} {m}");
        client.onDeviceRecovered += id => add($"recovered {id}");
        client.onDevicesChanged += d => add($"devices {d.Count}");
        client.onRaiseMessage += (m, t) => add($"message {t}: {m}");
        client.onHistoryItemReceived += h => add($"history {h != null}");
        client.onTopologyReceived += t => add("topology " + string.Join(" ", t.Select(i => i.nodeId + ":" + string.Join(",", i.routing))));
        client.onRecoveryModeStarted += b => add($"recovery {b}");
        client.onManufacturerInfoReceived += i => add($"manufacturer {i != null}");
        client.onNodeHealed += (n, ok) => add($"healed {n} {ok}");
        // A null device id is written as "none", and the percent prints as a double: 42.5 gives
        // "42.5" and 0.0 gives "0".
        client.onStatusUpdate += (id, m, p, sp, ss) => add($"status {id?.ToString() ?? "none"} {m} {p} {sp} {ss}");
        // Dates print in the sortable "s" format. A null start time prints as nothing, which
        // leaves a trailing space in the expected line.
        client.onRoomOccupancyChange += (r, o, t, to, s) => add($"room {r} {o} {t:s} {to} {s:s}");
        client.onSceneTriggerLogReceived += l => add($"logs {l.Count}");
        client.onIrrigationDataReceived += (id, d) =>
            add($"irrigation {id} " + (d == null ? "null" : $"{d.supportedValveCount} {d.supportsMasterValve} {d.tableMaxSize} {d.valveTables}"));
        try
        {
            client.connect();
            WaitFor(() => dismissed);
            // A copy is returned under the lock, so later events cannot change the list being
            // compared.
            lock (seen) return seen.ToList();
        }
        finally
        {
            // Runs even when WaitFor fails, so the client and the server's port are released for
            // the next test.
            client.disconnect();
            server.Stop();
        }
    }

    [Fact]
    public void ConnectsReportsConnectedAndDisconnects()
    {
        int port = FreePort();
        var server = new AutomationServer(port, new[] { Msg("dismissControllerMessage") });
        server.Start();
        try
        {
            var client = new SocketClient("127.0.0.1", port, "");
            bool opened = false;
            client.onDismissMessage += (s, e) => opened = true;
            // isConnected must start false, so that the later true is due to connect.
            Assert.False(client.isConnected);
            client.connect();
            WaitFor(() => opened);
            Assert.True(client.isConnected);
            client.disconnect();
            WaitFor(() => !client.isConnected);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void FailedConnectRebuildsTheSocketSoConnectWorksAgain()
    {
        int port = FreePort();
        var client = new SocketClient("127.0.0.1", port, "");
        // Reads the private socket field by reflection. The test passes only if a failed connect
        // replaces this object with a new one.
        var field = typeof(SocketClient).GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance);
        object first = field.GetValue(client);
        // No server listens on the port yet, so this connect fails; the wait ends once the field
        // holds a different socket.
        client.connect();
        WaitFor(() => field.GetValue(client) != first);
        Assert.False(client.isConnected);

        // The server starts on the same port only after the failure, so the second connect on the
        // same client object must succeed on the rebuilt socket.
        var server = new AutomationServer(port, new[] { Msg("dismissControllerMessage") });
        server.Start();
        try
        {
            bool opened = false;
            client.onDismissMessage += (s, e) => opened = true;
            client.connect();
            WaitFor(() => opened);
            client.disconnect();
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void DeviceMessagesRaiseTheirEventsWithTheSentValues()
    {
        // Two messages test defaults. nodeHealed with no data raises "healed 0 False", and
        // irrigationData with a null deviceId and data lacking $type raises Guid.Empty with null
        // data.
        var seen = Receive(
            Msg("sceneActivatedByDevice", new { sceneId = 3, deviceId = G1 }),
            Msg("deviceReportsError", new { deviceId = G1, message = "no answer" }),
            Msg("deviceReportsRecovery", new { deviceId = G1 }),
            Msg("devices", new { devices = new[] { new { }, new { } } }),
            Msg("device", new { devices = new[] { new { } } }),
            Msg("nodeHealed", new { nodeId = 5, success = true }),
            Msg("nodeHealed", new { }),
            Msg("ManufacturerInfo", new { manufacturerInfo = new JObject(new JProperty("$type", Asm + ".ManufacturerInfo, " + Asm)) }),
            Msg("irrigationData", new { deviceId = G2, irrigationData = new JObject(new JProperty("$type", Asm + ".IrrigationData, " + Asm),
                new JProperty("supportedValveCount", 4), new JProperty("supportsMasterValve", true), new JProperty("tableMaxSize", 8), new JProperty("valveTables", 2)) }),
            Msg("irrigationData", new { deviceId = (string)null, irrigationData = new { supportedValveCount = 4 } }));
        // Both "devices" and "device" raise onDevicesChanged, here with counts 2 and 1.
        Assert.Equal(new[] {
            $"scene {G1} 3", $"error {G1} no answer", $"recovered {G1}", "devices 2", "devices 1", "healed 5 True", "healed 0 False",
            "manufacturer True", $"irrigation {G2} 4 True 8 2", $"irrigation {Guid.Empty} null" }, seen);
    }

    [Fact]
    public void ControllerMessagesRaiseTheirEventsWithTheSentValues()
    {
        // A raiseControllerMessage without a title is raised with the title "Message".
        var seen = Receive(
            Msg("raiseControllerMessage", new { message = "press the button", title = "Inclusion" }),
            Msg("raiseControllerMessage", new { message = "done" }),
            Msg("startedRecoveryMode", new { started = true }),
            Msg("statusMessage", new { message = "healing", percent = 42.5, showPercent = true, showMessage = false, deviceId = G2 }),
            Msg("statusMessage", new { message = "idle", percent = 0.0, showPercent = false, showMessage = true, deviceId = (string)null }),
            Msg("roomUpdate", new { roomId = G1, isOccupied = true, occupanyTimerStartTime = "2024-05-01T10:00:00", occupanyTimeout = "00:15:00", occupancyStartTime = (string)null }));
        // The roomUpdate keys are read as spelled in the message above. The expected line shows
        // the timer start in "s" format, the 00:15:00 timeout, and nothing for the null occupancy
        // start.
        Assert.Equal(new[] {
            "message Inclusion: press the button", "message Message: done", "recovery True",
            $"status {G2} healing 42.5 True False", "status none idle 0 False True",
            $"room {G1} True 2024-05-01T10:00:00 00:15:00 " }, seen);
    }

    [Fact]
    public void ListMessagesRaiseTheirEventsWithTheSentValues()
    {
        // Topology routing is accepted as a base64 string or as a number array, and the whole
        // topology also as a JSON string. Each comes out as a comma-separated list of ids.
        var seen = Receive(
            Msg("events", new { events = new[] { new { }, new { } } }),
            Msg("topologyDevices", new { topology = new object[] { new { nodeId = 1, routing = "AgM=" }, new { nodeId = 2, routing = new[] { 1, 3 } } } }),
            Msg("topologyDevices", new { topology = "[{\"nodeId\":7,\"routing\":[1]}]" }),
            Msg("sceneTriggerLogs", new { logs = new[] { new { }, new { }, new { } } }));
        // Each entry of events raises one history event with a non-null item, so two entries give
        // two history lines.
        Assert.Equal(new[] { "history True", "history True", "topology 1:2,3 2:1,3", "topology 7:1", "logs 3" }, seen);
    }

    [Fact]
    public void MessagesItCannotParseRaiseNothing()
    {
        // Each entry breaks the expected shape in one way. In order: not JSON, no $type, a
        // deviceId that is not a GUID, started sent as a string, and roomUpdate timer keys spelled
        // otherwise than the client reads. Then an unknown commandType, manufacturerInfo with
        // other casing and a $type of another class, and no commandType at all.
        var seen = Receive(
            "not json",
            "{\"commandType\":\"deviceReportsRecovery\",\"commandData\":{\"deviceId\":\"" + G1 + "\"}}",
            Msg("deviceReportsError", new { deviceId = "not a guid", message = "x" }),
            Msg("startedRecoveryMode", new { started = "true" }),
            Msg("roomUpdate", new { roomId = G1, isOccupied = true, occupancyTimerStartTime = (string)null, occupancyTimeout = "00:15:00", occupancyStartTime = (string)null }),
            Msg("unknownKind", new { deviceId = G1 }),
            Msg("manufacturerInfo", new { manufacturerInfo = new JObject(new JProperty("$type", "System.Version, mscorlib")) }),
            "{\"commandData\":null}");
        // The list is empty, yet the dismiss at the end of the script was still handled. So a bad
        // message neither raises an event nor stops the client reading the next one.
        Assert.Empty(seen);
    }

    [Fact]
    public void SendMessageDeliversTheCommandTypeAndData()
    {
        int port = FreePort();
        var server = new AutomationServer(port, new[] { Msg("dismissControllerMessage") });
        var received = new List<string>();
        // Collects each raw string the server receives, under a lock that the wait below shares.
        server.MessageReceived += m => { lock (received) received.Add(m); };
        server.Start();
        var client = new SocketClient("127.0.0.1", port, "");
        try
        {
            bool opened = false;
            client.onDismissMessage += (s, e) => opened = true;
            client.connect();
            // sendMessage is called only after the dismiss event, so the connection is known to be
            // open.
            WaitFor(() => opened);
            client.sendMessage(new HaCommand { commandType = "setLevel", commandData = new Dictionary<string, object> { { "deviceId", G1 }, { "level", 50 } } });
            WaitFor(() => { lock (received) return received.Count == 1; });
            // TypeNameHandling.All lets the $type names the client wrote rebuild commandData as a
            // Dictionary<string, object>.
            var command = JsonConvert.DeserializeObject<HaCommand>(received[0], new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });
            Assert.Equal("setLevel", command.commandType);
            var data = (Dictionary<string, object>)command.commandData;
            Assert.Equal(G1, data["deviceId"]);
            // Json.NET reads an integer into an object-typed value as Int64, so the 50 sent as an
            // int comes back as 50L.
            Assert.Equal(50L, data["level"]);
        }
        finally
        {
            client.disconnect();
            server.Stop();
        }
    }
}
