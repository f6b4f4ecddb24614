using IRInterface;
using System;
using System.Net.Sockets;
using System.Text;

namespace LanraVo
{
    /// <summary>
    /// Sends infrared commands to a network gateway over one TCP connection. The client itself is
    /// the transmitter, so sending uses the inherited socket.
    /// </summary>
    class GC100 : TcpClient, IRTransmitter
    {
        private string ip_address; //for internal use
        private int port_num; //for internal use

        /// <summary>
        /// This method will be called by the IR Lib to initialize the plugin
        /// </summary>
        bool IRTransmitter.Initialize(string ip, int port)
        {
            ip_address = ip;
            port_num = port;

            //Attempt to connect
            try
            {
                // If the connect fails, the address and port are still kept, so SendCommand can
                // retry with them later.
                Connect(ip_address, port_num);
                return true;
            }
            catch
            {
                //If we failed to connect, return false
                return false;
            }
        }

        string IRTransmitter.ip
        {
            get
            {
                return ip_address;
            }
            set
            {
                ip_address = value;
            }
        }

        int IRTransmitter.port
        {
            get
            {
                return port_num;
            }
            set
            {
                port_num = value;
            }
        }

        /// <summary>
        /// Counts the commands sent on this instance. It is never reset, so a reconnect carries on
        /// from the last value.
        /// </summary>
        private int id = 0;
        /// <summary>
        /// This function will be called to send the specified command to the device
        /// </summary>
        /// <param name="frequency">This is the frequency that the command will be sent at</param>
        /// <param name="emitter">This is the physical emitter to send the command on</param>
        /// <param name="repeat">Number of times to resend the command</param>
        /// <param name="command">The command to send to the device</param>
        string IRTransmitter.SendCommand(int frequency, int emitter, int repeat, string command)
        {
            //Make sure we are connected, if not, then attempt to connect
            if (!Connected)
            {
                // On a failed reconnect the error message is returned instead of being thrown. A
                // successful send returns an empty string, so callers tell the two apart by
                // whether the result is empty.
                try
                {
                    Connect(ip_address, port_num);
                }
                catch (Exception e)
                {
                    //Return a string containing the exception
                    return e.Message;
                }
            }

            //Get the bytes to send to the device
            Encoding encoding = Encoding.Default;
            // The command text has its carriage returns removed and exactly one is appended, so a
            // command ending in "\r" is not sent as two lines. The id goes into the second field
            // and rises by one per send, for example 0, then 1, then 2.
            byte[] myByteArr = encoding.GetBytes("sendir,2:" + emitter + "," + id + "," + frequency + "," + repeat + "," + command.Replace("\r", "") + "\r");

            //Send the bits
            Client.Send(myByteArr);

            //Release the byte array
            myByteArr = null;

            //Increment to the next ID
            id++;

            //Return an empty string for success
            return String.Empty;

        }
    }
}
