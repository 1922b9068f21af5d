/*
 * The three kinds of link to the BMS: UART, CAN and CAN UDS.
 */
namespace BMS.Desktop.UI;

public enum ConnectionType
{
    Uart,
    Can,
    CanUds
}
