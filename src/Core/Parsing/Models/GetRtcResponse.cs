/*
 * Holds the real-time clock fields that one pack reports for command 0x32, and formats them as a
 * date and time.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Get RTC response (0x32).
/// </summary>
public class GetRtcResponse : IParsedFrame
{
    public byte CommandId => 0x32;

    public byte PackNumber { get; set; }
    public byte Year { get; set; }
    public byte Month { get; set; }
    public byte DayOfWeek { get; set; }
    public byte Date { get; set; }
    public byte Hour { get; set; }
    public byte Minutes { get; set; }
    public byte Seconds { get; set; }

    public override string ToString()
    {
        // Year 5 prints as 2005 because of the "20" prefix and D2 padding, and DayOfWeek is left
        // out.
        return $"GetRtcResponse [Pack: {PackNumber}, DateTime: 20{Year:D2}-{Month:D2}-{Date:D2} {Hour:D2}:{Minutes:D2}:{Seconds:D2}]";
    }
}
