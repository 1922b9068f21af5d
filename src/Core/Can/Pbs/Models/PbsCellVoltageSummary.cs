namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>PBS CellVoltageSummary 信息 DTO - 电压统计（扩展模式）</summary>
/// <param name="MaxCellMv">最高单体电压 (mV)</param>
/// <param name="MaxCellNumber">最高单体编号</param>
/// <param name="MinCellMv">最低单体电压 (mV)</param>
/// <param name="MinCellNumber">最低单体编号</param>
/// <param name="DeltaMv">压差 (mV)</param>
public record PbsCellVoltageSummary(
    ushort MaxCellMv,
    byte MaxCellNumber,
    ushort MinCellMv,
    byte MinCellNumber,
    ushort DeltaMv);
