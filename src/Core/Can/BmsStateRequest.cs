namespace BMS.Desktop.Core.Can;

/// <summary>Signals of <c>f_BmsStateRequest</c> (0x210), as encoded by CanCommandService.</summary>
public readonly record struct BmsStateRequest(
    BmsMode Mode,
    bool ActivateBalancing,
    byte SetBalancingThresholdMv,
    PrechargeType PrechargeType,
    bool ResetPersistentFlags,
    bool ChargerConnected,
    bool DisableInsulationMonitoring);
