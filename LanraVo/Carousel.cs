/*
 * Contract for a disc carousel: setup, ejecting a slot's disc, and vendor ID.
 */
namespace LanraVo
{
    public interface Carousel
    {
        void Initialize();
        bool Initialize(string path);
        void EjectDisc(int unit, int slot);
        string VendorID { get; }
        string path { set; }
    }
}
