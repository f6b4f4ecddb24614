namespace LanraVo
{
    public interface IRTransmitter
    {
        /// <summary>
        /// Transmitter is reached over the network at the given address and port.
        /// </summary>
        bool Initialize(string ip, int port);
        string SendCommand(int frequency, int emitter, int repeat, string command);
        string ip {get; set;}
        int port {get; set;} 
    }
}
