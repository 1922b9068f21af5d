/*
 * Carries the status byte returned for the SOC calibration set command 0x43, where success means
 * the byte is zero.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class SetSocCalibrationResponse : IParsedFrame
{
    public byte CommandId => 0x43;
    public byte Status { get; set; }
    public bool IsSuccess => Status == 0;

    public override string ToString()
    {
        return $"SetSocCalibrationResponse [Cmd: 0x{CommandId:X2}, Status: 0x{Status:X2}, Success: {IsSuccess}]";
    }
}
