/*
 * Carries the one status byte returned for the factory reset command 0x58.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Factory reset response (0x58).
/// </summary>
public class FactoryResetResponse : IParsedFrame
{
    public byte CommandId => 0x58;
    public byte Status { get; set; }
    /// <summary>
    /// Any nonzero status, such as 0x01, counts as failure.
    /// </summary>
    public bool IsSuccess => Status == 0;

    public override string ToString()
    {
        return $"FactoryResetResponse [Cmd: 0x{CommandId:X2}, Status: 0x{Status:X2}]";
    }
}
