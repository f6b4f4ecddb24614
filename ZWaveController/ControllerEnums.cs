using System;

namespace InControlZWaveController
{

    /// <summary>
    /// Values are powers of two so they can be combined in errorFlags.
    /// </summary>
    [Flags]
    public enum ErrorType
    {
        /// <summary>
        /// These values are added and subtracted in ZNode, so each must stay a distinct single bit.
        /// </summary>
        PollError = 1,
        DelayError = 2,
        NoAckError = 4
    }

    /// <summary>
    /// Fan state while the thermostat is in specific Operating modes.
    /// </summary>
    public enum TheremostatZNodeFanState
    {
        Idle,
        RunningLow,
        RunningHigh,
    }
    /// <summary>
    /// Fan mode of the thermostat
    /// </summary>
    public enum ThermostatZNodeFanMode
    {
        AutoLow,
        OnLow,
        AutoHigh,
        OnHigh,
        AutoMedium,
        OnMedium,
    }

    /// <summary>
    /// Operating state when the actual operation differs from a program change.
    /// </summary>
    public enum ThermostatZNodeOperatingStates
    {
        Idle,
        Heating,
        Cooling,
        FanOnly,
        PendingHeat,
        PendingCool,
        Vent,
    }

    /// <summary>
    /// Thermostat operating modes
    /// </summary>
    public enum ThermostatZNodeSystemMode
    {
        Off,
        Heat,
        Cool,
        Auto,
        Aux,
        Resume,
        FanOnly,
        Furnace,
        DryAir,
        MoistAir,
        AutoChangover,
        EnergyHeat,
        EnergyCool,
        Away,
    }
}
