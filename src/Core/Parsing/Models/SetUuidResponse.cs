namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a set factory-programmed UUID response (0x50 - 80)
/// Success: Status = 0.
/// </summary>
public class SetUuidResponse : IParsedFrame
{
    /// <summary>
    /// A status-only reply. Unlike the UUID read reply, it carries no pack number.
    /// </summary>
    public byte CommandId => 0x50; // 80

    public byte Status { get; set; }

    public bool IsSuccess => Status == 0;

    public override string ToString()
    {
        return $"SetUuidResponse [Status: 0x{Status:X2}, Success: {IsSuccess}]";
    }
}
