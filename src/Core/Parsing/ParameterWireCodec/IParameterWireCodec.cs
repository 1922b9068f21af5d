using System;

namespace BMS.Desktop.Core.Parsing.ParameterWireCodec
{
    /// <summary>
    /// Converts between a parameter block on the wire and the values[] array (values[0] unused).
    /// </summary>
    public interface IParameterWireCodec
    {
        int WritePayloadSize { get; }
        int ReadPayloadSize { get; }
        int ParameterCount { get; }
        int MinArraySize { get; }
        void Decode(ReadOnlySpan<byte> payload, int[] values, Endianness endian);
        byte[] Encode(int[] values, Endianness endian);
    }
}
