namespace LanraVo
{
    /// <summary>
    /// Contract for disc carousels, matched by name when plugins are scanned.
    /// </summary>
    public interface Carousel
    {
        bool Initialize(string path);
        void EjectDisc(int unit, int slot);
        string VendorID { get; }
    }
}
