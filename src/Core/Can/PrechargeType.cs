namespace BMS.Desktop.Core.Can;

/// <summary>1-bit precharge type of <c>f_BmsStateRequest</c>.</summary>
public enum PrechargeType : byte
{
    Internal = 0,
    External = 1
}
