/*
 * Classifies a received PBS arbitration id into a PbsFrameInfo. Exact aggregate and serial-seeking
 * ids are checked first; any other id is split into family, group and node bytes. Per-pack frames
 * carry only the node id, while cell voltage and temperature info frames also take a slave id from
 * the group byte. ResolveSlaveBlock separately works out which slave and block a voltage or
 * temperature block frame refers to. Both methods are pure and share no state.
 */
namespace BMS.Desktop.Core.Can.Pbs;

/// <summary>Resolves the arbitration ID of a received PBS frame.</summary>
public static class PbsFrameResolver
{
    public static PbsFrameInfo Resolve(uint id)
    {
        if (!PbsCanConfig.IsPbsId(id))
            return PbsFrameInfo.Unknown;

        switch (id)
        {
            case PbsCanConfig.AggregateIds.SystemStatus: return Aggregate(PbsFrameKind.AggregateSystemStatus);
            case PbsCanConfig.AggregateIds.SystemOperationInfo: return Aggregate(PbsFrameKind.AggregateOperationInfo);
            case PbsCanConfig.AggregateIds.SystemOpLimits: return Aggregate(PbsFrameKind.AggregateOpLimits);
            case PbsCanConfig.AggregateIds.CellVoltageSummary: return Aggregate(PbsFrameKind.AggregateCellVoltageSummary);
            case PbsCanConfig.AggregateIds.CellTempSummary: return Aggregate(PbsFrameKind.AggregateCellTempSummary);
            case PbsCanConfig.AggregateIds.ErrorWarningSummary: return Aggregate(PbsFrameKind.AggregateErrorWarning);
            case PbsCanConfig.SerialSeekingId: return new PbsFrameInfo(PbsFrameKind.SerialSeeking, null, null);
        }

        // Only the low three bytes are read, so bits above 23 play no part here; for example, id
        // 0x120305 gives fn 0x12, pf 0x03 and ps 0x05.
        byte fn = (byte)(id >> 16);
        byte pf = (byte)(id >> 8);
        byte ps = (byte)id;

        // ps is the node id in every per-pack branch, so an out-of-range node rejects the frame
        // before any family is examined.
        if (ps > PbsCanConfig.MaxNodeId)
            return PbsFrameInfo.Unknown;

        // Single-frame-per-node families require pf 0xFF, whereas the cell-info families read pf
        // as the slave id, bounded by MaxSlaveId.
        return fn switch
        {
            PbsCanConfig.FamilySerialAndAggregate when pf == 0xFF => PerPack(PbsFrameKind.Serial, ps),
            PbsCanConfig.FamilyPackStatus => pf switch
            {
                0x00 => PerPack(PbsFrameKind.EventStatus, ps),
                0x01 => PerPack(PbsFrameKind.OperationInfo, ps),
                0x02 => PerPack(PbsFrameKind.OperationLimits, ps),
                _ => PbsFrameInfo.Unknown,
            },
            PbsCanConfig.FamilyCellSummary => pf switch
            {
                0x00 => PerPack(PbsFrameKind.CellVoltageSummary, ps),
                0x01 => PerPack(PbsFrameKind.CellTemperatureSummary, ps),
                _ => PbsFrameInfo.Unknown,
            },
            PbsCanConfig.FamilyErrorWarning when pf == 0xFF => PerPack(PbsFrameKind.ErrorWarning, ps),
            PbsCanConfig.FamilyCellVoltageInfo when pf <= PbsCanConfig.MaxSlaveId => new PbsFrameInfo(PbsFrameKind.CellVoltageInfo, ps, pf),
            PbsCanConfig.FamilyCellTemperatureInfo when pf <= PbsCanConfig.MaxSlaveId => new PbsFrameInfo(PbsFrameKind.CellTemperatureInfo, ps, pf),
            PbsCanConfig.FamilySlavePresence when pf == 0xFF => PerPack(PbsFrameKind.SlavePresence, ps),
            _ => PbsFrameInfo.Unknown,
        };
    }

    /// <summary>Slave id and block index for a voltage/temperature block frame.</summary>
    public static (byte Slave, byte BlockIndex) ResolveSlaveBlock(byte idSlave, byte payloadSlave, byte blockIndex, int blocksPerSlave)
    {
        // The payload's slave is used when it is in range and either nonzero or matched by an id
        // slave of 0; otherwise the id's slave wins, so idSlave 2 with payloadSlave 0 gives 2.
        byte slave = payloadSlave <= PbsCanConfig.MaxSlaveId && (payloadSlave != 0 || idSlave == 0) ? payloadSlave : idSlave;
        // An index past one slave's block count is read as a flat index running across slaves.
        if (blockIndex >= blocksPerSlave)
        {
            // The slave is taken from the flat index only when both sources report slave 0; for
            // example, blockIndex 7 with 6 blocks per slave gives slave 1, block 1.
            if (payloadSlave == 0 && idSlave == 0)
                slave = (byte)(blockIndex / blocksPerSlave);
            blockIndex = (byte)(blockIndex % blocksPerSlave);
        }

        return (slave, blockIndex);
    }

    private static PbsFrameInfo Aggregate(PbsFrameKind kind) => new(kind, null, null);
    private static PbsFrameInfo PerPack(PbsFrameKind kind, byte node) => new(kind, node, null);
}
