namespace BMS.Desktop.Core.Can;

/// <summary>
/// 8-byte service request for CAN ID 0x705 (manufacturer UUID over J1939 BMS service path).
/// </summary>
public static class CanGetUuidRequestBuilder
{
    public const byte CmdGetUuid = 0x01;

    /// <summary>Pack index is written little-endian into bytes 1 and 2; pack 1 is the default.</summary>
    public static byte[] Build(ushort packSubIndex = 1)
    {
        // Example: pack 1 gives 01 01 00 00 00 00 00 00, and pack 0x0102 gives 01 02 01 00 00 00
        // 00 00.
        return new byte[]
        {
            CmdGetUuid,
            (byte)(packSubIndex & 0xFF),
            (byte)((packSubIndex >> 8) & 0xFF),
            0x00, 0x00, 0x00, 0x00, 0x00
        };
    }
}
