using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// PackMinimumMaximumValues (0x231): byte 0 mux, then signed °C bytes.
/// Mux 0: byte 1 min cell, byte 2 max cell, byte 3 coolant in, byte 4 coolant out.
/// Mux 1: byte 1 environment 0, byte 2 environment 1, byte 3 min PCB, byte 4 max PCB.
/// Fields the mux does not carry are null.
/// </summary>
public static class PackMinimumMaximumValuesDecoder
{
    private const int MinLength = 5;
    public static PackMinimumMaximumValuesData? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength) { logger?.LogWarning("PackMinimumMaximumValuesDecoder: invalid frame length {Len} (expected >= {Min})", data?.Length ?? -1, MinLength); return null; }
        int mux = (int)CanBitExtractor.Unsigned(data, 7, 8);
        sbyte? T(int startBit) => (sbyte)CanBitExtractor.Signed(data, startBit, 8);
        logger?.LogDebug("PackMinimumMaximumValuesDecoder: mux={Mux}", mux);
        return mux switch
        {
            0 => new PackMinimumMaximumValuesData(mux, T(15), T(23), T(31), T(39), null, null, null, null),
            1 => new PackMinimumMaximumValuesData(mux, null, null, null, null, T(15), T(23), T(31), T(39)),
            _ => new PackMinimumMaximumValuesData(mux, null, null, null, null, null, null, null, null),
        };
    }
}
