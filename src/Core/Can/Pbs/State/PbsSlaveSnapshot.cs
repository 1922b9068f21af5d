/*
 * Holds one slave board's latest cell voltages and temperatures, with per-block receipt masks and
 * update times.
 */
namespace BMS.Desktop.Core.Can.Pbs.State;

public readonly record struct Timed<T>(T Value, DateTimeOffset ReceivedAt)
    where T : class;

/// <summary>Aggregated cell data of one slave board.</summary>
public sealed record PbsSlaveSnapshot(
    byte SlaveId,
    ushort?[] CellMv,
    double?[] TempC,
    byte VoltageBlockMask,
    byte TempBlockMask,
    DateTimeOffset? VoltageUpdatedAt,
    DateTimeOffset? TempUpdatedAt)
{
    /// <summary>
    /// Completeness means all six voltage-block bits, or both temperature-block bits, are set.
    /// </summary>
    public bool VoltagesComplete => VoltageBlockMask == 0x3F;
    public bool TempsComplete => TempBlockMask == 0x03;

    /// <summary>
    /// Only cells reading above 0 mV count, so null or zero cells are left out of the count,
    /// minimum and maximum, which are null when no cell qualifies.
    /// </summary>
    public bool IsCellConsidered(int index) => CellMv[index] is > 0;

    public int ConsideredCellCount => CellMv.Count(mv => mv is > 0);
    public ushort? MinConsideredCellMv => CellMv.Where(mv => mv is > 0).Min();
    public ushort? MaxConsideredCellMv => CellMv.Where(mv => mv is > 0).Max();
}
