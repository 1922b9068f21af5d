using BMS.Desktop.Core.Parsing.ParameterWireCodec;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Parameter snapshot DID 0x010F: the data is the parameter blob alone (no pack byte), in the
/// big-endian wire codec the board's protocol selects, the same codecs the UART frames use.
/// </summary>
public static class UdsParameterParser
{
    public static int[] ParseParameterSnapshot(byte[] payload, BmsCommunicationConfig config)
    {
        var codec = ParameterWireCodecFactory.For(config);
        // The standard blob's first byte is its version, which sizes the array (as FrameParser does).
        var values = new int[codec is StandardParameterWireCodec ? StandardParameterWireCodec.GetMinArraySize(payload[0]) : codec.MinArraySize];
        codec.Decode(payload, values, Endianness.Big);
        return values;
    }

    public static byte[] SerializeParameterSnapshot(int[] values, BmsCommunicationConfig config)
        => ParameterWireCodecFactory.For(config).Encode(values, Endianness.Big);
}
