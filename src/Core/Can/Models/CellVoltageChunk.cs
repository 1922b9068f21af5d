namespace BMS.Desktop.Core.Can.Models;

/// <summary>
/// Consecutive cell voltages from one CAN mux packet.
/// </summary>
/// <param name="MuxIndex">Mux group index</param>
/// <param name="BaseIndex">Zero-based cell offset</param>
/// <param name="VoltagesMv">Voltage values in millivolts (uint16 each)</param>
/// <param name="CellVoltageConsidered">Flags for each cell</param>
public record CellVoltageChunk(
    int MuxIndex,
    int BaseIndex,
    ushort[] VoltagesMv,
    bool[] CellVoltageConsidered);
