/*
 * Carries the status byte returned after setting the real-time clock with command 0x31, where zero
 * means success.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Set RTC response (0x31).
/// </summary>
public class SetRtcResponse : IParsedFrame
{
    public byte CommandId => 0x31;
    public byte Status { get; set; }
    public bool IsSuccess => Status == 0;

    public override string ToString()
    {
        return $"SetRtcResponse [Cmd: 0x{CommandId:X2}, Status: 0x{Status:X2}, Success: {IsSuccess}]";
    }
}
