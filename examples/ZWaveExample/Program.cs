/*
 * The node id and level are parsed as bytes. Handlers are attached before connect, so events
 * raised by the node's answers are printed. The level of the node is read only after Stick.Flush.
 * Every frame listed in Stick.Sent is printed before disconnecting.
 */
using System;
using System.Linq;
using InControlZWaveController;
using SELNERIO.HA.DeviceController.Common;
using Zensys.PCController.Controllers;
using ZWaveStick;

namespace ZWaveExample
{
    /// <summary>
    /// Hosts the Z-Wave controller on a stick file: lists the devices, sets a node's level, reads it
    /// back, and prints what the stick sent and the events that the node's answers raised.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ZWaveExample.exe <stick file> <node id> <level 0-99>");
                return 1;
            }
            // byte.Parse throws for non-numbers or values outside 0-255, and the 0-99 range in the
            // usage is not checked here.
            byte nodeId = byte.Parse(args[1]);
            byte level = byte.Parse(args[2]);

            var controller = new Controller(args[0]);
            controller.onDeviceEvent += e => Console.WriteLine("event: node {0} {1} {2}", e.deviceId, e.eventType, e.eventValue);
            controller.onControllerError += message => Console.WriteLine("controller error: " + message);
            controller.nodeCommunicationFailed += (node, command) => Console.WriteLine("event: node {0} failed {1}", node, command);
            // This handler receives a node object, and its nodeId is what gets printed.
            controller.onDeviceError += (node, message) => Console.WriteLine("event: node {0} error {1}", node.nodeId, message);

            controller.connect(false, null);
            Console.WriteLine("connected: {0}, controller node {1}", controller.isConnected, controller.id);
            foreach (ZNode node in controller.devices)
            {
                // First throws if the document model has no device with this node's id.
                var info = ControllerManager.Instance.DocumentModel.Devices.First(d => d.Id == node.nodeId);
                Console.WriteLine("device {0} ({1}) listening {2} classes {3}", node.nodeId, node.type, node.IsListening,
                    string.Join(" ", info.SupportedCommandClasses.Select(c => c.ToString("X2"))));
            }

            // setLevel and sendMultiLevelGet are given the same DefaultCommand priority, and their
            // return values are printed as they come back.
            Console.WriteLine("set level of node {0} to {1}: {2}", nodeId, level, controller.setLevel(nodeId, level, QueuePriority.DefaultCommand));
            Console.WriteLine("level asked of node {0}: {1}", nodeId, controller.sendMultiLevelGet(nodeId, QueuePriority.DefaultCommand));
            Stick.Flush();
            // First throws if the node id given is not among the controller's devices.
            Console.WriteLine("level reported by node {0}: {1}", nodeId, controller.devices.First(n => n.nodeId == nodeId).level);

            // Each frame prints through its own ToString.
            foreach (Frame frame in Stick.Sent)
                Console.WriteLine("frame sent to " + frame);
            controller.disconnect();
            // The value printed is the negation of isConnected, so true means the controller
            // reports that it is no longer connected.
            Console.WriteLine("disconnected: {0}", !controller.isConnected);
            return 0;
        }
    }
}
