namespace BMS.Desktop.Core.Can;

/// <summary>
/// 8-byte service request for CAN ID 0x713 (manufacturer info over J1939 BMS service path).
/// </summary>
public static class CanGetManufacturerInfoRequestBuilder
{
    public const byte CmdGetManufacturerInfo = 0x05;

    /// <summary>
    /// Returns a fresh array on every call, so callers may change it. Only byte 0 carries the
    /// command; bytes 1 to 7 are zero.
    /// </summary>
    public static byte[] Build()
    {
        return new byte[]
        {
            CmdGetManufacturerInfo,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
    }
}
