/*
 * Decodes SOH from a 0x235 frame. A null frame or one shorter than two bytes is logged and yields
 * null.
 */
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// PackStateEstimation (0x235): bytes 0-1 SOH in 0.01 % (unsigned 16, start bit 7, MSB first).
/// </summary>
public static class PackStateEstimationDecoder
{
    private const int MinLength = 2;
    public static PackStateEstimation? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength) { logger?.LogWarning("PackStateEstimationDecoder: invalid frame length {Len} (expected >= {Min})", data?.Length ?? -1, MinLength); return null; }
        // For example, a raw value of 10000 gives 100.00 %.
        double soh = CanBitExtractor.Unsigned(data, 7, 16) * 0.01;
        logger?.LogDebug("PackStateEstimationDecoder: SOH={Soh}%", soh);
        return new PackStateEstimation(soh);
    }
}
