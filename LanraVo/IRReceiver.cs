/*
 * Contract for an infrared receiver on a COM port that learns commands.
 */
namespace LanraVo
{
    public interface IRReceiver
    {
        bool Initialize(int comPort);
        string[] LearnCommand();
        int port { get; set; }
    }
}
