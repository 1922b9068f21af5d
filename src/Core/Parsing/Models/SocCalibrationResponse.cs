namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents an SOC calibration response (0x42 - 66)
/// 
/// Bit0: OCV
/// Bit1: Full Charge
/// Bit2: Empty Discharge
/// Bit3: Real Capacity
/// </summary>
public class SocCalibrationResponse : IParsedFrame
{
    public byte CommandId => 0x42; // 66
    public byte PackNumber { get; set; }
    /// <summary>
    /// Status and CalibrationBitmask are independent, so the bit properties are computed even when
    /// IsSuccess is false.
    /// </summary>
    public byte Status { get; set; }
    public byte CalibrationBitmask { get; set; }

    public bool IsSuccess => Status == 0;
    /// <summary>
    /// For example, a bitmask of 0x03 makes OCV and full-charge true and the other two false. Bits
    /// 4 to 7 are not exposed.
    /// </summary>
    public bool OcvCalibrationDone => (CalibrationBitmask & (1 << 0)) != 0;
    public bool FullChargeCalibrationDone => (CalibrationBitmask & (1 << 1)) != 0;
    public bool EmptyDischargeCalibDone => (CalibrationBitmask & (1 << 2)) != 0;
    public bool CalibrationComplete => (CalibrationBitmask & (1 << 3)) != 0;

    public override string ToString()
    {
        return $"SocCalibrationResponse [Pack: {PackNumber}, Bitmask: 0x{CalibrationBitmask:X2}]";
    }
}
