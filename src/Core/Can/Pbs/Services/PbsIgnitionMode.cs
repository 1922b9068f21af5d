namespace BMS.Desktop.Core.Can.Pbs.Services;

/// <summary>2-bit requested mode of the 0x18F1FE00 ignition frame.</summary>
public enum PbsIgnitionMode : byte
{
    Idle = 0,
    Discharge = 1,
    Charge = 2
}
