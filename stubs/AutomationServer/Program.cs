// Stands in for the home-automation server that the socket client connects to: it accepts a client at
// ws://127.0.0.1:<port>/websocket, sends it each message of a file (one JSON message a line) and prints each
// message that the client sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AutomationServerStandIn
{
    public class AutomationServer
    {
        readonly WebSocketServer server;
        readonly List<string> messages;

        /// <summary>Raised with the text of each message a client sends.</summary>
        public event Action<string> MessageReceived;

        public AutomationServer(int port, IEnumerable<string> messages)
        {
            this.messages = messages.ToList();
            server = new WebSocketServer(IPAddress.Loopback, port, false);
            server.AddWebSocketService<Session>("/websocket", () => new Session(this));
        }

        public void Start() { server.Start(); }
        public void Stop() { server.Stop(); }

        class Session : WebSocketBehavior
        {
            readonly AutomationServer owner;
            public Session(AutomationServer owner) { this.owner = owner; }

            protected override void OnOpen()
            {
                foreach (string message in owner.messages)
                    Send(message);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                owner.MessageReceived?.Invoke(e.Data);
            }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: AutomationServer.exe <port> <messages file, one JSON message a line>");
                return 1;
            }
            int port = int.Parse(args[0]);
            var lines = File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0);
            var server = new AutomationServer(port, lines);
            server.MessageReceived += m => Console.WriteLine("received: " + m);
            server.Start();
            Console.WriteLine("listening at ws://127.0.0.1:" + port + "/websocket; Enter stops");
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
