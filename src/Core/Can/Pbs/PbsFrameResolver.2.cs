namespace BMS.Desktop.Core.Can.Pbs;

/// <summary>
/// PBS protocol §6 frame classifier. Pure static helper, no I/O.
/// Resolution is by family byte plus group byte, then node.
/// </summary>
public static class PbsFrameResolver
{
    public static PbsFrameInfo Resolve(uint id)
    {
        // IDs outside the PBS range return Unknown before any byte is decoded.
        if (!PbsCanConfig.IsPbsId(id)) return PbsFrameInfo.Unknown;

        // Exact aggregate IDs must be matched before the byte split. Otherwise 0x18F0F300 would
        // split into family 0xF0, b1 0xF3 and node 0x00, and be reported as Unknown. 0x18F0FFFF
        // would also fail the node check.
        switch (id)
        {
            case 0x18F0F000u: return Aggregate(PbsFrameKind.AggregateSystemStatus);
            case 0x18F0F100u: return Aggregate(PbsFrameKind.AggregateOperationInfo);
            case 0x18F0F200u: return Aggregate(PbsFrameKind.AggregateOpLimits);
            case 0x18F0F300u: return Aggregate(PbsFrameKind.AggregateCellVoltageSummary);
            case 0x18F0F400u: return Aggregate(PbsFrameKind.AggregateCellTempSummary);
            case 0x18F0F500u: return Aggregate(PbsFrameKind.AggregateErrorWarning);
            case 0x18F0FFFFu: return new PbsFrameInfo(PbsFrameKind.SerialSeeking, default, default);
        }

        // The casts truncate, so bits above 23 are dropped and have no effect on the kind.
        // Example: 0x18F40512 gives family 0xF4, b1 0x05 (cell index 5) and node 0x12.
        byte family = (byte)(id >> 16);          // bits 23..16
        byte b1     = (byte)(id >> 8);           // bits 15..8
        byte node   = (byte)id;                  // low byte

        // Per-Pack node domain is 0x00..0xFE. 0xFF is never a valid per-Pack
        // node; the serial-seeking probe is handled above.
        if (node > 0xFEu) return PbsFrameInfo.Unknown;

        switch (family)
        {
            case 0xF0:   // Serial query/response (byte2==0xFF) — §6.9
                return b1 == 0xFF ? PerPack(PbsFrameKind.Serial, node) : PbsFrameInfo.Unknown;

            case 0xF1:   // 0x00 Event/Status §6.2, 0x01 Operation §6.3, 0x02 Limits §6.4
                return b1 switch
                {
                    0x00 => PerPack(PbsFrameKind.EventStatus, node),
                    0x01 => PerPack(PbsFrameKind.OperationInfo, node),
                    0x02 => PerPack(PbsFrameKind.OperationLimits, node),
                    _ => PbsFrameInfo.Unknown,
                };

            case 0xF2:   // 0x00 CellVoltageSummary §6.5, 0x01 CellTemperatureSummary §6.6
                return b1 switch
                {
                    0x00 => PerPack(PbsFrameKind.CellVoltageSummary, node),
                    0x01 => PerPack(PbsFrameKind.CellTemperatureSummary, node),
                    _ => PbsFrameInfo.Unknown,
                };

            case 0xF3:   // §6.7 byte2==0xFF
                return b1 == 0xFF ? PerPack(PbsFrameKind.ErrorWarning, node) : PbsFrameInfo.Unknown;

            // Indices 0..69 allow 70 cells per pack. A b1 of 70 or more gives Unknown rather than
            // an out-of-range index.
            case 0xF4:   // per-cell voltage, index b1 (0..69)
                return (b1 <= 69)
                    ? new PbsFrameInfo(PbsFrameKind.CellVoltageInfo, node, b1)
                    : PbsFrameInfo.Unknown;

            case 0xF5:   // per-cell temperature, index b1 (0..69)
                return (b1 <= 69)
                    ? new PbsFrameInfo(PbsFrameKind.CellTemperatureInfo, node, b1)
                    : PbsFrameInfo.Unknown;

            case 0xF6:   // §6.8 presence headers only (byte2==0xFF) — body not decoded.
                return b1 == 0xFF ? PerPack(PbsFrameKind.SlavePresence, node) : PbsFrameInfo.Unknown;

            default:
                return PbsFrameInfo.Unknown;
        }
    }

    /// <summary>
    /// Aggregate frames carry no node or index.
    /// </summary>
    private static PbsFrameInfo Aggregate(PbsFrameKind kind) => new PbsFrameInfo(kind, default, default);

    /// <summary>
    /// Only the node is set, so the index keeps its default.
    /// </summary>
    private static PbsFrameInfo PerPack(PbsFrameKind kind, byte node) => new PbsFrameInfo(kind, node, default);
}
