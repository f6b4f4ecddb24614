// Stand-in for the vendor SDK's command-class codec (Zensys.ZWave.XmlDataManager), written from
// the Z-Wave controller's callers: it looks up command classes and commands by name or key byte, encodes
// parameters and commands into frames, and decodes frames into named parameter values, all from
// the table in CommandClassTable.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zensys.ZWave.Application;

namespace Zensys.ZWave
{
    public class XmlDataManager
    {
        // Every version of every class, in table order.
        private readonly List<CommandClass> classes = new List<CommandClass>();

        public XmlDataManager()
        {
            Load(CommandClassTable.Text);
        }

        /// <summary>
        /// The command of that version of the class, or of the highest version defined below it
        /// (the lowest version if none is). A command that first appears in a later version is
        /// taken from the lowest version that has it. Null when the class or command is unknown.
        /// </summary>
        public Command FindCommand(string commandClassName, byte version, string commandName)
        {
            List<CommandClass> versions = classes.Where(c => c.Name == commandClassName).OrderBy(c => c.Version).ToList();
            CommandClass chosen = versions.LastOrDefault(c => c.Version <= version) ?? versions.FirstOrDefault();
            if (chosen == null)
                return null;
            return chosen.Commands.FirstOrDefault(c => c.Name == commandName)
                ?? versions.Where(c => c.Version > chosen.Version)
                    .Select(c => c.Commands.FirstOrDefault(x => x.Name == commandName))
                    .FirstOrDefault(x => x != null);
        }

        public Command FindCommand(CommandClass commandClass, byte commandKey)
        {
            return commandClass == null ? null : commandClass.Commands.FirstOrDefault(c => c.Key == commandKey);
        }

        /// <summary>The highest version of the (first) class with that key byte, or null.</summary>
        public CommandClass FindCommandClass(byte commandClassKey)
        {
            CommandClass first = classes.FirstOrDefault(c => c.Key == commandClassKey);
            return first == null ? null : classes.Where(c => c.Name == first.Name).OrderBy(c => c.Version).Last();
        }

        /// <summary>The key byte of the class, or 0 when the name is unknown.</summary>
        public byte GetCommandClassKey(string commandClassName)
        {
            CommandClass commandClass = classes.FirstOrDefault(c => c.Name == commandClassName);
            return commandClass == null ? (byte)0 : commandClass.Key;
        }

        /// <summary>
        /// The parameter bytes, in list order. Consecutive bit fields of one byte are packed into
        /// that byte; other values give their bytes as they are (none for an empty list).
        /// </summary>
        public byte[] FillParameters(List<ParamValue> paramValues)
        {
            var bytes = new List<byte>();
            object group = null;
            foreach (ParamValue value in paramValues ?? new List<ParamValue>())
            {
                Param param = value.ParamDefinition;
                List<byte> list = value.ByteValueList ?? new List<byte>();
                if (param != null && param.Mask != 0)
                {
                    if (param.Group != group)
                    {
                        group = param.Group;
                        bytes.Add(0);
                    }
                    byte field = list.Count > 0 ? list[0] : (byte)0;
                    bytes[bytes.Count - 1] |= (byte)((field << param.Shift) & param.Mask);
                }
                else
                {
                    group = null;
                    bytes.AddRange(list);
                }
            }
            return bytes.ToArray();
        }

        /// <summary>[class key, command key, parameters...]; parameters may be null.</summary>
        public byte[] FillCommand(string commandClassName, string commandName, byte[] parameters)
        {
            CommandClass commandClass = classes.FirstOrDefault(c => c.Name == commandClassName);
            if (commandClass == null)
                throw new ArgumentException("Unknown command class '" + commandClassName + "'");
            Command command = classes.Where(c => c.Name == commandClassName).SelectMany(c => c.Commands).FirstOrDefault(c => c.Name == commandName);
            if (command == null)
                throw new ArgumentException("Unknown command '" + commandName + "' of " + commandClassName);
            return new[] { commandClass.Key, command.Key }.Concat(parameters ?? new byte[0]).ToArray();
        }

