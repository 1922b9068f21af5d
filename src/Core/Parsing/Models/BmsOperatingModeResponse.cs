/*
 * Holds the single status byte of an operating-mode reply (command 0x34), where only 0x00 counts
 * as success.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class BmsOperatingModeResponse : IParsedFrame
{
    public byte CommandId => 0x34;
    public byte Status { get; set; }

    public bool IsSuccess => Status == 0x00;

    public override string ToString() => $"BmsOperatingModeResponse [Cmd: 0x{CommandId:X2}, Status: 0x{Status:X2}, Success: {IsSuccess}]";
}
