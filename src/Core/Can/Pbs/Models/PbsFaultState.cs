namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>2-bit state of one fault group in the pack-fault frame.</summary>
public enum PbsFaultState : byte
{
    Normal = 0,
    Warning = 1,
    Error = 2
}
