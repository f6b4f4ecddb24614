/*
 * Builds one HaCommand from the command line: the third argument is its kind, and each later
 * key=value argument becomes an entry of its data. Every handler is attached before connect, so
 * events raised while connecting are printed as well. Fixed sleeps take the place of waiting for
 * the connection and for the send to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SELNERIO.HA.DeviceController.Common;

// Connects to the automation server, prints each event the client raises, sends one command, disconnects.
// usage: SocketClientExample.exe <host> <port> <commandType> [key=value ...]
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: SocketClientExample.exe <host> <port> <commandType> [key=value ...]");
            return 1;
        }
        var client = new InControl.SocketClient.SocketClient(args[0], int.Parse(args[1]), "");
        client.onSceneActivationButtonPressed += (id, scene) => Console.WriteLine($"scene activated: device {id}, scene {scene}");
        client.onDeviceError += (id, message) => Console.WriteLine($"device error: device {id}, \"{message}\"");
        client.onDeviceRecovered += id => Console.WriteLine($"device recovered: device {id}");
        client.onDevicesChanged += devices => Console.WriteLine($"devices changed: {devices.Count} devices");
        client.onDismissMessage += (s, e) => Console.WriteLine("dismiss message");
        client.onRaiseMessage += (message, title) => Console.WriteLine($"message: \"{title}\": \"{message}\"");
        client.onHistoryItemReceived += item => Console.WriteLine($"history item received ({item.GetType().Name})");
        // Each topology item prints as its node id and routing bytes, and the items are joined by
        // "; ".
        client.onTopologyReceived += topology => Console.WriteLine("topology: " + string.Join("; ", topology.Select(t => $"node {t.nodeId} routing [{string.Join(",", t.routing)}]")));
        client.onRecoveryModeStarted += started => Console.WriteLine($"recovery mode started: {started}");
        client.onManufacturerInfoReceived += info => Console.WriteLine("manufacturer info: " + (info == null ? "none" : info.GetType().Name));
        client.onNodeHealed += (node, success) => Console.WriteLine($"node healed: node {node}, success {success}");
        // The device id can be null, and it prints as "none" when it is.
        client.onStatusUpdate += (id, message, percent, showPercent, showStatus) =>
            Console.WriteLine($"status: device {id?.ToString() ?? "none"}, \"{message}\", {percent}%, showPercent {showPercent}, showStatus {showStatus}");
        // The s format prints both times in sortable ISO form.
        client.onRoomOccupancyChange += (room, occupied, timerStart, timeout, start) =>
            Console.WriteLine($"room occupancy: room {room}, occupied {occupied}, timer started {timerStart:s}, timeout {timeout}, occupied since {start:s}");
        client.onSceneTriggerLogReceived += logs => Console.WriteLine($"scene trigger logs: {logs.Count} entries");
        client.onIrrigationDataReceived += (id, data) => Console.WriteLine(data == null ? $"irrigation data: device {id}, none" :
            $"irrigation data: device {id}, valves {data.supportedValveCount}, master valve {data.supportsMasterValve}, table size {data.tableMaxSize}, tables {data.valveTables}");

        client.connect();
        // The wait is a fixed two seconds, and isConnected shows whether the connection was made
        // within that time.
        Thread.Sleep(2000);
        Console.WriteLine("connected: " + client.isConnected);

        var data = new Dictionary<string, object>();
        // Only the first '=' splits a pair: "room=3" gives key "room" and value "3", while "a=b=c"
        // gives key "a" and value "b=c". Values stay strings, and a repeated key keeps its last
        // value.
        foreach (string pair in args.Skip(3))
        {
            // For an argument without '=', IndexOf returns -1 and Substring(0, -1) then throws.
            int eq = pair.IndexOf('=');
            data[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
        // commandData carries the whole dictionary; with no key=value arguments it is empty.
        client.sendMessage(new HaCommand { commandType = args[2], commandData = data });
        Console.WriteLine("sent: " + args[2]);
        // The pauses give the send and the disconnect time to complete before Main returns.
        Thread.Sleep(500);
        client.disconnect();
        Thread.Sleep(500);
        return 0;
    }
}
