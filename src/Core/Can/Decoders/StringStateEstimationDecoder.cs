/*
 * Decodes SOC from a 0x245 frame. A null frame or one shorter than two bytes is logged and yields
 * null.
 */
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// StringStateEstimation (0x245): bytes 0-1 SOC in 0.01 % (unsigned 16, start bit 7, MSB first).
/// </summary>
public static class StringStateEstimationDecoder
{
    private const int MinLength = 2;
    public static StringStateSoc? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength) { logger?.LogWarning("StringStateEstimationDecoder: invalid frame length {Len} (expected >= {Min})", data?.Length ?? -1, MinLength); return null; }
        // For example, a raw value of 5000 gives 50.00 %.
        double soc = CanBitExtractor.Unsigned(data, 7, 16) * 0.01;
        logger?.LogDebug("StringStateEstimationDecoder: SOC={Soc}%", soc);
        return new StringStateSoc(soc);
    }
}
