namespace BMS.Desktop.Core.Can;

/// <summary>Error_Code byte of the firmware-upgrade status frame; any nonzero value is an error.</summary>
public enum FwErrorCode : byte
{
    None = 0
}
