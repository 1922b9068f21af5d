/*
 * Carries the status byte returned for the force true SOC command 0x59, and treats only zero as
 * success.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Force True SOC response (0x59).
/// </summary>
public class ForceTrueSocResponse : IParsedFrame
{
    public byte CommandId => 0x59;
    public byte Status { get; set; }
    public bool IsSuccess => Status == 0;

    public override string ToString()
    {
        return $"ForceTrueSocResponse [Cmd: 0x{CommandId:X2}, Status: 0x{Status:X2}, Success: {IsSuccess}]";
    }
}
