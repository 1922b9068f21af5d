namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>BMS state byte (byte 1) of the PBS event-status frame, kept as the raw number.</summary>
public enum PbsBmsState : byte
{
}
