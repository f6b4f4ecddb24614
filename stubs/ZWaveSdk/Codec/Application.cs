// Stand-in for the vendor SDK's command-class data model (namespace Zensys.ZWave.Application):
// definitions of command classes, commands and their parameters, and the decoded values that
// XmlDataManager produces. Written from the callers in the Z-Wave controller only.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zensys.ZWave.Application
{
    /// <summary>How a parameter's length is found.</summary>
    internal enum ParamLength { Fixed, Rest, FromParam, UntilMarker }

    /// <summary>One parameter of a command: whole bytes, or one bit field of a shared byte.</summary>
    public class Param
    {
        public string Name { get; internal set; }
        internal ParamLength LengthKind;
        internal int Size = 1;               // bytes, for Fixed
        internal string LengthParam;         // for FromParam: the earlier field holding the length
        internal byte Marker;                // for UntilMarker: the byte that ends the list
        internal byte Mask;                  // non-zero: a bit field of the byte shared by Group
        internal int Shift;
        internal object Group;               // the fields of one byte share this object
        internal bool Optional;              // may be absent at the end of a frame; not pre-filled
        internal bool Ascii;                 // TextValue is the bytes as text
        internal Dictionary<byte, string> Names;   // TextValue of enumerated values

        internal bool IsVariable { get { return Mask == 0 && LengthKind != ParamLength.Fixed; } }
    }

    /// <summary>A parameter's value: its bytes (for a bit field, the unshifted field value).</summary>
    public class ParamValue
    {
        public Param ParamDefinition { get; private set; }
        public List<byte> ByteValueList { get; set; }

        /// <summary>
        /// Hex digits, space separated, for numbers ("32", "01 0F"); the display text of an
        /// enumerated value ("Door Secured", "Access Control"); the text of a code.
        /// </summary>
        public string TextValue
        {
            get
            {
                if (ByteValueList == null || ByteValueList.Count == 0)
                    return "";
                string name;
                if (ParamDefinition.Names != null && ByteValueList.Count == 1 && ParamDefinition.Names.TryGetValue(ByteValueList[0], out name))
                    return name;
                if (ParamDefinition.Ascii)
                    return Encoding.Default.GetString(ByteValueList.ToArray());
                return string.Join(" ", ByteValueList.Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// A value to fill in: one zero byte for a required fixed-size field or bit field,
        /// nothing for a variable-length or optional one (nothing is encoded for an empty list).
        /// </summary>
        public static ParamValue CreateParamValue(Param param)
        {
            var value = new ParamValue { ParamDefinition = param, ByteValueList = new List<byte>() };
            if (!param.Optional && !param.IsVariable)
                value.ByteValueList.Add(0);
            return value;
        }

        internal static ParamValue Decoded(Param param, IEnumerable<byte> bytes)
        {
            return new ParamValue { ParamDefinition = param, ByteValueList = bytes.ToList() };
        }
    }

    /// <summary>One version of a command class.</summary>
    public class CommandClass
    {
        public string KeyId { get; internal set; }
        public string Name { get; internal set; }
        public byte Version { get; internal set; }
        public byte Key { get; internal set; }
        internal List<Command> Commands = new List<Command>();
    }

    public class Command
    {
        public string KeyId { get; internal set; }
        public string Name { get; internal set; }
        public byte Key { get; internal set; }
        public List<Param> Param { get; internal set; }
        public CommandClass Parent { get; internal set; }
    }

    public class CommandValue
    {
        public Command CommandDefinition { get; internal set; }
        public List<ParamValue> ParamValues { get; internal set; }
    }

    public class CommandClassValue
    {
        public CommandClass CommandClassDefinition { get; internal set; }
        public CommandValue CommandValue { get; internal set; }
        /// <summary>The whole frame: class byte, command byte, parameters.</summary>
        public byte[] Data { get; internal set; }
    }
}
