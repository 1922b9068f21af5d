using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// PcbTemperatures mux (0x270): same layout as <see cref="TemperatureDecoder"/> — byte 0 mux,
/// byte 1 bits 0..5 "considered" flags, bytes 2..7 six signed °C values; mux n carries sensors
/// 6n..6n+5.
/// </summary>
public static class PcbTemperaturesDecoder
{
    private const int MinLength = 8;
    private const int TempsPerFrame = 6;
    public static PcbTemperatureChunk? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength) { logger?.LogWarning("PcbTemperaturesDecoder: invalid frame length {Len} (expected >= {Min})", data?.Length ?? -1, MinLength); return null; }
        int mux = (int)CanBitExtractor.Unsigned(data, 7, 8);
        int base_ = mux * TempsPerFrame;
        var temps = new sbyte[TempsPerFrame];
        var considered = new bool[TempsPerFrame];
        for (int i = 0; i < TempsPerFrame; i++)
        {
            temps[i] = (sbyte)CanBitExtractor.Signed(data, 23 + 8 * i, 8);
            considered[i] = CanBitExtractor.Unsigned(data, 8 + i, 1) != 0;
        }
        logger?.LogDebug("PcbTemperaturesDecoder: mux={Mux} base={Base} T=[{Temps}]°C", mux, base_, string.Join(",", temps));
        return new PcbTemperatureChunk(mux, base_, temps, considered);
    }
}
