namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a SOC limits response (0x40 - 64)
/// Contains bottom and top SOC threshold percentages
/// </summary>
public class SocLimitsResponse : IParsedFrame
{
    public byte CommandId => 0x40; // 64
    public byte PackNumber { get; set; }
    /// <summary>
    /// Stored as received. Nothing here checks that bottom ≤ top or that either value stays within
    /// 0 to 100.
    /// </summary>
    public byte BottomSocLimit { get; set; }
    public byte TopSocLimit { get; set; }

    public override string ToString()
    {
        return $"SocLimitsResponse [Pack: {PackNumber}, Bottom: {BottomSocLimit}%, Top: {TopSocLimit}%]";
    }
}
