/*
 * Gives the current time converted to India Standard Time, resolving the zone once on first use.
 */
namespace BMS.Desktop.Core.Can;

/// <summary>
/// Wall-clock timestamps in India Standard Time (IANA <c>Asia/Kolkata</c>).
/// </summary>
internal static class IndiaStandardTime
{
    public static DateTimeOffset Now() =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone.Value);

    private static TimeZoneInfo Resolve()
    {
        // Tries the IANA id first, then the Windows id. If both are missing the exception escapes,
        // and Lazy caches it, so every later Now() rethrows.
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
        }
    }

    private static readonly Lazy<TimeZoneInfo> Zone = new(Resolve);
}
