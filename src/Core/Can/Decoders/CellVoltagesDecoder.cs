/*
 * Decodes one cell-voltage frame into four 13-bit voltages, logged as mV, and four include flags,
 * all read MSB-first. Byte 0 is the mux and picks which block of four cells the frame holds.
 */
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
public static class CellVoltagesDecoder
{
    private const int MinLength = 8;
    private const int CellsPerFrame = 4;
    public static CellVoltageChunk? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength) { logger?.LogWarning("CellVoltagesDecoder: invalid frame length {Len} (expected >= {Min})", data?.Length ?? -1, MinLength); return null; }
        int mux = (int)CanBitExtractor.Unsigned(data, 7, 8);
        // Bits 7 down to 0 of byte 0 give the mux; mux 3 gives base 12, meaning cells 12 to 15.
        int base_ = mux * CellsPerFrame;
        var volts = new ushort[CellsPerFrame];
        volts[0] = (ushort)CanBitExtractor.Unsigned(data, 11, 13);
        volts[1] = (ushort)CanBitExtractor.Unsigned(data, 30, 13);
        volts[2] = (ushort)CanBitExtractor.Unsigned(data, 33, 13);
        volts[3] = (ushort)CanBitExtractor.Unsigned(data, 52, 13);
        var include = new bool[CellsPerFrame];
        // The flags sit at bits 12 to 15, the top nibble of byte 1. They share that byte with the
        // four high bits of volts[0], which start at bit 11.
        for (int i = 0; i < CellsPerFrame; i++) include[i] = CanBitExtractor.Unsigned(data, 12 + i, 1) != 0;
        logger?.LogDebug("CellVoltagesDecoder: mux={Mux} base={Base} V=[{V0},{V1},{V2},{V3}]mV considered=[{C0},{C1},{C2},{C3}]", mux, base_, volts[0], volts[1], volts[2], volts[3], include[0], include[1], include[2], include[3]);
        return new CellVoltageChunk(mux, base_, volts, include);
    }
}
