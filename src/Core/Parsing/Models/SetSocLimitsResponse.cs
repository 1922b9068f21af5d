/*
 * Carries the status byte returned after setting SOC limits with command 0x41, where any nonzero
 * byte is a failure.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class SetSocLimitsResponse : IParsedFrame
{
    public byte CommandId => 0x41;
    public byte Status { get; set; }
    public bool IsSuccess => Status == 0;

    public override string ToString()
    {
        return $"SetSocLimitsResponse [Cmd: 0x{CommandId:X2}, Status: 0x{Status:X2}, Success: {IsSuccess}]";
    }
}
