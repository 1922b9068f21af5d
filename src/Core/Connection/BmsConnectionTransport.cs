namespace BMS.Desktop.Core.Connection;

public enum BmsConnectionTransport
{
    Uart,
    Can,
    /// <summary>The serial link under its other name: the same value as Uart.</summary>
    Serial = Uart
}
