/*
 * Board variants; BmsCommunicationConfig defaults to Standard and checks for EV.
 */
namespace BMS.Desktop.Core
{
    public enum BoardType
    {
        Standard,
        EV,
        Full,
        UART,
        DaYaV1,
        LV
    }
}