        /// <summary>
        /// Decodes [class, command, parameters...]. Each class named in the table with that key
        /// gives one value, decoded with its highest version whose required parameters the frame
        /// holds in full (two classes share key 0x71: ALARM, then NOTIFICATION). When no version
        /// fits, the lowest version of the first class decodes what the frame holds. An unknown
        /// class or command, or a frame shorter than two bytes, gives an empty array.
        /// </summary>
        public void ParseApplicationObject(byte[] frame, out CommandClassValue[] values)
        {
            values = new CommandClassValue[0];
            if (frame == null || frame.Length < 2)
                return;
            try
            {
                var result = new List<CommandClassValue>();
                CommandClassValue fallback = null;
                foreach (IGrouping<string, CommandClass> family in classes.Where(c => c.Key == frame[0]).GroupBy(c => c.Name))
                {
                    CommandClassValue chosen = null, lowest = null;
                    foreach (CommandClass commandClass in family.OrderByDescending(c => c.Version))
                    {
                        Command command = FindCommand(commandClass, frame[1]);
                        if (command == null)
                            continue;
                        bool complete;
                        List<ParamValue> paramValues = Decode(command, frame, out complete);
                        lowest = new CommandClassValue
                        {
                            CommandClassDefinition = commandClass,
                            CommandValue = new CommandValue { CommandDefinition = command, ParamValues = paramValues },
                            Data = (byte[])frame.Clone()
                        };
                        if (complete)
                        {
                            chosen = lowest;
                            break;
                        }
                    }
                    if (chosen != null)
                        result.Add(chosen);
                    else if (fallback == null)
                        fallback = lowest;
                }
                if (result.Count == 0 && fallback != null)
                    result.Add(fallback);
                values = result.ToArray();
            }
            catch (Exception)
            {
                values = new CommandClassValue[0];
            }
        }

        /// <summary>"CLASS.COMMAND Param=text, ..." for a frame, or its hex bytes if unknown.</summary>
        public string ToString(byte[] frame)
        {
            CommandClassValue[] values;
            ParseApplicationObject(frame, out values);
            if (values.Length == 0)
                return frame == null ? "" : string.Join(" ", frame.Select(b => b.ToString("X2")));
            CommandClassValue value = values[0];
            string text = value.CommandClassDefinition.Name + "." + value.CommandValue.CommandDefinition.Name;
            if (value.CommandValue.ParamValues.Count > 0)
                text += " " + string.Join(", ", value.CommandValue.ParamValues.Select(p => p.ParamDefinition.Name + "=" + p.TextValue));
            return text;
        }

        private static List<ParamValue> Decode(Command command, byte[] frame, out bool complete)
        {
            var result = new List<ParamValue>();
            var numbers = new Dictionary<string, int>();
            List<Param> ps = command.Param;
            complete = true;
            int pos = 2;
            int i = 0;
            while (i < ps.Count)
            {
                Param param = ps[i];
                if (param.Mask != 0)
                {
                    int end = i;
                    while (end < ps.Count && ps[end].Group == param.Group)
                        end++;
                    if (pos >= frame.Length)
                    {
                        complete &= ps.Skip(i).Take(end - i).All(p => p.Optional);
                        break;
                    }
                    byte b = frame[pos++];
                    for (; i < end; i++)
                    {
                        byte field = (byte)((b & ps[i].Mask) >> ps[i].Shift);
                        numbers[ps[i].Name] = field;
                        result.Add(ParamValue.Decoded(ps[i], new[] { field }));
                    }
                    continue;
                }

                int remaining = frame.Length - pos;
                int length;
                switch (param.LengthKind)
                {
                    case ParamLength.Fixed:
                        length = param.Size;
                        break;
                    case ParamLength.FromParam:
                        numbers.TryGetValue(param.LengthParam, out length);
                        break;
                    case ParamLength.UntilMarker:
                        int at = Array.IndexOf(frame, param.Marker, pos);
                        length = at < 0 ? remaining : at - pos;
                        break;
                    default:
                        length = remaining;
                        break;
                }
                if (param.LengthKind == ParamLength.Fixed && remaining <= 0)
                {
                    complete &= param.Optional;
                    break;
                }
                if (length > remaining)
                {
                    length = remaining;
                    complete &= param.Optional;
                }
                byte[] bytes = frame.Skip(pos).Take(length).ToArray();
                pos += length;
                if (param.LengthKind == ParamLength.UntilMarker && pos < frame.Length)
                    pos++;
                if (bytes.Length <= 4)
                    numbers[param.Name] = bytes.Aggregate(0, (n, b) => (n << 8) | b);
                result.Add(ParamValue.Decoded(param, bytes));
                i++;
            }
            return result;
        }

