/*
 * Holds one pack's latest timed readings, its serial number and its per-slave snapshots as an
 * immutable record identified by node id.
 */
using BMS.Desktop.Core.Can.Pbs.Models;

namespace BMS.Desktop.Core.Can.Pbs.State;

/// <summary>
/// Each timed part and the serial number may be null until held; LastSeen is its own parameter, not
/// computed from the readings.
/// </summary>
public sealed record PbsPackSnapshot(
    byte NodeId,
    Timed<PbsEventStatus>? EventStatus,
    Timed<PbsOperationInfo>? OperationInfo,
    Timed<PbsOperationLimits>? OperationLimits,
    Timed<PbsCellVoltageSummary>? CellVoltageSummary,
    Timed<PbsCellTemperatureSummary>? CellTemperatureSummary,
    Timed<PbsPackFaults>? Faults,
    Timed<PbsSlavePresence>? SlavePresence,
    ulong? SerialNumber,
    IReadOnlyList<PbsSlaveSnapshot> Slaves,
    DateTimeOffset LastSeen);
