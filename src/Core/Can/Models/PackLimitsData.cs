/*
 * Holds one snapshot of pack limit, fault and warning flags as an immutable record, since every
 * property is init-only and so is set in an object initializer or changed only through a with
 * expression. Record equality compares MuxIndex and every flag, so two snapshots are equal only
 * when all of them match.
 */
namespace BMS.Desktop.Core.Can.Models;

public record PackLimitsData
{
    /// <summary>
    /// As a byte it ranges from 0 to 255, and because it takes part in equality, snapshots that
    /// differ only here are not equal.
    /// </summary>
    public byte MuxIndex { get; init; }
    /// <summary>
    /// The eight MslError flags cover over- and undertemperature for charge and discharge,
    /// over-current for charge and discharge, and over- and undervoltage; any flag left unset reads
    /// false.
    /// </summary>
    public bool OvertemperatureChargeMslError { get; init; }
    public bool UndertemperatureChargeMslError { get; init; }
    public bool OvertemperatureDischargeMslError { get; init; }
    public bool UndertemperatureDischargeMslError { get; init; }
    public bool CellOvercurrentChargeMslError { get; init; }
    public bool CellOvercurrentDischargeMslError { get; init; }
    public bool OvervoltageMslError { get; init; }
    public bool UndervoltageMslError { get; init; }
    /// <summary>
    /// The errors from here on have no matching MolWarning or RslWarning flag in this record.
    /// </summary>
    public bool DeepDischargeError { get; init; }
    public bool PositiveContactorError { get; init; }
    public bool NegativeContactorError { get; init; }
    public bool StringCurrentMeasurementError { get; init; }
    public bool StringVoltageMeasurementError { get; init; }
    public bool PackVoltageMeasurementError { get; init; }
    public bool StringOvercurrentError { get; init; }
    public bool SlaveHardwareError { get; init; }
    public bool DaisyChainBaseCommunicationError { get; init; }
    public bool DaisyChainBaseCrcError { get; init; }
    public bool DaisyChainBaseVoltMeasOorError { get; init; }
    public bool DaisyChainBaseTempMeasOorError { get; init; }
    public bool CoulombCountingMeasurementError { get; init; }
    public bool EnergyCountingMeasurementError { get; init; }
    public bool OpenWireError { get; init; }
    public bool CellVoltagePlausibilityError { get; init; }
    public bool CellTemperaturePlausibilityError { get; init; }
    public bool StringVoltagePlausibilityError { get; init; }
    public bool VoltageSpreadPlausibilityError { get; init; }
    public bool TemperatureSpreadPlausibilityError { get; init; }
    /// <summary>
    /// The eight MolWarning flags repeat the same eight limit kinds as the MslError flags, but as
    /// warnings.
    /// </summary>
    public bool OvervoltageMolWarning { get; init; }
    public bool UndervoltageMolWarning { get; init; }
    public bool OvertemperatureChargeMolWarning { get; init; }
    public bool OvertemperatureDischargeMolWarning { get; init; }
    public bool UndertemperatureChargeMolWarning { get; init; }
    public bool UndertemperatureDischargeMolWarning { get; init; }
    public bool CellOvercurrentChargeMolWarning { get; init; }
    public bool CellOvercurrentDischargeMolWarning { get; init; }
    /// <summary>
    /// The eight RslWarning flags are a third set over those same eight limit kinds.
    /// </summary>
    public bool OvertemperatureChargeRslWarning { get; init; }
    public bool UndertemperatureChargeRslWarning { get; init; }
    public bool OvertemperatureDischargeRslWarning { get; init; }
    public bool UndertemperatureDischargeRslWarning { get; init; }
    public bool CellOvercurrentChargeRslWarning { get; init; }
    public bool CellOvercurrentDischargeRslWarning { get; init; }
    public bool OvervoltageRslWarning { get; init; }
    public bool UndervoltageRslWarning { get; init; }
}
