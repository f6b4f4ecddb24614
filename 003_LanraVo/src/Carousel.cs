namespace LanraVo
{
    /// <summary>
    /// Disc-changer add-ons implement this. Matching is by name and ignores case.
    /// </summary>
    public interface Carousel
    {
        void Initialize();
        string VendorID { get; }
        string path { set; }
    }
}
