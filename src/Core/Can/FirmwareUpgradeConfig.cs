namespace BMS.Desktop.Core.Can;

/// <summary>
/// Windowing and timing for how the host streams firmware upgrade packets to the BMS.
/// </summary>
public sealed class FirmwareUpgradeConfig
{
    /// <summary>
    /// W_WIN: packets sent per flush window, then the host waits for <see cref="CanConfig.CanIds.FwUpgradeStatus"/> before sending the next window.
    /// </summary>
    public int WindowSize { get; init; } = 32;

    /// <summary>
    /// T_PKT: delay between each single packet and between trigger and first data (host side).
    /// </summary>
    public int InterPacketDelayMs { get; init; } = 2;

    /// <summary>
    /// Wait budget in milliseconds for the bootloader ACK on each status frame.
    /// </summary>
    public int AckTimeoutMs { get; init; } = 100;
}
