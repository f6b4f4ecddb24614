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

        /// <summary>
        /// Always reports success; there is no device connection to close.
        /// </summary>
        bool Lighting.Disconnect()
        {
            return true;
        }

        /// <summary>
        /// No device is added, so the count of devices added is 0.
        /// </summary>
        int Lighting.AddDevice()
        {
            return 0;
        }

        /// <summary>
        /// No device is removed, so the count of devices removed is 0.
        /// </summary>
        int Lighting.RemoveDevice()
        {
            return 0;
        }

        /// <summary>
        /// Always reports success; there are no devices to refresh.
        /// </summary>
        bool Lighting.UpdateDevices()
        {
            return true;
        }

        /// <summary>
        /// Kept for the lighting database; nothing reads it while no device is connected.
        /// </summary>
        string Lighting.database
        {
            set { database = value; }
        }

        private string database;
    }
}
