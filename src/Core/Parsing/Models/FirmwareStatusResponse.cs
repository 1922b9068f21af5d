/*
 * Shared status result for firmware commands, where success means a zero status byte.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class FirmwareStatusResponse : IParsedFrame
{
    /// <summary>
    /// Settable, unlike the fixed-ID responses, so this one type serves several commands.
    /// </summary>
    public byte CommandId { get; set; }
    public byte Status { get; set; }
    public bool IsSuccess => Status == 0;
    public string StatusMessage { get; set; } = string.Empty;

    public override string ToString() => $"FW Command 0x{CommandId:X2}: Status=0x{Status:X2} ({StatusMessage})";
}
