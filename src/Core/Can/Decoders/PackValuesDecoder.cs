using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// PackValues (0x233): bytes 0-3 pack voltage in mV (unsigned 32, start bit 7), bytes 4-7 pack
/// current in mA (signed 32, start bit 39, + = charge), both MSB first.
/// </summary>
public static class PackValuesDecoder
{
    private const int MinLength = 8;
    public static PackValues? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength) { logger?.LogWarning("PackValuesDecoder: invalid frame length {Len} (expected >= {Min})", data?.Length ?? -1, MinLength); return null; }
        double voltageV = CanBitExtractor.Unsigned(data, 7, 32) / 1000.0;
        double currentA = CanBitExtractor.Signed(data, 39, 32) / 1000.0;
        logger?.LogDebug("PackValuesDecoder: V={V}V I={I}A", voltageV, currentA);
        return new PackValues(voltageV, currentA);
    }
}
