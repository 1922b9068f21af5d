namespace BMS.Desktop.Core.Can;

/// <summary>Status_Code byte of the firmware-upgrade status frame (0x702).</summary>
public enum FwStatusCode : byte
{
    Triggered,
    Verifying,
    Complete,
    Error,
    Aborted
}
