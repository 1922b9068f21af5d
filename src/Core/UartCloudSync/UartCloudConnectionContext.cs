namespace BMS.Desktop.Core.UartCloudSync;

/// <summary>
/// UUID of the board on the UART line, set on connect and cleared on disconnect.
/// </summary>
public class UartCloudConnectionContext
{
    public string? BoardUuid { get; set; }
}
