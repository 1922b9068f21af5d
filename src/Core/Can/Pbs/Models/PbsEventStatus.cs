namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>PBS 事件状态 DTO - 包含BMS状态、设备状态、保护动作、输出状态</summary>
/// <param name="OwnNodeId">本机节点地址</param>
/// <param name="State">BMS系统状态</param>
/// <param name="Mode">运行模式</param>
/// <param name="ChargePermit">充电许可</param>
/// <param name="DischargePermit">放电许可</param>
/// <param name="SystemReady">系统准备就绪</param>
/// <param name="BmsReady">BMS准备就绪</param>
/// <param name="ChargeEngage">充电启动</param>
/// <param name="DischargeEngage">放电启动</param>
/// <param name="WarningActive">警告激活</param>
/// <param name="ErrorActive">故障激活</param>
/// <param name="K1Closed">K1继电器闭合</param>
/// <param name="K2Closed">K2继电器闭合</param>
/// <param name="K3Closed">K3继电器闭合</param>
/// <param name="PrechargeClosed">预充电闭合</param>
public record PbsEventStatus(
    byte OwnNodeId,
    PbsBmsState State,
    PbsOperatingMode Mode,
    bool ChargePermit,
    bool DischargePermit,
    bool SystemReady,
    bool BmsReady,
    bool ChargeEngage,
    bool DischargeEngage,
    bool WarningActive,
    bool ErrorActive,
    bool K1Closed,
    bool K2Closed,
    bool K3Closed,
    bool PrechargeClosed);
