/*
 * Holds the raw fields one pack returns for history info command 0x60, with no conversion or
 * checks.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// History info response (0x60).
/// </summary>
public class HistoryInfoResponse : IParsedFrame
{
    public byte CommandId => 0x60;

    public byte PackNumber { get; set; }
    public ushort Ongoing { get; set; }
    public ushort WI { get; set; }
    public ushort RI { get; set; }
}
