using BMS.Desktop.Core.Can;

namespace BMS.Desktop.Core.Can.Models;

/// <summary>
/// Progress snapshot emitted by FirmwareUpgradeService during a CAN firmware upgrade.
/// Subscribe via <see cref="IFirmwareUpgradeService.UpgradeProgressChanged"/>.
/// </summary>
public sealed class FirmwareUpgradeProgress
{
    /// <summary>Last confirmed packet sequence number (u32).</summary>
    public uint SequenceNumber { get; init; }

    /// <summary>Total packets in the file (u32).</summary>
    public uint TotalPackets { get; init; }

    /// <summary>Upgrade progress in percent.</summary>
    public double ProgressPercent { get; init; }

    /// <summary>Top-level outcome classification.</summary>
    public FwUpgradeOutcome Outcome { get; init; }

    /// <summary>Decoded error code.</summary>
    public FwErrorCode ErrorCode { get; init; }

    /// <summary>Human-readable ECU-side status.</summary>
    public string StatusMessage { get; init; } = string.Empty;
}
