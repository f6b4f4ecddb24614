// Stand-in for the vendor SDK's command-class definition data, read by XmlDataManager: the
// command classes and commands that folder 006 builds or handles, with their key bytes, versions
// and parameters (public Z-Wave facts).
using System.Collections.Generic;

namespace Zensys.ZWave
{
    internal static class CommandClassTable
    {
        // A line at the left margin starts a class version: NAME KEY VERSION (key in hex). A later
        // version of a class starts with all commands of the version before it; a command line
        // with the same name or key replaces the inherited one.
        // An indented line is a command: KEY NAME PARAMS..., one token per parameter:
        //   Name          one byte              Name:2     two bytes (any count)
        //   Name:*        the rest of the frame Name:@Size as many bytes as field Size says
        //   Name:<EF      bytes up to marker EF (the marker is skipped)
        //   [A:0F,B:F0]   one byte of bit fields, each given by its mask, each its own value
        //   suffix $      text (TextValue is the bytes as characters)
        //   suffix =list  TextValue is the display name from ValueNames[list]
        //   suffix ?      optional: may be absent at the end of a frame; not pre-filled
        internal const string Text = @"
COMMAND_CLASS_BASIC 20 1
 01 BASIC_SET Value
 02 BASIC_GET
 03 BASIC_REPORT Value
COMMAND_CLASS_SWITCH_BINARY 25 1
 01 SWITCH_BINARY_SET Value
 02 SWITCH_BINARY_GET
 03 SWITCH_BINARY_REPORT Value
COMMAND_CLASS_SWITCH_MULTILEVEL 26 1
 01 SWITCH_MULTILEVEL_SET Value
 02 SWITCH_MULTILEVEL_GET
 03 SWITCH_MULTILEVEL_REPORT Value
 05 SWITCH_MULTILEVEL_STOP_LEVEL_CHANGE
COMMAND_CLASS_SWITCH_MULTILEVEL 26 2
 01 SWITCH_MULTILEVEL_SET Value Dimming_Duration?
COMMAND_CLASS_SECURITY 98 1
 02 SECURITY_COMMANDS_SUPPORTED_GET
 03 SECURITY_COMMANDS_SUPPORTED_REPORT Reports_To_Follow Command_Class_Support:<EF Command_Class_Control:*
";

        // Display names of enumerated values: KEY=text|KEY=text (keys in hex).
        internal static readonly Dictionary<string, string> ValueNames = new Dictionary<string, string>
        {
        };
    }
}
