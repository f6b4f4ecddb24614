namespace LanraVo
{
    public class ControlThink : Lighting
    {
        /// <summary>
        /// Explicit interface implementation: callable only through a Lighting reference.
        /// </summary>
        bool Lighting.Initialize()
        {
            return true;
        }

        /// <summary>
        /// Always reports success; no device connection is attempted.
        /// </summary>
        bool Lighting.Connect()
        {
            return true;
        }
    }
}
