// Stand-in for the vendor SDK's generated command-class constants
// (Zensys.ZWave.ZWaveXml.Generated): the classes and commands the Z-Wave controller names, with their key
// bytes (ID) and table names (Name), the same as in CommandClassTable.cs.
namespace Zensys.ZWave.ZWaveXml.Generated
{
    public static class COMMAND_CLASS_BASIC
    {
        public const byte ID = 0x20;
        public const string Name = "COMMAND_CLASS_BASIC";
        public static class BASIC_SET { public const byte ID = 0x01; public const string Name = "BASIC_SET"; }
        public static class BASIC_GET { public const byte ID = 0x02; public const string Name = "BASIC_GET"; }
        public static class BASIC_REPORT { public const byte ID = 0x03; public const string Name = "BASIC_REPORT"; }
    }

    public static class COMMAND_CLASS_SWITCH_BINARY
    {
        public const byte ID = 0x25;
        public const string Name = "COMMAND_CLASS_SWITCH_BINARY";
        public static class SWITCH_BINARY_GET { public const byte ID = 0x02; public const string Name = "SWITCH_BINARY_GET"; }
    }

    public static class COMMAND_CLASS_METER
    {
        public const byte ID = 0x32;
        public const string Name = "COMMAND_CLASS_METER";
        public static class METER_GET { public const byte ID = 0x01; public const string Name = "METER_GET"; }
    }

    public static class COMMAND_CLASS_SENSOR_BINARY
    {
        public const byte ID = 0x30;
        public const string Name = "COMMAND_CLASS_SENSOR_BINARY";
        public static class SENSOR_BINARY_GET { public const byte ID = 0x02; public const string Name = "SENSOR_BINARY_GET"; }
    }

    public static class COMMAND_CLASS_BATTERY
    {
        public const byte ID = 0x80;
        public const string Name = "COMMAND_CLASS_BATTERY";
        public static class BATTERY_GET { public const byte ID = 0x02; public const string Name = "BATTERY_GET"; }
    }

    public static class COMMAND_CLASS_ASSOCIATION
    {
        public const byte ID = 0x85;
        public const string Name = "COMMAND_CLASS_ASSOCIATION";
        public static class ASSOCIATION_SET { public const byte ID = 0x01; public const string Name = "ASSOCIATION_SET"; }
        public static class ASSOCIATION_GET { public const byte ID = 0x02; public const string Name = "ASSOCIATION_GET"; }
        public static class ASSOCIATION_REMOVE { public const byte ID = 0x04; public const string Name = "ASSOCIATION_REMOVE"; }
    }

    public static class COMMAND_CLASS_WAKE_UP
    {
        public const byte ID = 0x84;
        public const string Name = "COMMAND_CLASS_WAKE_UP";
    }

    public static class COMMAND_CLASS_SECURITY
    {
        public const byte ID = 0x98;
        public const string Name = "COMMAND_CLASS_SECURITY";
    }

    public static class COMMAND_CLASS_FIRMWARE_UPDATE_MD_V2
    {
        public const byte ID = 0x7A;
        public const string Name = "COMMAND_CLASS_FIRMWARE_UPDATE_MD";
    }

    public static class COMMAND_CLASS_FIRMWARE_UPDATE_MD_V3
    {
        public const byte ID = 0x7A;
        public const string Name = "COMMAND_CLASS_FIRMWARE_UPDATE_MD";
    }
}
