/*
 * Decodes one CAN frame of cell-balancing flags into a BalancingStatusChunk, where a multiplexer
 * value read from the frame picks which block of 18 raw indices the frame covers. Eighteen
 * single-bit flags follow it. A null frame or one under 8 bytes is logged and yields null.
 */
using Microsoft.Extensions.Logging;
using BMS.Desktop.Core.Can.Models;

namespace BMS.Desktop.Core.Can.Decoders
{
    public static class BalancingStatusDecoder
    {
        private const int MinLength = 8;
        private const int BitsPerFrame = 18;

        public static BalancingStatusChunk? Decode(byte[] data, ILogger? logger = null)
        {
            if (data == null || data.Length < MinLength)
            {
                logger?.LogWarning("BalancingStatusDecoder: invalid frame length {Len} (expected >= {Min})",
                    data?.Length ?? -1, MinLength);
                return null;
            }

            int muxIndex  = (int)CanBitExtractor.Unsigned(data, 7, 8);
            // Each mux value owns 18 consecutive raw indices, so mux 2 gives base 36 and the flags
            // map to raw indices 36 to 53.
            int baseIndex = muxIndex * BitsPerFrame;

            var active = new bool[BitsPerFrame];
            for (int bit = 0; bit < BitsPerFrame; bit++)
            {
                // Flag bits start at bit offset 8, right after the 8-bit mux field that begins at
                // offset 7.
                active[bit] = CanBitExtractor.Unsigned(data, 8 + bit, 1) == 1;
                if (active[bit] && logger != null)
                {
                    logger.LogDebug("BAL RAW → mux={Mux} rawIndex={RawIndex}",
                        muxIndex, baseIndex + bit);
                }
            }

            return new BalancingStatusChunk(muxIndex, baseIndex, active);
        }
    }
}
