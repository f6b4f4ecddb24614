namespace LanraVo
{
    public interface IRReceiver
    {
        /// <summary>
        /// Opens the receiver on the given serial port number.
        /// </summary>
        bool Initialize(int comPort);
        string LearnCommand();
        int port {get; set;}
    }
}
