/*
 * Contract for a lighting controller that connects, adds, removes and updates devices.
 */
namespace LanraVo
{
    public interface Lighting
    {
        bool Initialize();
        bool Connect();
        bool Disconnect();
        int AddDevice();
        int RemoveDevice();
        bool UpdateDevices();
        string database { set; }
    }
}
