namespace BMS.Desktop.Core.Can;

/// <summary>Flash_Verify_Result byte of the firmware-upgrade status frame.</summary>
public enum FwVerifyResult : byte
{
    Pass,
    Fail
}
