namespace BMS.Desktop.Core.Can;

/// <summary>
/// PCAN USB channel and bit rate for CAN Connectivity.
/// </summary>
public sealed class PcanConnectionSettings
{
    /// <summary>PCAN-Basic channel handle, e.g. <see cref="PcanApi.PCAN_USBBUS1"/>.</summary>
    public ushort Channel { get; set; } = PcanApi.PCAN_USBBUS1;

    /// <summary>BTR0BTR1 bus speed code for <see cref="PcanApi.CAN_Initialize"/>.</summary>
    public ushort BaudRate { get; set; } = PcanApi.PCAN_BAUD_500K;
}
