namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>Operating-mode byte (byte 2) of the PBS event-status frame, kept as the raw number.</summary>
public enum PbsOperatingMode : byte
{
}
