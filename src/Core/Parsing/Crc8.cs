using System;

namespace BMS.Desktop.Core.Parsing
{
    /// <summary>
    /// CRC-8 of the UART frames: polynomial 0x07, init 0x00, no reflection, no final xor,
    /// over every byte from the start byte up to and including the end marker.
    /// </summary>
    public static class Crc8
    {
        public static byte ComputeCrc(ReadOnlySpan<byte> data)
        {
            byte crc = 0x00;
            foreach (var b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
            }
            return crc;
        }
    }
}
