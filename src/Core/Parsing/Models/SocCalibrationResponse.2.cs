/*
 * Parsed reply to SOC calibration command 0x42, exposing a success status and per-stage flags
 * decoded from one bitmask byte.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Ответ на команду SOC Калибровка (0x42)
/// </summary>
public class SocCalibrationResponse : IParsedFrame
{
    public byte CommandId => 0x42;
    public byte PackNumber { get; set; }
    public byte Status { get; set; } // 0x00 — успех
    public bool IsSuccess => Status == 0x00;
    
    public byte CalibrationBitmask { get; set; }
    
    /// <summary>
    /// Each flag tests one of bits 0–3 on its own, so a mask of 0x05 means OCV and empty-discharge
    /// done, full-charge and completion not.
    /// </summary>
    public bool OcvCalibrationDone => (CalibrationBitmask & 0x01) != 0;
    public bool FullChargeCalibrationDone => (CalibrationBitmask & 0x02) != 0;
    public bool EmptyDischargeCalibDone => (CalibrationBitmask & 0x04) != 0;
    public bool CalibrationComplete => (CalibrationBitmask & 0x08) != 0;
    
    public override string ToString()
    {
        return $"SocCalibrationResponse [Pack: {PackNumber}, Bitmask: 0x{CalibrationBitmask:X2}]";
    }
}
