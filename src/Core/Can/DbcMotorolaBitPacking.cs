namespace BMS.Desktop.Core.Can;

/// <summary>
/// Packs signals using DBC @0 Motorola (MSB first) convention.
/// </summary>
public static class DbcMotorolaBitPacking
{
    /// <summary>
    /// Writes <paramref name="length"/> bits (MSB first) into the CAN frame at <paramref name="startBit"/> using DBC Motorola ordering.
    /// </summary>
    public static void SetBits(byte[] data, int startBit, int length, int value)
    {
        // The field is written MSB first at startBit, then each further bit one position lower,
        // continuing at bit 7 of the next byte after bit 0.
        // Bits outside the field are left unchanged.
        ArgumentNullException.ThrowIfNull(data);

        if (length is <= 0 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        // For a length of 32 the mask is all ones, and any non-negative int passes. Shorter fields
        // reject values with higher bits set; for example, length 4 rejects 16.
        var mask = length == 32 ? unchecked((int)0xFFFFFFFF) : (1 << length) - 1;
        if ((value & ~mask) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Value does not fit in the bit field.");
        }

        for (var i = 0; i < length; i++)
        {
            // Example: startBit 7, length 4, value 0b1010 writes bits 7, 6, 5 and 4 of byte 0 as
            // 1, 0, 1, 0, so byte 0 becomes 0xA0 when it started as 0.
            var msbIndex = startBit / 8 * 8 + 7 - startBit % 8 + i;
            var frameBit = msbIndex / 8 * 8 + 7 - msbIndex % 8;
            var bitValue = (value >> (length - 1 - i)) & 1;
            SetFrameBit(data, frameBit, bitValue);
        }
    }

    private static void SetFrameBit(byte[] data, int frameBit, int bitValue)
    {
        var byteIndex = frameBit / 8;
        if (byteIndex < 0 || byteIndex >= data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(frameBit), "Frame bit out of range for buffer.");
        }

        // Within a byte, bit 0 is the least significant bit.
        var bitIndex = frameBit % 8;
        if (bitValue != 0)
        {
            data[byteIndex] |= (byte)(1 << bitIndex);
        }
        else
        {
            // Clearing is explicit so that a reused buffer does not keep stale ones.
            data[byteIndex] &= (byte)~(1 << bitIndex);
        }
    }
}
