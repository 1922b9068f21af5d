/*
 * Groups the latest timed readings for a pack aggregate into one immutable record; each part is
 * nullable, so a snapshot can exist before every kind of reading is held.
 */
using BMS.Desktop.Core.Can.Pbs.Models;

namespace BMS.Desktop.Core.Can.Pbs.State;

public sealed record PbsAggregateSnapshot(
    Timed<PbsAggregateStatus>? Status,
    Timed<PbsAggregateOperationInfo>? OperationInfo,
    Timed<PbsAggregateLimits>? Limits,
    Timed<PbsAggregateCellVoltageSummary>? CellVoltageSummary,
    Timed<PbsAggregateCellTempSummary>? CellTempSummary,
    Timed<PbsAggregateFaults>? Faults)
{
    /// <summary>
    /// Null when no status reading is held, since the node id comes only from the status value.
    /// </summary>
    public byte? AggregatorNodeId => Status?.Value.AggregatorNodeId;
}
