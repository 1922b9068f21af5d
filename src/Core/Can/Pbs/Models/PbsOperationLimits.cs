namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>PBS OperationLimits 信息 DTO - 运行限制（扩展模式）</summary>
/// <param name="AvailableCapacityAh">有效容量 (Ah)</param>
/// <param name="MaxChargeCurrentA">最大充电电流 (A)</param>
/// <param name="MaxDischargeCurrentA">最大放电电流 (A)</param>
/// <param name="CycleCount">循环次数</param>
public record PbsOperationLimits(
    double AvailableCapacityAh,
    double MaxChargeCurrentA,
    double MaxDischargeCurrentA,
    ushort CycleCount);
