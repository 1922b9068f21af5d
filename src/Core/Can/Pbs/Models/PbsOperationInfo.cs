namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>PBS OperationInfo 信息 DTO - 运行信息（扩展模式）</summary>
/// <param name="PackVoltageV">总压 (V)</param>
/// <param name="PackCurrentA">总流 (A)</param>
/// <param name="SocPercent">SOC (%)</param>
/// <param name="SohPercent">SOH (%)</param>
public record PbsOperationInfo(
    double PackVoltageV,
    double PackCurrentA,
    double SocPercent,
    byte SohPercent);
