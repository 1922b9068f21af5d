namespace BMS.Desktop.Core.Can;

/// <summary>Which firmware-upgrade frame a <see cref="FwUpgradeTxLog"/> describes.</summary>
public enum FwUpgradeTxKind
{
    Trigger,
    Data
}
