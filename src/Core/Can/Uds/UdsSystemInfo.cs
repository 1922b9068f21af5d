/*
 * Carries device identity strings and an optional real-time clock value. UdsRtcTime maps
 * one-to-one to a seven-byte payload in the order year offset, month, weekday, day, hours,
 * minutes, seconds. It converts to and from DateTime, with the year held as an offset from 2000.
 */
using System;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Real-time clock payload. Seven bytes as on the wire: year offset from 2000,
/// month, weekday, day, hours, minutes, seconds. Weekday: 0=Sunday … 6=Saturday.
/// </summary>
public sealed class UdsRtcTime
{
    public byte Year { get; init; }
    public byte Month { get; init; }
    public byte Weekday { get; init; }
    public byte Day { get; init; }
    public byte Hours { get; init; }
    public byte Minutes { get; init; }
    public byte Seconds { get; init; }

    /// <summary>
    /// The field order here must match FromPayload so that a round trip keeps every byte in place.
    /// </summary>
    public byte[] ToPayload() => new[] { Year, Month, Weekday, Day, Hours, Minutes, Seconds };

    public static UdsRtcTime FromPayload(byte[] payload)
    {
        // Bytes past the seventh are ignored, and the values are not range-checked here.
        if (payload == null || payload.Length < 7)
        {
            throw new InvalidOperationException($"RTC payload must be at least 7 bytes, got {payload?.Length ?? 0}");
        }

        return new UdsRtcTime
        {
            Year = payload[0],
            Month = payload[1],
            Weekday = payload[2],
            Day = payload[3],
            Hours = payload[4],
            Minutes = payload[5],
            Seconds = payload[6],
        };
    }

    /// <summary>Calendar time; weekday is <c>DayOfWeek</c> (0–6).</summary>
    public static UdsRtcTime FromDateTime(DateTime dateTime)
    {
        int yRaw = dateTime.Year - 2000;
        // For example, 2024 gives 24; the check keeps the offset to 0-99, so 1999 (-1) and 2100
        // (100) both throw even though 100 would fit in a byte.
        if (yRaw is < 0 or > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(dateTime), "Year must be in range 2000-2099");
        }

        return new UdsRtcTime
        {
            Year = (byte)yRaw,
            Month = (byte)dateTime.Month,
            Weekday = (byte)dateTime.DayOfWeek,
            Day = (byte)dateTime.Day,
            Hours = (byte)dateTime.Hour,
            Minutes = (byte)dateTime.Minute,
            Seconds = (byte)dateTime.Second,
        };
    }

    /// <summary>
    /// Weekday is not used here; an out-of-range month, day or time byte from the device makes the
    /// DateTime constructor throw.
    /// </summary>
    public DateTime ToDateTime() =>
        new(2000 + Year, Month, Day, Hours, Minutes, Seconds);
}

/// <summary>System / manufacturer / pack identity block plus battery-pack version word.</summary>
public class UdsSystemInfo
{
    public string ManufacturerName { get; set; } = string.Empty;
    public string CompanyInfo { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string HwVersion { get; set; } = string.Empty;
    public string FwVersion { get; set; } = string.Empty;
    public string PackSerial { get; set; } = string.Empty;
    /// <summary>Firmware battery preset code.</summary>
    public byte? BatteryTypeCode { get; set; }

    public string PackName { get; set; } = string.Empty;

    /// <summary>Battery-pack chemistry / module identifier, or 0 if not supported.</summary>
    public ushort PackVersion { get; set; }

    /// <summary>
    /// Null until a clock value has been assigned.
    /// </summary>
    public UdsRtcTime? RtcTime { get; set; }
}
