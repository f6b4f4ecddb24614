// Stand-in for the vendor SDK's command-class definition data, read by XmlDataManager: the
// command classes and commands that the Z-Wave controller builds or handles, with their key bytes, versions
// and parameters (public Z-Wave facts).
using System.Collections.Generic;

namespace Zensys.ZWave
{
    /// <summary>
    /// Lists only a subset of the public Z-Wave command definitions. For example, multilevel switch
    /// version 1 here has no START_LEVEL_CHANGE command (04), which the public definitions include.
    /// </summary>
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
COMMAND_CLASS_MANUFACTURER_SPECIFIC 72 1
 04 MANUFACTURER_SPECIFIC_GET
 05 MANUFACTURER_SPECIFIC_REPORT Manufacturer_ID:2 Product_Type_ID:2 Product_ID:2
COMMAND_CLASS_FIRMWARE_UPDATE_MD 7A 1
 01 FIRMWARE_MD_GET
 02 FIRMWARE_MD_REPORT Manufacturer_ID:2 Firmware_ID:2 Checksum:2
COMMAND_CLASS_ASSOCIATION 85 1
 01 ASSOCIATION_SET Grouping_Identifier Node_ID:*
 02 ASSOCIATION_GET Grouping_Identifier
 03 ASSOCIATION_REPORT Grouping_Identifier Max_Nodes_Supported Reports_To_Follow Node_ID:*
 04 ASSOCIATION_REMOVE Grouping_Identifier Node_ID:*
 06 ASSOCIATION_GROUPINGS_REPORT Supported_Groupings
COMMAND_CLASS_ASSOCIATION_COMMAND_CONFIGURATION 9B 1
 03 COMMAND_CONFIGURATION_SET Grouping_identifier Node_ID Command_length Command_Class_identifier Command_identifier Command_byte:*
COMMAND_CLASS_SCENE_CONTROLLER_CONF 2D 1
 01 SCENE_CONTROLLER_CONF_SET Group_ID Scene_ID Dimming_Duration
COMMAND_CLASS_CONFIGURATION 70 1
 04 CONFIGURATION_SET Parameter_Number [Size:07,Reserved:78,Default:80] Configuration_Value:@Size
 05 CONFIGURATION_GET Parameter_Number
 06 CONFIGURATION_REPORT Parameter_Number [Size:07,Reserved:F8] Configuration_Value:@Size
COMMAND_CLASS_WAKE_UP 84 1
 04 WAKE_UP_INTERVAL_SET Seconds:3 NodeID
 07 WAKE_UP_NOTIFICATION
COMMAND_CLASS_ALARM 71 1
 05 ALARM_REPORT Alarm_Type Alarm_Level
COMMAND_CLASS_ALARM 71 2
 05 ALARM_REPORT Alarm_Type Alarm_Level Zensor_Net_Source_Node_ID ZWave_Alarm_Status ZWave_Alarm_Type=notification ZWave_Alarm_Event Number_Of_Event_Parameters Event_Parameter:@Number_Of_Event_Parameters
 06 ALARM_SET ZWave_Alarm_Type=notification ZWave_Alarm_Status
COMMAND_CLASS_NOTIFICATION 71 3
 05 NOTIFICATION_REPORT V1_Alarm_Type V1_Alarm_Level Reserved Notification_Status Notification_Type=notification Event [Event_Parameters_Length:1F,Reserved2:60,Sequence:80] Event_Parameter:@Event_Parameters_Length Sequence_Number?
 06 NOTIFICATION_SET Notification_Type=notification Notification_Status
COMMAND_CLASS_ZWAVEPLUS_INFO 5E 1
 02 ZWAVEPLUS_INFO_REPORT ZWave_Version Role_Type Node_Type Installer_Icon_Type:2 User_Icon_Type:2
COMMAND_CLASS_COLOR_CONTROL 33 1
 02 CAPABILITY_REPORT Capability_Mask:2
 03 STATE_GET Capability_id
 04 STATE_REPORT Capability_id State
 05 STATE_SET [Color_Component_Count:1F,Reserved:E0] Components:*
COMMAND_CLASS_MULTI_CHANNEL 60 2
 07 MULTI_CHANNEL_END_POINT_GET
 08 MULTI_CHANNEL_END_POINT_REPORT [Reserved:3F,Identical:40,Dynamic:80] [End_Points:7F,Reserved2:80]
 0D MULTI_CHANNEL_CMD_ENCAP [Source_End_Point:7F,Reserved:80] [Destination_End_Point:7F,Bit_Address:80] Command_Class Command Parameter:*
COMMAND_CLASS_SENSOR_BINARY 30 1
 02 SENSOR_BINARY_GET
 03 SENSOR_BINARY_REPORT Sensor_Value
COMMAND_CLASS_SENSOR_BINARY 30 2
 02 SENSOR_BINARY_GET Sensor_Type=binarysensor?
 03 SENSOR_BINARY_REPORT Sensor_Value Sensor_Type=binarysensor?
COMMAND_CLASS_SENSOR_MULTILEVEL 31 1
 04 SENSOR_MULTILEVEL_GET
 05 SENSOR_MULTILEVEL_REPORT Sensor_Type=sensor [Size:07,Scale:18,Precision:E0] Sensor_Value:@Size
COMMAND_CLASS_SENSOR_MULTILEVEL 31 5
 04 SENSOR_MULTILEVEL_GET Sensor_Type=sensor [Reserved:07,Scale:18,Reserved2:E0]
COMMAND_CLASS_METER 32 1
 01 METER_GET
 02 METER_REPORT Meter_Type=meter [Size:07,Scale:18,Precision:E0] Meter_Value:@Size
COMMAND_CLASS_METER 32 3
 02 METER_REPORT [Meter_Type:1F=meter,Rate_Type:60,Scale2:80] [Size:07,Scale10:18,Precision:E0] Meter_Value:@Size Delta_Time:2 Previous_Meter_Value:@Size?
COMMAND_CLASS_BATTERY 80 1
 02 BATTERY_GET
 03 BATTERY_REPORT Battery_Level
COMMAND_CLASS_THERMOSTAT_SETPOINT 43 1
 01 THERMOSTAT_SETPOINT_SET [Setpoint_Type:0F,Reserved:F0] [Size:07,Scale:18,Precision:E0] Value:@Size
 02 THERMOSTAT_SETPOINT_GET [Setpoint_Type:0F,Reserved:F0]
 03 THERMOSTAT_SETPOINT_REPORT [Setpoint_Type:0F,Reserved:F0] [Size:07,Scale:18,Precision:E0] Value:@Size
 04 THERMOSTAT_SETPOINT_SUPPORTED_GET
 05 THERMOSTAT_SETPOINT_SUPPORTED_REPORT Bit_Mask:*
COMMAND_CLASS_THERMOSTAT_MODE 40 1
 01 THERMOSTAT_MODE_SET [Mode:1F,Reserved:E0]
 02 THERMOSTAT_MODE_GET
 03 THERMOSTAT_MODE_REPORT [Mode:1F,Reserved:E0]
COMMAND_CLASS_THERMOSTAT_OPERATING_STATE 42 1
 02 THERMOSTAT_OPERATING_STATE_GET
 03 THERMOSTAT_OPERATING_STATE_REPORT [Operating_State:0F,Reserved:F0]
COMMAND_CLASS_THERMOSTAT_FAN_MODE 44 1
 01 THERMOSTAT_FAN_MODE_SET [Fan_Mode:0F,Reserved:F0]
 02 THERMOSTAT_FAN_MODE_GET
 03 THERMOSTAT_FAN_MODE_REPORT [Fan_Mode:0F,Reserved:F0]
COMMAND_CLASS_THERMOSTAT_FAN_STATE 45 1
 02 THERMOSTAT_FAN_STATE_GET
 03 THERMOSTAT_FAN_STATE_REPORT [Fan_Operating_State:0F,Reserved:F0]
COMMAND_CLASS_BARRIER_OPERATOR 66 1
 01 BARRIER_OPERATOR_SET Target_Value
 02 BARRIER_OPERATOR_GET
 03 BARRIER_OPERATOR_REPORT State=barrier
COMMAND_CLASS_TIME_PARAMETERS 8B 1
 01 TIME_PARAMETERS_SET Year_1 Year_2 Month Day Hour_UTC Minute_UTC Second_UTC
COMMAND_CLASS_DOOR_LOCK 62 1
 01 DOOR_LOCK_OPERATION_SET Door_Lock_Mode=doorlock
 02 DOOR_LOCK_OPERATION_GET
 03 DOOR_LOCK_OPERATION_REPORT Door_Lock_Mode=doorlock [Inside_Door_Handles_Mode:0F,Outside_Door_Handles_Mode:F0] Door_Condition Lock_Timeout_Minutes Lock_Timeout_Seconds
COMMAND_CLASS_DOOR_LOCK_LOGGING 4C 1
 03 RECORD_GET Record_Number
 04 RECORD_REPORT Record_Number Year:2 Month Day [Hour_Local_Time:1F,Record_Status:E0] Minute_Local_Time Second_Local_Time Event_Type User_Identifier User_Code_Length User_Code:@User_Code_Length$
COMMAND_CLASS_USER_CODE 63 1
 01 USER_CODE_SET User_Identifier User_ID_Status User_Code:*$
 02 USER_CODE_GET User_Identifier
 03 USER_CODE_REPORT User_Identifier User_ID_Status User_Code:*$
 04 USERS_NUMBER_GET
 05 USERS_NUMBER_REPORT Supported_Users
COMMAND_CLASS_IRRIGATION 6B 1
 01 IRRIGATION_SYSTEM_INFO_GET
 02 IRRIGATION_SYSTEM_INFO_REPORT [Master_Valve:01,Reserved:FE] Total_Number_Of_Valves Total_Number_Of_Valve_Tables [Valve_Table_Max_Size:0F,Reserved2:F0]
 08 IRRIGATION_VALVE_INFO_GET [Master_Valve:01,Reserved:FE] Valve_ID
 09 IRRIGATION_VALVE_INFO_REPORT [Master_Valve:01,Connected:02,Reserved:FC] Valve_ID Nominal_Current Valve_Error_Status
 0D IRRIGATION_VALVE_RUN [Master_Valve:01,Reserved:FE] Valve_ID Duration:2
COMMAND_CLASS_MULTI_CMD 8F 1
 01 MULTI_CMD_ENCAP Number_Of_Commands Commands:*
COMMAND_CLASS_CENTRAL_SCENE 5B 1
 03 CENTRAL_SCENE_NOTIFICATION Sequence_Number [Key_Attributes:07,Reserved:78,Slow_Refresh:80] Scene_Number
COMMAND_CLASS_SCENE_ACTIVATION 2B 1
 01 SCENE_ACTIVATION_SET Scene_ID Dimming_Duration
COMMAND_CLASS_SENSOR_ALARM 9C 1
 02 SENSOR_ALARM_REPORT Source_Node_ID Sensor_Type Sensor_State Seconds:2
COMMAND_CLASS_SWITCH_TOGGLE_BINARY 28 1
 03 SWITCH_TOGGLE_BINARY_REPORT Value
COMMAND_CLASS_HAIL 82 1
 01 HAIL
COMMAND_CLASS_APPLICATION_STATUS 22 1
 01 APPLICATION_BUSY Status Wait_Time
";

