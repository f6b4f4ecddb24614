using System;

using SELNERIO.HA.DeviceController.Common;

using Zensys.ZWave.Devices;

namespace InControlZWaveController
{

    /// <summary>
    /// Class representing a command to queue to a Z-Wave node.
    /// </summary>
    public class ZWaveCommandQueueItem
    {

        public ZWaveCommandQueueItem()
        {
            // Set once at construction, so secondsInQueue counts from when the item was created.
            queuedTime = DateTime.Now;
        }

        /// <summary>
        /// Time when this command was queued.  Can be used to dequeue commands that
        /// are in the queue too long to be useful.
        /// </summary>
        public DateTime queuedTime { get; set; }

        /// <summary>
        /// Device that the command should be sent to.
        /// </summary>
        public IDeviceInfo device { get; set; }

        /// <summary>
        /// Z-Wave command class data in byte array format
        /// </summary>
        public Byte[] commandData { get; set; }

        /// <summary>
        /// Causes the queue to wait until a triggerCommand is seen before moving on to process
        /// the next command.  An example of this would be queueing a BATTERY_GET
        /// whenever a WAKE_UP_NOTIFICATION is seen, without having to queue another WAKE_UP_NOTIFICATION
        /// </summary>
        public CommandQueueItem commandQueueItem { get; set; }

        /// <summary>
        /// Queue priority
        /// </summary>
        public QueuePriority priority { get; set; }

        /// <summary>
        /// Seconds a command has been in queue... could have other uses
        /// </summary>
        public double secondsInQueue
        {
            // Uses local time; a change to the local clock skews the result.
            get
            {
                return (DateTime.Now - this.queuedTime).TotalSeconds;
            }
        }

    }

}
