/*
 * Groups a command name to wait for, a wait handle and a flag named waitForSendOnly.
 */
using System;
using System.Threading;
using Zensys.ZWave.Application;

namespace InControlZWaveController
{
    public class CommandQueueItem
    {
        public String waitTriggerCommandName { get; set; }
        public EventWaitHandle eventWaitHandle { get; set; }
        public bool waitForSendOnly { get; set; }
    }
}
