using System;

namespace BMS.Desktop.Core.Parsing;

/// <summary>
/// Device RTC uses IST (UTC+05:30). Values before 2024-01-01 UTC (Unix seconds) are treated as placeholders.
/// </summary>
public static class BmsRtcTime
{
    /// <summary>Minimum plausible device timestamp in Unix seconds (2024-01-01T00:00:00Z).</summary>
    public const long MinValidDeviceTimestampSeconds = 1_704_067_200L;

    /// <summary>IST offset in seconds (UTC+05:30).</summary>
    public const long IstOffsetSeconds = 19_800L;

    /// <summary>
    /// Converts device epoch seconds as written by firmware (Unix epoch + 19800) to UTC wall time.
    /// Returns null when the timestamp is missing or below the minimum plausible value (e.g. 111800).
    /// </summary>
    public static DateTime? ToUtc(long? deviceTimestamp)
    {
        // A value below the minimum is treated as a placeholder, giving null rather than an early
        // date. The comparison is against raw device seconds, before the offset is removed.
        if (deviceTimestamp is null || deviceTimestamp.Value < MinValidDeviceTimestampSeconds)
        {
            return null;
        }

        // Removes the UTC+05:30 shift. Worked number: a device value of 1,704,087,000 gives a Unix
        // time of 1,704,067,200, which is 2024-01-01T00:00:00Z.
        var unixUtc = deviceTimestamp.Value - IstOffsetSeconds;
        return DateTimeOffset.FromUnixTimeSeconds(unixUtc).UtcDateTime;
    }
}
