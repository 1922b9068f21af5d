namespace BMS.Desktop.Core.Can.Pbs;

/// <summary>
/// Kind of a PBS frame, as resolved from its 29-bit ID. The aggregate kinds come last:
/// <see cref="PbsFrameInfo.IsAggregate"/> tests <c>&gt;= AggregateSystemStatus</c>.
/// </summary>
public enum PbsFrameKind
{
    Unknown,
    Serial,
    SerialSeeking,
    EventStatus,
    OperationInfo,
    OperationLimits,
    CellVoltageSummary,
    CellTemperatureSummary,
    ErrorWarning,
    CellVoltageInfo,
    CellTemperatureInfo,
    SlavePresence,
    AggregateSystemStatus,
    AggregateOperationInfo,
    AggregateOpLimits,
    AggregateCellVoltageSummary,
    AggregateCellTempSummary,
    AggregateErrorWarning
}
