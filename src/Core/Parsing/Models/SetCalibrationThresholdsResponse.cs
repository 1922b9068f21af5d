/*
 * Carries the status byte returned after setting calibration thresholds with command 0x55;
 * ToString reports it in hex along with the derived success flag.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Set calibration thresholds response (0x55).
/// </summary>
public class SetCalibrationThresholdsResponse : IParsedFrame
{
    public byte CommandId => 0x55;
    public byte Status { get; set; }
    public bool IsSuccess => Status == 0;

    public override string ToString()
    {
        return $"SetCalibrationThresholdsResponse [Cmd: 0x{CommandId:X2}, Status: 0x{Status:X2}, Success: {IsSuccess}]";
    }
}
