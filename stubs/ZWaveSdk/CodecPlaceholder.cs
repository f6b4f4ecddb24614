// Throwaway placeholder of the codec shapes, until the codec branch is merged.
using System.Collections.Generic;
using System.Linq;
using Zensys.ZWave.Application;

namespace Zensys.ZWave.Application
{
    public class Param { public string Name { get; set; } }
    public class ParamValue
    {
        public static ParamValue CreateParamValue(Param p) { return new ParamValue { ParamDefinition = p, ByteValueList = new List<byte> { 0 } }; }
        public List<byte> ByteValueList { get; set; }
        public string TextValue { get; set; }
        public Param ParamDefinition { get; set; }
    }
    public class CommandClass { public string KeyId { get; set; } public string Name { get; set; } public byte Version { get; set; } public byte Key { get; set; } }
    public class Command { public List<Param> Param { get; set; } public string Name { get; set; } public string KeyId { get; set; } public CommandClass Parent { get; set; } public byte Key { get; set; } }
    public class CommandValue { public List<ParamValue> ParamValues { get; set; } public Command CommandDefinition { get; set; } }
    public class CommandClassValue { public CommandValue CommandValue { get; set; } public byte[] Data { get; set; } public CommandClass CommandClassDefinition { get; set; } }
}

namespace Zensys.ZWave
{
    public class XmlDataManager
    {
        static readonly Dictionary<string, byte> cc = new Dictionary<string, byte> { { "COMMAND_CLASS_BASIC", 0x20 }, { "COMMAND_CLASS_SWITCH_MULTILEVEL", 0x26 }, { "COMMAND_CLASS_SECURITY", 0x98 } };
        static readonly Dictionary<string, byte> cmd = new Dictionary<string, byte> { { "BASIC_SET", 1 }, { "BASIC_GET", 2 }, { "BASIC_REPORT", 3 }, { "SWITCH_MULTILEVEL_SET", 1 }, { "SWITCH_MULTILEVEL_GET", 2 }, { "SWITCH_MULTILEVEL_REPORT", 3 }, { "SWITCH_MULTILEVEL_STOP_LEVEL_CHANGE", 5 } };
        public Command FindCommand(string c, byte v, string name) { return new Command { Name = name, KeyId = name, Param = name == "SWITCH_MULTILEVEL_SET" ? new List<Param> { new Param { Name = "Value" } } : new List<Param>(), Parent = new CommandClass { KeyId = c, Name = c, Version = v } }; }
        public Command FindCommand(CommandClass c, byte key) { return null; }
        public CommandClass FindCommandClass(byte key) { return null; }
        public byte[] FillParameters(List<ParamValue> values) { return values.SelectMany(v => v.ByteValueList).ToArray(); }
        public byte[] FillCommand(string c, string name, byte[] p) { return new[] { cc[c], cmd[name] }.Concat(p ?? new byte[0]).ToArray(); }
        public void ParseApplicationObject(byte[] frame, out CommandClassValue[] values)
        {
            string c = cc.First(k => k.Value == frame[0]).Key;
            string name = cmd.First(k => k.Value == frame[1] && k.Key.StartsWith(c.Substring(14))).Key;
            values = new[] { new CommandClassValue { Data = frame, CommandClassDefinition = new CommandClass { Name = c, KeyId = c, Version = 1 }, CommandValue = new CommandValue { ParamValues = frame.Skip(2).Select(b => new ParamValue { ByteValueList = new List<byte> { b }, TextValue = b.ToString("X2"), ParamDefinition = new Param { Name = "Value" } }).ToList(), CommandDefinition = new Command { Name = name, KeyId = name } } } };
        }
        public byte GetCommandClassKey(string name) { return cc[name]; }
        public string ToString(byte[] data) { return string.Join(" ", data.Select(b => b.ToString("X2"))); }
    }
}

namespace Zensys.ZWave.ZWaveXml.Generated
{
    public static class COMMAND_CLASS_BASIC { public const byte ID = 0x20; public const string Name = "COMMAND_CLASS_BASIC";
        public static class BASIC_SET { public const byte ID = 1; public const string Name = "BASIC_SET"; }
        public static class BASIC_GET { public const byte ID = 2; public const string Name = "BASIC_GET"; }
        public static class BASIC_REPORT { public const byte ID = 3; public const string Name = "BASIC_REPORT"; } }
    public static class COMMAND_CLASS_METER { public const string Name = "COMMAND_CLASS_METER"; public static class METER_GET { public const string Name = "METER_GET"; } }
    public static class COMMAND_CLASS_SWITCH_BINARY { public const string Name = "COMMAND_CLASS_SWITCH_BINARY"; public static class SWITCH_BINARY_GET { public const string Name = "SWITCH_BINARY_GET"; } }
    public static class COMMAND_CLASS_SENSOR_BINARY { public const string Name = "COMMAND_CLASS_SENSOR_BINARY"; public static class SENSOR_BINARY_GET { public const string Name = "SENSOR_BINARY_GET"; } }
    public static class COMMAND_CLASS_BATTERY { public const string Name = "COMMAND_CLASS_BATTERY"; public static class BATTERY_GET { public const string Name = "BATTERY_GET"; } }
    public static class COMMAND_CLASS_ASSOCIATION { public const string Name = "COMMAND_CLASS_ASSOCIATION";
        public static class ASSOCIATION_GET { public const string Name = "ASSOCIATION_GET"; }
        public static class ASSOCIATION_SET { public const string Name = "ASSOCIATION_SET"; }
        public static class ASSOCIATION_REMOVE { public const string Name = "ASSOCIATION_REMOVE"; } }
    public static class COMMAND_CLASS_WAKE_UP { public const string Name = "COMMAND_CLASS_WAKE_UP"; }
    public static class COMMAND_CLASS_SECURITY { public const byte ID = 0x98; }
    public static class COMMAND_CLASS_FIRMWARE_UPDATE_MD_V2 { public const byte ID = 0x7A; }
    public static class COMMAND_CLASS_FIRMWARE_UPDATE_MD_V3 { public const byte ID = 0x7A; }
}
