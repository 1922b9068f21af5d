namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// Low-level bit extraction primitives used by the CAN frame decoders.
///
/// Naming conventions used in the BMS DBC file:
/// - <b>MSB-first</b> (aka Motorola order): the field starts at bit
///   <c>start_bit%8</c> of byte <c>start_bit/8</c> and is read from its
///   MSB downwards; after bit 0 of a byte the walk continues at bit 7 of
///   the next byte. Bits beyond the end of the payload read as zero.
/// - <b>Intel / Vector Little</b>: LSB of the field is at the lowest
///   bit of the lowest byte. Used for the Debug frame fields.
///
/// All methods are static, stateless, allocation-free, and safe to call
/// from any thread.
/// </summary>
public static class CanBitExtractor
{
    /// <summary>
    /// Extract an unsigned integer of length <paramref name="bitLength"/>
    /// starting at <paramref name="startBit"/> in the MSB-first convention
    /// used by the BMS DBC for the State / Cell / Limits frames.
    /// </summary>
    public static long Motorola(byte[] data, int startBit, int bitLength)
    {
        // Collected as ulong so a 64-bit field can fill the top bit without sign trouble before
        // the final cast.
        ulong rawValue = 0;
        int byteIndex = startBit / 8;
        int bitInByte = startBit % 8;

        for (int bit = 0; bit < bitLength; bit++)
        {
            // The unsigned compare rejects both negative and too-large indexes in one test; such
            // bits stay zero.
            if ((uint)byteIndex < (uint)data.Length)
            {
                ulong aBit = (ulong)((data[byteIndex] >> bitInByte) & 1);
                // The first bit read becomes the field MSB; with start 11 and length 13, bit 3 of
                // byte 1 lands at position 12.
                rawValue |= aBit << (bitLength - 1 - bit);
            }

            // Walking down from bit 0 wraps to bit 7 of the next byte, giving the MSB-first
            // layout.
            bitInByte -= 1;
            if (bitInByte < 0)
            {
                bitInByte = 7;
                byteIndex += 1;
            }
        }

        return (long)rawValue;
    }

    /// <summary>
    /// Extract an unsigned integer of length <paramref name="bitLength"/>
    /// starting at <paramref name="startBit"/> in the Intel (Vector Little)
    /// convention used for the Debug frame fields. LSB of the field is at
    /// the lowest bit of the lowest byte.
    /// </summary>
    public static long Intel(byte[] data, int startBit, int bitLength)
    {
        // Unlike Motorola there is no bounds check here; bits past the payload end throw
        // IndexOutOfRangeException.
        long value = 0L;
        for (int i = 0; i < bitLength; i++)
        {
            int bitPosition = startBit + i;
            int byteIndex = bitPosition >> 3;
            int bitInByte = bitPosition & 7;
            if ((data[byteIndex] & (1 << bitInByte)) != 0)
            {
                // 1L keeps the shift in 64 bits, so fields wider than 31 bits do not wrap.
                value |= 1L << i;
            }
        }
        return value;
    }

    /// <summary>
    /// Wrap <see cref="Motorola"/> for callers that want an explicit
    /// unsigned decode. Values are returned as <c>long</c> to match the
    /// signature of the other helpers (<see cref="Intel"/> and
    /// <see cref="Signed"/>).
    /// </summary>
    public static long Unsigned(byte[] data, int startBit, int bitLength)
        => Motorola(data, startBit, bitLength);

    /// <summary>
    /// MSB-first signed decode. The extracted unsigned value is
    /// sign-extended from its MSB.
    /// </summary>
    public static long Signed(byte[] data, int startBit, int bitLength)
    {
        long value = Motorola(data, startBit, bitLength);
        // Example: length 4, raw 0b1100 has the top bit set, so OR-ing with -16 gives -4.
        if (bitLength > 0 && (value & (1L << (bitLength - 1))) != 0)
        {
            value |= -(1L << bitLength);
        }
        return value;
    }
}
