/*
 * For each of four contract names, loads the add-ons in the folder given first, prints each one's
 * type and assembly, and creates it. The argument count then chooses what is done with it: 7 or 8
 * arguments turn on sending, and 2 or 8 turn on learning.
 */
using System;
using LanraVo;

// Host of the LanraVo add-ons: finds them in a folder, creates each and drives it.
// Usage: LanraVoExample.exe folder [ip port frequency emitter repeat pulses] [comPort]
class Program
{
    static int Main(string[] args)
    {
        // The accepted counts are the folder alone, the folder with a COM port, the folder with
        // the six send values, or all eight.
        if (args.Length != 1 && args.Length != 2 && args.Length != 7 && args.Length != 8)
        {
            Console.WriteLine("usage: LanraVoExample.exe folder [ip port frequency emitter repeat pulses] [comPort]");
            return 1;
        }
        bool send = args.Length >= 7;
        // With 2 arguments the COM port is args[1], and with 8 it is args[7], so the receiver
        // reads the last argument in both cases.
        bool learn = args.Length == 2 || args.Length == 8;
        foreach (string contract in new[] { "Carousel", "IRReceiver", "IRTransmitter", "Lighting" })
        {
            foreach (PluginManager.Plugin plugin in PluginManager.LoadPlugins(args[0], contract))
            {
                Console.WriteLine(contract + ": " + plugin.TypeName + " in " + plugin.AssemblyPath);
                object addOn = PluginManager.CreateInstance(plugin);
                // When sending is off, a transmitter fails this test and is still checked against
                // the receiver and lighting branches.
                if (addOn is IRTransmitter transmitter && send)
                {
                    Console.WriteLine("  Initialize: " + transmitter.Initialize(args[1], int.Parse(args[2])));
                    string error = transmitter.SendCommand(int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), args[6]);
                    // An empty string from SendCommand counts as success, and any other text is
                    // printed as the error.
                    Console.WriteLine("  SendCommand: " + (error == "" ? "sent" : error));
                }
                else if (addOn is IRReceiver receiver && learn)
                {
                    Console.WriteLine("  Initialize: " + receiver.Initialize(int.Parse(args[args.Length - 1])));
                    string[] learnt = receiver.LearnCommand();
                    // Two strings are read as frequency and pulses; any other length is printed as
                    // an error taken from the first element.
                    Console.WriteLine(learnt.Length == 2 ? "  frequency: " + learnt[0] + "\n  pulses: " + learnt[1] : "  error: " + learnt[0]);
                }
                else if (addOn is Lighting lighting)
                {
                    Console.WriteLine("  Initialize: " + lighting.Initialize());
                    Console.WriteLine("  Connect: " + lighting.Connect());
                    Console.WriteLine("  UpdateDevices: " + lighting.UpdateDevices());
                    Console.WriteLine("  Disconnect: " + lighting.Disconnect());
                }
            }
        }
        // Returns 0 even when no add-on was found or a call reported an error.
        return 0;
    }
}
