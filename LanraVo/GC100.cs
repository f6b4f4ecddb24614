using System;
using System.Text;
using System.Net.Sockets;

namespace LanraVo
{
    /// <summary>
    /// Sending infrared commands using GlobalCache GC100 transceiver
    /// </summary>
    public class GC100 : TcpClient, IRTransmitter
    {
        /// <summary>
        /// Initializing the device
        /// </summary>
        /// <param name="ip">IP Address</param>
        /// <param name="port">Port number</param>
        /// <returns></returns>
        bool IRTransmitter.Initialize(string ip, int port)
        {
            // The address and port are stored before connecting, so SendCommand can reconnect to
            // them later even if this first connect fails.
            ip_address = ip;
            port_num = port;
            try
            {
                this.Connect(ip_address, port_num);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// IP Address
        /// </summary>
        string IRTransmitter.ip
        {
            get { return ip_address; }
            set { ip_address = value; }
        }

        /// <summary>
        /// Port Number
        /// </summary>
        int IRTransmitter.port
        {
            get { return port_num; }
            set { port_num = value; }
        }
        
        /// <summary>
        /// Send a command to the GC100
        /// </summary>
        /// <param name="frequency">Command Frequency</param>
        /// <param name="emitter">Emitter Port Number (1, 2, 3a, 3b)</param>
        /// <param name="repeat">Number of times to send the command</param>
        /// <param name="command">Command to send</param>
        /// <returns>Returns an empty string if successful. Otherwise, returns the error message.</returns>
        string IRTransmitter.SendCommand(int frequency, int emitter, int repeat, string command)
        {
            // Reconnect if the client got disconnected
            if (!this.Connected)
            {
                // A failed reconnect returns the exception message without sending anything, so
                // callers must treat any non-empty return as an error.
                try
                {
                    // A socket that was connected once can't connect again: a new one takes its place.
                    this.Client.Close();
                    this.Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    this.Active = false;
                    this.Connect(ip_address, port_num);
                }
                catch (Exception ex)
                {
                    return ex.Message; 
                }
            }

            // Send confim command to GC100
            Encoding ourencoding = Encoding.Default;
            // Builds one "sendir,2:<emitter>,<id>,<frequency>,<repeat>,<pulses>" line ending in a
            // carriage return. Carriage returns inside the command are stripped so the single one
            // at the end closes the line. For example, emitter 1, id 0, frequency 38000 and repeat
            // 1 give "sendir,2:1,0,38000,1,..." followed by the pulse data.
            byte[] outbyte = ourencoding.GetBytes("sendir,2:" + emitter + "," + id + "," + frequency + "," + repeat + "," + command.Replace("\r", "") + "\r");
            this.Client.Send(outbyte);
            outbyte = null;
            // The id rises by one after every command sent through this instance and is never
            // reset.
            id++;
            return string.Empty;
        }

        private string ip_address;
        private int port_num;
        private int id = 0;
    }


}
