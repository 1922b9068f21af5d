/*
 * Holds one pack's board current draw in normal and sleep mode as raw unsigned 16-bit values,
 * reported under command 0x34.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class BoardConsumptionResponse : IParsedFrame
{
    public byte CommandId => 0x34;
    public byte PackNumber { get; set; }
    public ushort NormalModeConsumptionMa { get; set; }
    public ushort SleepModeConsumptionMa { get; set; }
}
