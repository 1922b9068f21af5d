namespace BMS.Desktop.Core.Can;

/// <summary>
/// DBC file name, fallback refresh interval and CAN IDs used by the application.
/// </summary>
public static class CanConfig
{
    public const string DbcFileName = "bellatra_bms_combined_new_2.dbc";

    /// <summary>
    /// Fallback BMS State refresh if J1939 receive events are unavailable; primary updates are pushed from PCAN RX.
    /// </summary>
    public static readonly TimeSpan SnapshotFallbackInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// DBC Message names mapped to 11-bit hex CAN IDs for the application.
    /// </summary>
    public static class CanIds
    {
        public const uint BmsState = 0x220;
        public const uint PackMinimumMaximumValues = 0x231;
        /// <summary>DBC <c>PackValuesP0</c> message; same ID as <see cref="DashboardTrigger"/>.</summary>
        public const uint PackValuesP0 = 0x233;
        public const uint PackStateEst = 0x235;
        public const uint StringStateEst = 0x245;
        public const uint StringState = 0x240;
        public const uint CellVoltages = 0x250;
        public const uint CellTemperatures = 0x260;
        public const uint PcbTemperatures = 0x270;
        public const uint BalancingStatus = 0x223;
        public const uint BmsDebugInfo = 0x6A1;
        /// <summary>
        /// IDs from 0x700 upward form the firmware upgrade and service request and response pairs.
        /// The manufacturer info request at 0x713 is answered on 0x711, which is lower.
        /// </summary>
        public const uint BmsStateRequest = 0x210;
        public const uint FwUpgradeTrigger = 0x700;
        public const uint FwUpgradeData = 0x701;
        public const uint FwUpgradeStatus = 0x702;
        public const uint BmsServiceRequest = 0x705;
        public const uint BmsServiceResponse = 0x706;
        public const uint BmsManufacturerInfoRequest = 0x713;
        public const uint BmsManufacturerInfoResponse = 0x711;

        /// <summary>Sent on every manual BMS State refresh and fallback poll.</summary>
        public const uint DashboardTrigger = 0x233;
    }
}
