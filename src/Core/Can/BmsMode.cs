namespace BMS.Desktop.Core.Can;

/// <summary>
/// BMS operating mode as the BMS encodes it (see UdsDidParser.DecodeBmsMode).
/// </summary>
public enum BmsMode : byte
{
    Standby = 0,
    Drive = 1,
    Charge = 2,
    Balance = 3,
    Fault = 4
}
