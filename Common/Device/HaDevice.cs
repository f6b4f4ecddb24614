/*
 * Declares an empty class; the code here gives it no members.
 */
namespace SELNERIO.HA.DeviceController.Common.Device
{
    public class HaDevice
    {
    }
}
