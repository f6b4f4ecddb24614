/*
 * Declares an empty class with a parameterless constructor and no state.
 */
namespace InControlZWaveController
{
    public class ZWaveCommandCreator
    {
        public ZWaveCommandCreator()
        {

        }
    }
}