        // Display names of enumerated values: KEY=text|KEY=text (keys in hex).
        internal static readonly Dictionary<string, string> ValueNames = new Dictionary<string, string>
        {
            ["notification"] = "01=Smoke|02=CO|03=CO2|04=Heat|05=Water|06=Access Control|07=Home Security|08=Power Management|09=System"
                + "|0A=Emergency|0B=Clock|0C=Appliance|0D=Home Health|0E=Siren|0F=Water Valve|10=Weather|11=Irrigation",
            ["sensor"] = "01=Temperature (version 1)|02=General purpose value (version 1)|03=Luminance (version 1)|04=Power (version 2)"
                + "|05=Relative humidity (version 2)|06=Velocity (version 2)|07=Direction (version 2)|08=Atmospheric pressure (version 2)"
                + "|09=Barometric pressure (version 2)|0A=Solar radiation (version 2)|0B=Dew point (version 2)|0C=Rain rate (version 2)"
                + "|0D=Tide level (version 2)|0E=Weight (version 3)|0F=Voltage (version 3)|10=Current (version 3)|11=CO2-level (version 3)"
                + "|12=Air flow (version 3)|13=Tank capacity (version 3)|14=Distance (version 3)|15=Angle Position (version 4)"
                + "|16=Rotation (version 5)|17=Water temperature (version 5)|18=Soil temperature (version 5)|19=Seismic intensity (version 5)"
                + "|1A=Seismic magnitude (version 5)|1B=Ultraviolet (version 5)",
            ["binarysensor"] = "01=General purpose|02=Smoke|03=CO|04=CO2|05=Heat|06=Water|07=Freeze|08=Tamper|09=Aux|0A=Door/Window"
                + "|0B=Tilt|0C=Motion|0D=Glass Break",
            ["meter"] = "01=Electric|02=Gas|03=Water|04=Heating|05=Cooling",
            ["doorlock"] = "00=Door Unsecured|01=Door Unsecured with timeout|10=Door Unsecured for inside Door Handles"
                + "|11=Door Unsecured for inside Door Handles with timeout|20=Door Unsecured for outside Door Handles"
                + "|21=Door Unsecured for outside Door Handles with timeout|FE=Door/Lock State Unknown|FF=Door Secured",
            ["barrier"] = "00=Closed|FC=Closing|FD=Stopped|FE=Opening|FF=Open",
        };
    }
}
