// Stands in for the SDK's hardware-abstraction actions (Zensys.ZWave.ZWaveHAL, .ZWaveHAL.Actions,
// .SecurityCustomHAL) and for the in-house loader of them (IHAZensys.ZWave.CommandClasses.CustomLoader),
// which also hands the frames that nodes send to the host.
using System;
using Zensys.Framework;
using Zensys.ZWave.Devices;
using Zensys.ZWave.Enums;
using Zensys.ZWave.Events;
using Zensys.ZWave.SerialPortApplication.Devices;
using Zensys.ZWave.ZWaveHAL;

namespace Zensys.ZWave.ZWaveHAL
{
    public enum SubstituteModes { NoSubstitutions, ReplaceSameLowPriority, Enqueue }
}

namespace Zensys.ZWave.SecurityCustomHAL
{
    public class EntryPointHAL
    {
        public CommandClassesStore CustomCommandClassesStore { get; } = new CommandClassesStore();
    }
}

namespace Zensys.ZWave.ZWaveHAL.Actions
{
    public delegate TResult FunctionCaller<TResult, T1>(T1 arg1);
    public delegate TResult FunctionCaller<TResult, T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
    public delegate TResult FunctionCaller<TResult, T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
    public delegate void ProcedureCaller<T1, T2, T3, T4, T5, T6, T7, T8, T9>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9);

    /// <summary>An action to run later: its delegate and arguments (for a send: controller, device, frame, mode).</summary>
    public class QueueAction
    {
        public QueueAction(Delegate actionHandler, object[] actionHandlerParameters, string progressText, bool isCancelable, byte functionId, string name, byte timeout)
        {
            ActionHandler = actionHandler;
            ActionHandlerParameters = actionHandlerParameters ?? new object[0];
            Name = name;
            FunctionId = functionId;
        }

        public Delegate ActionHandler { get; private set; }
        public object[] ActionHandlerParameters { get; private set; }
        public string Name { get; private set; }
        public byte FunctionId { get; private set; }
    }

    public class CommandClassViewActions
    {
        public object mEntryPointHAL = new Zensys.ZWave.SecurityCustomHAL.EntryPointHAL();
        public Action<QueueAction> AddQueueCommandCallback { get; set; }
        public event Action<byte> onCommandAborted;

        public void Initialize(LogManager logManager, ExceptionManager exceptionManager, XmlDataManager xmlDataManager)
        {
        }

        /// <summary>
        /// Sends the frame to the node through the stick; in Enqueue mode, unless the device's queue is
        /// overridden, the frame is held (through AddQueueCommandCallback) until the node wakes up.
        /// </summary>
        public bool SendDataWrapper(IController controller, IDeviceInfo device, byte[] data, SubstituteModes mode)
        {
            if (mode == SubstituteModes.Enqueue && !device.IsCommandQueueOverrided && AddQueueCommandCallback != null)
            {
                AddQueueCommandCallback(new QueueAction(new FunctionCaller<bool, IController, IDeviceInfo, byte[], SubstituteModes>(SendDataWrapper),
                    new object[] { controller, device, data, mode }, "Sending command", true, (byte)SerialApi.Function.SEND_DATA, "Send Data", 0));
                return true;
            }
            Device stick = controller as Device;
            return stick != null && stick.Send(device.Id, data);
        }
    }

    public class NodesViewActions
    {
        public Action<QueueAction> AddQueueCommandCallback { get; set; }
        public Func<QueueAction, object> ExecuteQueueCommandCallback { get; set; }

        public void Initialize(LogManager logManager, ExceptionManager exceptionManager, XmlDataManager xmlDataManager)
        {
        }

        /// <summary>Asks the node for its node information and copies it into the given device.</summary>
        public IDeviceInfo NodeInfoAction(IController controller, byte nodeId, IDeviceInfo device)
        {
            IDeviceInfo info = controller.RequestNodeInfo(nodeId);
            if (info != null && device != null)
            {
                device.Basic = info.Basic;
                device.Generic = info.Generic;
                device.Specific = info.Specific;
                device.SupportedCommandClasses = info.SupportedCommandClasses;
            }
            return info;
        }

        public IDeviceInfo NetworkWideInclusionAction(IController controller)
        {
            return controller.AddNodeToNetwork(Mode.AddNodeAny);
        }

        public IDeviceInfo AddNodeAction(IController controller)
        {
            return controller.AddNodeToNetwork(Mode.AddNodeAny);
        }
    }
}

namespace IHAZensys.ZWave.CommandClasses
{
    using Zensys.ZWave.ZWaveHAL.Actions;

    /// <summary>
    /// Holds the action objects, one set for the whole process (Instance is static), so handlers
    /// attached for an earlier stick still hear the next one until they are detached.
    /// </summary>
    public static class CustomLoader
    {
        static CustomLoader() { Load(); }

        public static CommandClassViewActions CommandClassViewActions { get; private set; }
        public static NodesViewActions NodesViewActions { get; private set; }
        public static CustomLoaderInstance Instance { get; private set; }

        internal static void Load()
        {
            CommandClassViewActions = new CommandClassViewActions();
            NodesViewActions = new NodesViewActions();
            Instance = new CustomLoaderInstance();
        }
    }

    public class CustomLoaderInstance
    {
        public event Action<DeviceAppCommandHandlerEventArgs> OnProcessApplicationCommandHandler;

        /// <summary>Hands a frame that a node sent to the host.</summary>
        public void ProcessApplicationCommand(DeviceAppCommandHandlerEventArgs args)
        {
            OnProcessApplicationCommandHandler?.Invoke(args);
        }
    }
}
