/*
 * Holds a pack's interface selection plus its CAN and RS-485 protocol IDs and versions; the
 * command ID is settable, not fixed.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class InverterProtocolConfig : IParsedFrame
{
    public byte CommandId { get; set; }
    public byte PackNumber { get; set; }
    public byte InterfaceSelection { get; set; }
    public byte CanProtocolId { get; set; }
    public byte CanProtocolVersion { get; set; }
    public byte Rs485ProtocolId { get; set; }
    public byte Rs485ProtocolVersion { get; set; }
}
