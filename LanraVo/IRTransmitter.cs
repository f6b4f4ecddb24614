/*
 * Contract for an infrared transmitter reached by IP and port, sending commands.
 */
namespace LanraVo
{
    public interface IRTransmitter
    {
        bool Initialize(string ip, int port);
        string SendCommand(int frequency, int emitter, int repeat, string command);
        string ip { get; set; }
        int port { get; set; }
    }
}
