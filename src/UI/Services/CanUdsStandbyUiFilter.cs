namespace BMS.Desktop.UI.Services;

/// <summary>
/// Over CAN UDS a BMS in standby (state 0) reports errors that do not apply while it is idle, so
/// the UI leaves its error lists out in that state.
/// </summary>
public static class CanUdsStandbyUiFilter
{
    public static bool ShouldHideErrors(ConnectionType connectionType, byte? bmsState) =>
        connectionType == ConnectionType.CanUds && bmsState == 0;
}
