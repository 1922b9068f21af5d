namespace BMS.Desktop.Core.Can;

/// <summary>Top-level result carried by <see cref="Models.FirmwareUpgradeProgress"/>.</summary>
public enum FwUpgradeOutcome
{
    InProgress,
    Complete,
    Failed,
    Aborted
}
