namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Ответ на команду получение границ признака калибровки SOC (0x40)
/// </summary>
public class SocLimitsResponse : IParsedFrame
{
    public byte CommandId => 0x40;
    public byte PackNumber { get; set; }
    /// <summary>
    /// Both limits are raw bytes shown as percent; nothing here checks that bottom stays below top
    /// or within 0–100.
    /// </summary>
    public byte BottomSocLimit { get; set; }
    public byte TopSocLimit { get; set; }
    
    public override string ToString()
    {
        return $"SocLimitsResponse [Pack: {PackNumber}, Bottom: {BottomSocLimit}%, Top: {TopSocLimit}%]";
    }
}
