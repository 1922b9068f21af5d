/*
 * Immutable record holding a raw BMS state byte plus one boolean per warning and error flag. All
 * properties are init-only, so they are set once when the record is built, and changes produce a
 * new copy through `with`.
 */
namespace BMS.Desktop.Core.Can.Models;

/// <summary>
/// Decoded BMS state and fault flags.
/// </summary>
public record BmsStateData
{
    /// <summary>BMS state byte</summary>
    public byte StateRaw { get; init; }

    // Warnings
    public bool HasWarning { get; init; }

    // Errors
    public bool HasError { get; init; }
    /// <summary>
    /// Each fault flag is stored on its own; nothing in this record derives HasError or HasWarning
    /// from them.
    /// </summary>
    public bool SystemMonitoringError { get; init; }
    public bool PrechargeVoltageError { get; init; }
    public bool PrechargeCurrentError { get; init; }
    public bool McuDieTemperatureError { get; init; }
    public bool BmsMasterPcbOvertemperatureError { get; init; }
    public bool InsulationError { get; init; }
    public bool CanTimingError { get; init; }
    public bool PackOvercurrentChargeError { get; init; }
    public bool PackOvercurrentDischargeError { get; init; }
    public bool NvramCrcError { get; init; }
    public bool Clamp30cError { get; init; }
}
