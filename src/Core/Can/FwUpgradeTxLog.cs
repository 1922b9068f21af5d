namespace BMS.Desktop.Core.Can;

/// <summary>
/// Diagnostic payload for firmware upgrade frame transmit attempts (no per-frame byte copies).
/// </summary>
public readonly struct FwUpgradeTxLog
{
    public FwUpgradeTxKind Kind { get; }
    public uint TotalPackets { get; }
    public uint Seq { get; }

    private FwUpgradeTxLog(FwUpgradeTxKind kind, uint totalPackets, uint seq)
    {
        Kind = kind;
        TotalPackets = totalPackets;
        Seq = seq;
    }

    /// <summary>
    /// Trigger entries carry the packet count and use Seq 0. Data entries carry Seq and use
    /// TotalPackets 0. Read the field that matches Kind.
    /// </summary>
    public static FwUpgradeTxLog Trigger(uint totalPackets) => new(FwUpgradeTxKind.Trigger, totalPackets, 0);

    public static FwUpgradeTxLog Data(uint seq) => new(FwUpgradeTxKind.Data, 0, seq);
}
