/*
 * Turns a CAN frame into a balancing chunk: a multiplexer field chooses which block of 18 raw
 * indices the frame covers, and 18 one-bit flags follow it.
 */
using BMS.Desktop.Core.Can.Models;
using BMS.Desktop.Core.Can;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Decoders
{
    public static class BalancingStatusDecoder
    {
        private const int MinLength = 8;
        private const int BitsPerFrame = 18;

        public static BalancingStatusChunk Decode(byte[] data, ILogger? logger = null)
        {
            if (data == null || data.Length < MinLength)
            {
                logger?.LogWarning(
                    "BalancingStatusDecoder: invalid frame length {Len} (expected >= {Min})",
                    data?.Length ?? -1,
                    MinLength);
                // Callers receive null despite the non-nullable return type and must check for it.
                return null!;
            }

            int mux = (int)CanBitExtractor.Unsigned(data, 7, 8);
            // Example: mux 2 covers raw indices 36 to 53.
            int rawIndexStart = mux * BitsPerFrame;

            bool[] bits = new bool[BitsPerFrame];
            for (int j = 0; j < BitsPerFrame; j++)
            {
                // Flag j comes from bit 8 + j, so the flags span bits 8 to 25.
                bits[j] = CanBitExtractor.Unsigned(data, 8 + j, 1) == 1;

                if (bits[j] && logger != null)
                {
                    logger.LogDebug(
                        "BAL RAW → mux={Mux} rawIndex={RawIndex}",
                        mux,
                        rawIndexStart + j);
                }
            }

            return new BalancingStatusChunk(mux, rawIndexStart, bits);
        }
    }
}
