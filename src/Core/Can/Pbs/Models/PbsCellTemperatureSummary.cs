/*
 * Immutable records holding PBS pack data: cell temperature extremes, per-fault states, blocks of
 * cell voltages and temperatures, a bitmask of slaves with lost communications, and system-wide
 * aggregate status.
 */
namespace BMS.Desktop.Core.Can.Pbs.Models;

public record PbsCellTemperatureSummary(
    double MaxTempC,
    byte MaxSensorNumber,
    double MinTempC,
    byte MinSensorNumber,
    double DeltaTempC);

public sealed record PbsPackFaults(byte ActiveProtectionCount, PbsFaultState[] States)
{
    /// <summary>
    /// Uses the fault's integer value as an array index, so States must be long enough for every
    /// fault looked up; otherwise this throws IndexOutOfRangeException.
    /// </summary>
    public PbsFaultState this[PbsFault fault] => States[(int)fault];

    public bool AnyError => Array.Exists(States, s => s == PbsFaultState.Error);
    public bool AnyWarning => Array.Exists(States, s => s == PbsFaultState.Warning);
}

public record PbsCellVoltageBlock(byte PayloadSlaveId, byte BlockIndex, ushort[] Mv);

public record PbsCellTemperatureBlock(byte PayloadSlaveId, byte BlockIndex, double[] TempC);

public record PbsSlavePresence(ulong CommsLostMask)
{
    /// <summary>
    /// Bit n marks slave n, so slave 3 tests 0x8; slaves outside 0–63 return false rather than
    /// being shifted.
    /// </summary>
    public bool IsCommsLost(int slave) => slave is >= 0 and < 64 && (CommsLostMask & (1UL << slave)) != 0;
}

public record PbsAggregateStatus(
    byte AggregatorNodeId,
    byte DetectedBatteryCount,
    byte ExpectedBatteryCount,
    bool PackCountMismatch,
    bool ParallelSystemCompatible,
    bool SystemReady,
    bool AnyPackErrorActive,
    bool AnyPackWarningActive,
    double SystemSocPercent,
    byte SystemSohPercent);
