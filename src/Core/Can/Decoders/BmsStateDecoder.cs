/*
 * Builds a BmsStateData from the State payload. It uses CanBitExtractor.Unsigned, the MSB-first
 * reader, for a 4-bit state and a set of single-bit flags; a null payload or one under 4 bytes
 * gives null.
 */
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
using static BMS.Desktop.Core.Can.Decoders.CanBitExtractor;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// Decode-only helper for the State (0x1887FF55) frame.
/// </summary>
public static class BmsStateDecoder
{
    /// <summary>
    /// The highest bit read is 30, in byte 3, so four bytes cover every field.
    /// </summary>
    private const int MinLength = 4;

    /// <summary>
    /// Decode one (0x1887FF55) payload into <see cref="BmsStateData"/>.
    /// Returns null if <paramref name="data"/> is null or too short.
    /// </summary>
    public static BmsStateData? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength)
        {
            logger?.LogWarning(
                "BmsStateDecoder: invalid frame length {Len} (expected >= {Min})",
                data?.Length ?? -1, MinLength);
            return null;
        }

        // StateRaw takes bits 3 down to 0 of byte 0, the low nibble, so data[0]=0xA5 gives 5. Each
        // one-bit flag at position n is bit n%8 of byte n/8; for example, position 9 is bit 1 of
        // byte 1.
        BmsStateData r = new()
        {
            StateRaw = (byte)Unsigned(data, 3, 4),
            HasWarning = Unsigned(data, 9, 1) != 0,
            HasError = Unsigned(data, 10, 1) != 0,
            SystemMonitoringError = Unsigned(data, 12, 1) != 0,
            PrechargeVoltageError = Unsigned(data, 16, 1) != 0,
            PrechargeCurrentError = Unsigned(data, 17, 1) != 0,
            McuDieTemperatureError = Unsigned(data, 18, 1) != 0,
            BmsMasterPcbOvertemperatureError = Unsigned(data, 19, 1) != 0,
            InsulationError = Unsigned(data, 23, 1) != 0,
            CanTimingError = Unsigned(data, 24, 1) != 0,
            PackOvercurrentChargeError = Unsigned(data, 25, 1) != 0,
            PackOvercurrentDischargeError = Unsigned(data, 26, 1) != 0,
            NvramCrcError = Unsigned(data, 28, 1) != 0,
            Clamp30cError = Unsigned(data, 30, 1) != 0,
        };

        logger?.LogDebug(
            "BmsStateDecoder: State={State} Warning={Warning} Error={Error}",
            r.StateRaw, r.HasWarning, r.HasError);

        return r;
    }
}
