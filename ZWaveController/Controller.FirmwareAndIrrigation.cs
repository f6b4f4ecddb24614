/*
 * Sends node-level Z-Wave operations through the controller: neighbor-update healing, a
 * multilevel-switch stop, firmware update, irrigation queries and valve runs. Most methods resolve
 * a node id to its IDeviceInfo with getNativeDevice, build command bytes through xmlDataManager or
 * CcIrrigation, and pass them to sendCommand with a queue priority. healNode serialises on the
 * static sendCommandSync lock, which all Controller instances share. getIrrigationData pairs a
 * background send with a wait handle carried in a CommandQueueItem, then reads the report the node
 * object has stored. updateFirmware picks a firmware-update path from the command classes the
 * device lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using SELNERIO.HA.DeviceController.Common;

using Zensys.PCController.Classes;

using Zensys.ZWave.Application;
using Zensys.ZWave.Devices;
using Zensys.ZWave.Enums;
using Zensys.ZWave.ZWaveHAL.Actions;
using Zensys.ZWave.ZWaveXml.Generated;

namespace InControlZWaveController
{
    /// <summary>
    /// Z-Wave controller class.  
    /// </summary>
    public partial class Controller
    {
        /// <summary>
        /// Static, so one lock object is shared across all Controller instances; healNode holds it
        /// for the whole sleep, request and topology reload.
        /// </summary>
        private static object sendCommandSync = new object();

        public delegate void ControllerErrorEventHandler(string errorMessage);

        public delegate void DeviceLogEventHandler(ZNode device, bool incomingMessage, string logMessage);

        public delegate void DeviceErrorEventHandler(ZNode device, string message);

        public delegate void DeviceOkEventHandler(ZNode device);

        public delegate void NodeDelayedEventHandler(byte nodeId, double delayMs, string commandName);

        public delegate void DeviceLevelChangedEventHandler(ZNode device);

        public delegate void NodeCommsFailed(byte nodeId, string commandName);

        public delegate void DeviceInclusionStatusChange(byte? nodeId, InclusionStatus status);

        public delegate void FirmwareStatusChange(byte nodeId, FirmwareStatus status, double percentComplete, string message);

        public delegate void NodeCCReportChangedEventHandler(ZNode device, CommandClassReport report, string keyName);

        public delegate void SceneActivatedEventHandler(ZNode device, byte sceneId);

        /// <summary>
        /// Asks the controller to refresh one node's neighbor list, then reloads the topology.
        /// Returns true only when the request status is Done, so any other status gives false even
        /// though the topology is still reloaded.
        /// </summary>
        public bool healNode(byte nodeId)
        {
            bool result = false;

            lock (Controller.sendCommandSync)
            {

                // Waits 2 seconds inside the lock, so any other caller locking sendCommandSync is
                // also held off for at least this long.
                Thread.Sleep(2000);
                RequestNeighborUpdateStatuses status = this.controller.RequestNodeNeighborUpdate(nodeId);
                this.reloadTopology();
                result = (status == RequestNeighborUpdateStatuses.Done);
            }
            return result;

        }

        /// <summary>
        /// Builds SWITCH_MULTILEVEL_STOP_LEVEL_CHANGE at class version 1 with no parameters and
        /// sends it without a queue item, so nothing waits for a reply; the result is whatever
        /// sendCommand reports.
        /// </summary>
        public bool sendMultiLevelStop(byte nodeId, QueuePriority queuePriority)
        {

            IDeviceInfo device = this.getNativeDevice(nodeId);

            string classname = "COMMAND_CLASS_SWITCH_MULTILEVEL";
            byte classVersion = 1;
            string commandname = "SWITCH_MULTILEVEL_STOP_LEVEL_CHANGE";
            xmlDataManager.FindCommand(classname, classVersion, commandname);

            //No parameters
            var _params = new List<ParamValue>();

            // The parameter list is empty, so the command carries only what FillCommand adds for
            // the class and command names.
            var paramAsBytes = xmlDataManager.FillParameters(_params);
            byte[] cmdData = xmlDataManager.FillCommand(classname, commandname, paramAsBytes);

            return this.sendCommand(device, cmdData, null, queuePriority);

        }

        /// <summary>
        /// Returns true whenever it completes without throwing, whichever update path, if any, was
        /// taken. A device that lists neither firmware-update class gets no update but still
        /// returns true.
        /// </summary>
        public bool updateFirmware(byte nodeId, string fileName)
        {

            // Recorded before any other step, so it is set even when no update path is taken.
            this.firmwareUpdatingNodeId = nodeId;

            IDeviceInfo device = this.getNativeDevice(nodeId);

            ZNode znode = this.getNode(nodeId);

            // firmwareUpdateV2 reads and converts the same file again on its own and computes its
            // checksum with the static calcCrc16.
            SortedList<short, List<byte>> hexDataAsSortedList = HexFileHelper.ReadIntelHexFile(fileName, 0xff);

            byte[] data = HexFileHelper.GetBytes(hexDataAsSortedList, 0xff);

            var crc = Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.CalcCrc16(new List<byte>(data));

            string crcString = Zensys.Framework.Tools.ToHexString((ushort)crc);

            bool isFirmwareUpdateMD_V2 = false;

            bool isFirmwareUpdateMD_V3 = false;

            // V2 wins whenever the device lists it: the loop breaks on V2, while V3 only sets its
            // flag and keeps scanning. Example: classes listed as V3 then V2 leave both flags
            // true, and the V2 branch below is tested first.
            foreach (byte cc in device.SupportedCommandClasses)
            {

                if (cc == (COMMAND_CLASS_FIRMWARE_UPDATE_MD_V2.ID))
                {
                    isFirmwareUpdateMD_V2 = true;
                    break;
                }
                else if (cc == (COMMAND_CLASS_FIRMWARE_UPDATE_MD_V3.ID))
                {
                    isFirmwareUpdateMD_V3 = true;
                    isFirmwareUpdateMD_V2 = false;
                    continue;
                }
                
            }

            if (isFirmwareUpdateMD_V2)
            {

                // The node's stored manufacturer and firmware id strings have their spaces
                // stripped and are parsed as hex; firmwareUpdateV2 proceeds only if each parses to
                // exactly two bytes.
                this.firmwareUpdateV2(device, fileName, Zensys.Framework.Tools.FromHexString(znode.manufacturerIdString.Replace(" ", "")), Zensys.Framework.Tools.FromHexString(znode.firmwareId.Replace(" ", "")));

            }
            else if (isFirmwareUpdateMD_V3)
            {

                this.firmwareUpdateV3(device, fileName, Zensys.Framework.Tools.FromHexString(znode.manufacturerIdString.Replace(" ", "")), Zensys.Framework.Tools.FromHexString(znode.firmwareId.Replace(" ", "")));

            }


            return true;

        }

        /// <summary>
        /// Runs the HAL FirmwareMetaDataUpdateAction through ControllerManager.DoAction. It passes
        /// the document model's controller, the device, the image bytes, the two manufacturer id
        /// bytes, the two firmware id bytes and the CRC split high byte first. Any other id length
        /// makes the method a no-op.
        /// </summary>
        private void firmwareUpdateV2(IDeviceInfo device, string fileName, byte[] manufacturerId, byte[] firmwareId)
        {
            if (manufacturerId.Length == 2 && firmwareId.Length == 2)
            {
                SortedList<short, List<byte>> hexDataAsSortedList = HexFileHelper.ReadIntelHexFile(fileName, 0xff);

                byte[] data = HexFileHelper.GetBytes(hexDataAsSortedList, 0xff);

                var crc = calcCrc16(new List<byte>(data));

                // Example: a CRC of 0x1234 is passed as (byte)(crc >> 8) = 0x12 and then (byte)crc
                // = 0x34. For a negative short the shift sign-extends, but the byte cast still
                // keeps only bits 15 to 8.
                ControllerManager.DoAction(new ProcedureCaller<IController, IDeviceInfo, byte[], byte, byte, byte, byte, byte, byte>(Zensys.PCController.Controllers.ControllerManager.Instance.Actions.ControllerFormActions.ControllerHAL.FirmwareMetaDataUpdateAction),
                   new object[] { ControllerManager.DocumentModel.Controller, device, data, manufacturerId[0], manufacturerId[1], firmwareId[0], firmwareId[1], (byte)(crc >> 8), (byte)(crc), },
                    "Updating firmware", true, 0);

                // Blocks the calling thread for 5 seconds after DoAction returns, so
                // updateFirmware returns no sooner than that.
                System.Threading.Thread.Sleep(5000);
            }
        }

        private void firmwareUpdateV3(IDeviceInfo device, string fileName, byte[] manufacturerId, byte[] firmwareId)
        {
        }

        /// <summary>
        /// Computes a 16-bit CRC, most significant bit first. For each data bit it XORs the bit
        /// with the register's top bit, shifts the register left, and XORs in POLY when that result
        /// is 1. Example: the first bit of byte 0x80 is 1 and the seed 0x1D0F has top bit 0, so the
        /// register becomes 0x3A1E and is XORed with POLY. An empty list returns the seed
        /// unchanged.
        /// </summary>
        public static short calcCrc16(List<byte> data)
        {

            short pinit = 0x1D0F;

            short polynom = POLY;

            short crc = pinit; //Initial value

            foreach (byte bt in data)
            {

                // i walks 0x80, 0x40, ... 0x01 and reaches 0 after eight shifts, so each byte
                // contributes exactly eight steps.
                for (byte i = 0x80; i != 0; i >>= 1)
                {

                    // crc is a short promoted to int, so masking with 0x8000 tests bit 15 whatever
                    // the sign.
                    byte bit = (byte)(Convert.ToByte(!((bt & i) == 0)) ^ Convert.ToByte(!((crc & 0x8000) == 0)));

                    // The cast back to short drops the bit shifted out of position 15.
                    crc = (short)(crc << 1);

                    if (bit != 0)
                    {

                        crc = (short)(crc ^ polynom);

                    }

                }
               
            }

            return crc;

        }

        /// <summary>
        /// Sends the irrigation get built by CcIrrigation, attaching qItem so that
        /// getIrrigationData's wait handle travels with the command.
        /// </summary>
        private bool requestIrrigationGet(byte nodeId, CommandQueueItem qItem, QueuePriority queuePriority)
        {
            IDeviceInfo device = this.getNativeDevice(nodeId);

            byte[] cmdData = CcIrrigation.prepareIrrigationGet(this.xmlDataManager, device);

            return this.sendCommand(device, cmdData, qItem, queuePriority);
        }

        /// <summary>
        /// Returns null on a 35-second timeout, when the node is not an IrrigationZNode, or when
        /// the node has no irrigationReport yet. Otherwise it builds an IrrigationData from the
        /// stored report's fields.
        /// </summary>
        public IrrigationData getIrrigationData(byte nodeId)
        {

            // Manual reset, so once set the event stays signalled until it is disposed; the queue
            // item names IRRIGATION_SYSTEM_INFO_REPORT as its waitTriggerCommandName.
            var evt = new EventWaitHandle(false, EventResetMode.ManualReset);

            try
            {
                var qItem = new CommandQueueItem
                {
                    eventWaitHandle = evt,
                    waitTriggerCommandName = "IRRIGATION_SYSTEM_INFO_REPORT"
                };

                // The send runs on a separate thread so this thread can start waiting on evt
                // straight away; IsBackground keeps that thread from holding the process open.
                Thread thread = new Thread(delegate ()
                {
                    //request a IRRIGATION_SYSTEM_INFO_GET
                    this.requestIrrigationGet(nodeId, qItem, QueuePriority.Low);

                });

                thread.IsBackground = true;

                thread.Start();

                if (evt.WaitOne(35000))
                {
                    
                    if (this.getNode(nodeId) is IrrigationZNode zNode)
                    {
                        if (zNode.irrigationReport != null)
                        {
                            return new IrrigationData() { supportedValveCount = zNode.irrigationReport.supportedValveCount, supportsMasterValve = zNode.irrigationReport.supportsMasterValve, tableMaxSize = zNode.irrigationReport.tableMaxSize, valveTables = zNode.irrigationReport.valveTables };
                        }
                    }

                }
                else
                {
                    return null;
                }

            }
            finally
            {

                // Runs on every exit path, including the null return on timeout.
                if (evt != null)
                {
                    evt.Dispose();
                }
            }

            return null;

        }

        /// <summary>
        /// valveId is cast to byte, so in the default unchecked context only its low 8 bits are
        /// sent: 300 becomes 44. The command goes at low priority without a queue item.
        /// </summary>
        public bool irrigationValveRun(byte nodeId, int valveId, int durationSeconds)
        {
            IDeviceInfo device = this.getNativeDevice(nodeId);

            var cmdData = CcIrrigation.prepareValveRun(this.xmlDataManager, device, (byte)valveId, durationSeconds);

            return this.sendCommand(device, cmdData, null, QueuePriority.Low);
        }

        /// <summary>
        /// Bundles the arguments of one send with a wait handle and a success flag, so they travel
        /// together as a single object.
        /// </summary>
        private class SendCommandData
        {
            public IDeviceInfo device { get; set; }

            public byte[] commandData { get; set; }

            public CommandQueueItem commandQueueItem { get; set; }

            public QueuePriority priority { get; set; }

            public EventWaitHandle waitHandle { get; set; }

            public bool success { get; set; }
        }

    }

}
