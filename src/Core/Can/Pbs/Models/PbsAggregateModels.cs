namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>
/// Immutable aggregate operation info: pack voltage, current and available capacity.
/// </summary>
public record PbsAggregateOperationInfo(
    double VoltageV,
    double CurrentA,
    double AvailableCapacityAh);

/// <summary>
/// Charge and discharge current limits for the whole system, in amperes.
/// </summary>
public record PbsAggregateLimits(
    double MaxChargeCurrentA,
    double MaxDischargeCurrentA);

/// <summary>
/// Cell voltages are whole millivolts; each extreme has its own node ID and cell number, so max and
/// min may sit in different packs.
/// </summary>
public record PbsAggregateCellVoltageSummary(
    ushort MaxCellMv,
    byte MaxNodeId,
    byte MaxCellNumber,
    ushort MinCellMv,
    byte MinNodeId,
    byte MinCellNumber);

/// <summary>
/// Temperatures are Celsius; extremes are located by node ID only, with no cell number.
/// </summary>
public record PbsAggregateCellTempSummary(
    double MaxTempC,
    byte MaxNodeId,
    double MinTempC,
    byte MinNodeId);

/// <summary>
/// Aggregate fault summary across packs.
/// <see cref="Errors"/> / <see cref="Warnings"/> are indexed by <see cref="PbsFault"/>.
/// </summary>
public sealed record PbsAggregateFaults(
    byte ErrorActivePackCount,
    byte WarningActivePackCount,
    bool[] Errors,
    bool[] Warnings)
{
    /// <summary>Returns true if the corresponding error fault is active.</summary>
    public bool IsError(PbsFault fault) => Errors[(int)fault];

    /// <summary>Returns true if the corresponding warning fault is active.</summary>
    public bool IsWarning(PbsFault fault) => Warnings[(int)fault];
}