        // ---- table reading ----

        private static readonly Regex ParamPattern = new Regex(
            @"^(?<name>\w+)(:(?<len>\d+|\*|@\w+|<[0-9A-Fa-f]{2}))?(?<ascii>\$)?(=(?<names>\w+))?(?<opt>\?)?$");
        private static readonly Regex FieldPattern = new Regex(
            @"^(?<name>\w+):(?<mask>[0-9A-Fa-f]{2})(=(?<names>\w+))?(?<opt>\?)?$");

        private void Load(string text)
        {
            CommandClass current = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0 || tokens[0].StartsWith("#"))
                    continue;
                if (!char.IsWhiteSpace(line[0]))
                {
                    // CLASS_NAME key version: a later version starts with the commands of the one before.
                    current = new CommandClass { KeyId = tokens[0], Name = tokens[0], Key = Hex(tokens[1]), Version = byte.Parse(tokens[2]) };
                    CommandClass previous = classes.LastOrDefault(c => c.Name == current.Name);
                    if (previous != null)
                    {
                        foreach (Command command in previous.Commands)
                            current.Commands.Add(new Command { Key = command.Key, Name = command.Name, KeyId = command.KeyId, Param = command.Param, Parent = current });
                    }
                    classes.Add(current);
                    continue;
                }
                // key COMMAND_NAME params...
                var defined = new Command { Key = Hex(tokens[0]), Name = tokens[1], KeyId = tokens[1], Parent = current, Param = new List<Param>() };
                foreach (string token in tokens.Skip(2))
                    defined.Param.AddRange(ParseParam(token));
                current.Commands.RemoveAll(c => c.Name == defined.Name || c.Key == defined.Key);
                current.Commands.Add(defined);
            }
        }

        private static IEnumerable<Param> ParseParam(string token)
        {
            if (token.StartsWith("["))
            {
                object group = new object();
                foreach (string field in token.Trim('[', ']').Split(','))
                {
                    Match f = FieldPattern.Match(field);
                    if (!f.Success)
                        throw new FormatException("Bad bit field '" + field + "'");
                    byte mask = Hex(f.Groups["mask"].Value);
                    int shift = 0;
                    while (((mask >> shift) & 1) == 0)
                        shift++;
                    yield return new Param
                    {
                        Name = f.Groups["name"].Value, Mask = mask, Shift = shift, Group = group,
                        Optional = f.Groups["opt"].Success, Names = Names(f.Groups["names"].Value)
                    };
                }
                yield break;
            }
            Match m = ParamPattern.Match(token);
            if (!m.Success)
                throw new FormatException("Bad parameter '" + token + "'");
            var param = new Param
            {
                Name = m.Groups["name"].Value, LengthKind = ParamLength.Fixed,
                Optional = m.Groups["opt"].Success, Ascii = m.Groups["ascii"].Success, Names = Names(m.Groups["names"].Value)
            };
            string len = m.Groups["len"].Value;
            if (len == "*")
                param.LengthKind = ParamLength.Rest;
            else if (len.StartsWith("@"))
            {
                param.LengthKind = ParamLength.FromParam;
                param.LengthParam = len.Substring(1);
            }
            else if (len.StartsWith("<"))
            {
                param.LengthKind = ParamLength.UntilMarker;
                param.Marker = Hex(len.Substring(1));
            }
            else if (len.Length > 0)
                param.Size = int.Parse(len);
            yield return param;
        }

        private static Dictionary<byte, string> Names(string listName)
        {
            if (listName.Length == 0)
                return null;
            return CommandClassTable.ValueNames[listName].Split('|')
                .Select(entry => entry.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Hex(pair[0]), pair => pair[1]);
        }

        private static byte Hex(string text)
        {
            return Convert.ToByte(text, 16);
        }
    }
}
