/*
 * Turns decoded BMS state and pack limit flags into ordered dashboard lines: BuildErrorList yields
 * ERR-coded strings and BuildWarningList WRN-coded strings, as a fresh list on each call. Each set
 * flag adds one line, checked in ascending code order, so the output order stays the same
 * whichever flags fire. Both methods return an empty list when state is null, whatever limits
 * holds. They differ on a null limits: errors still list the state-derived codes, while warnings
 * stop after the general warning.
 */
namespace BMS.Desktop.Core.Can;

/// <summary>
/// Dashboard alert list formatting from BMS state and pack limit signals.
/// </summary>
public static class CanAlertMapper
{
    /// <summary>
    /// Error messages from state + limits. High-level state flags use state.HasError; MSL bit flags use limits.
    /// </summary>
    public static List<string> BuildErrorList(Models.BmsStateData? state, Models.PackLimitsData? limits)
    {
        // A new list is built on every call, so callers may modify or keep it without affecting
        // later calls.
        var list = new List<string>();
        // A null state short-circuits both sources: even if limit flags are set, nothing from
        // limits is reported.
        if (state is null)
        {
            return list;
        }

        // The general error line does not depend on the specific flags below; a state with only
        // InsulationError set yields just ERR-003, without ERR-001.
        if (state.HasError)
        {
            list.Add("ERR-001: General Error");
        }

        // High-level error flags (not the full MSL list — those live in PackLimits status signals).
        if (state.SystemMonitoringError)
        {
            list.Add("ERR-002: System Monitoring Error");
        }

        if (state.InsulationError)
        {
            list.Add("ERR-003: Insulation Error");
        }

        if (state.CanTimingError)
        {
            list.Add("ERR-004: CAN Timing Error");
        }

        if (state.PrechargeVoltageError)
        {
            list.Add("ERR-005: Precharge Voltage Error");
        }

        if (state.PrechargeCurrentError)
        {
            list.Add("ERR-006: Precharge Current Error");
        }

        if (state.PackOvercurrentChargeError)
        {
            list.Add("ERR-007: Pack Overcurrent Charge Error");
        }

        if (state.PackOvercurrentDischargeError)
        {
            list.Add("ERR-008: Pack Overcurrent Discharge Error");
        }

        // When limits is null, no limit flag is set: ERR-001 to ERR-008 and ERR-028 to ERR-031,
        // which come from state, are still listed in their order.
        limits ??= new Models.PackLimitsData();

        // PackLimits — MSL error flags
        if (limits.OvertemperatureChargeMslError)
        {
            // Limit-derived codes ERR-009 to ERR-027 come after the state block, so a list mixing
            // both keeps code order, e.g. ERR-005 then ERR-012.
            list.Add("ERR-009: Overtemperature Charge MSL Error");
        }

        if (limits.UndertemperatureChargeMslError)
        {
            list.Add("ERR-010: Undertemperature Charge MSL Error");
        }

        if (limits.OvertemperatureDischargeMslError)
        {
            list.Add("ERR-011: Overtemperature Discharge MSL Error");
        }

        if (limits.UndertemperatureDischargeMslError)
        {
            list.Add("ERR-012: Undertemperature Discharge MSL Error");
        }

        if (limits.CellOvercurrentChargeMslError)
        {
            list.Add("ERR-013: Cell Overcurrent Charge MSL Error");
        }

        if (limits.CellOvercurrentDischargeMslError)
        {
            list.Add("ERR-014: Cell Overcurrent Discharge MSL Error");
        }

        if (limits.OvervoltageMslError)
        {
            list.Add("ERR-015: Overvoltage MSL Error");
        }

        if (limits.UndervoltageMslError)
        {
            list.Add("ERR-016: Undervoltage MSL Error");
        }

        if (limits.DeepDischargeError)
        {
            list.Add("ERR-017: Deep Discharge Error");
        }

        if (limits.StringCurrentMeasurementError)
        {
            list.Add("ERR-018: String Current Measurement Error");
        }

        if (limits.PositiveContactorError)
        {
            list.Add("ERR-019: Positive Contactor Error");
        }

        if (limits.NegativeContactorError)
        {
            list.Add("ERR-020: Negative Contactor Error");
        }

        if (limits.StringVoltageMeasurementError)
        {
            list.Add("ERR-021: String Voltage Measurement Error");
        }

        if (limits.StringOvercurrentError)
        {
            list.Add("ERR-022: String Overcurrent Error");
        }

        if (limits.VoltageSpreadPlausibilityError)
        {
            list.Add("ERR-023: Voltage Spread Plausibility Error");
        }

        if (limits.TemperatureSpreadPlausibilityError)
        {
            list.Add("ERR-024: Temperature Spread Plausibility Error");
        }

        if (limits.CellVoltagePlausibilityError)
        {
            list.Add("ERR-025: Cell Voltage Plausibility Error");
        }

        if (limits.CellTemperaturePlausibilityError)
        {
            list.Add("ERR-026: Cell Temperature Plausibility Error");
        }

        if (limits.StringVoltagePlausibilityError)
        {
            list.Add("ERR-027: String Voltage Plausibility Error");
        }

        // Flags on CAN ID 0x220 (BmsState) — high-level fault bits
        if (state.McuDieTemperatureError)
        {
            // These four state flags are checked after the first limits block so that their
            // ERR-028 to ERR-031 lines fall between ERR-027 and ERR-032, keeping the list sorted
            // by code.
            list.Add("ERR-028: MCU Die Temperature Error");
        }

        if (state.BmsMasterPcbOvertemperatureError)
        {
            list.Add("ERR-029: BMS Master PCB Overtemperature Error");
        }

        if (state.NvramCrcError)
        {
            list.Add("ERR-030: NVRAM CRC Error");
        }

        if (state.Clamp30cError)
        {
            list.Add("ERR-031: Clamp30c Error");
        }

        // The remaining codes come from limits again; limits has already been given a value when
        // null was passed, so this block needs no null check.
        if (limits.SlaveHardwareError)
        {
            list.Add("ERR-032: Slave Hardware Error");
        }

        if (limits.DaisyChainBaseCommunicationError)
        {
            list.Add("ERR-033: Daisy Chain Base Communication Error");
        }

        if (limits.DaisyChainBaseCrcError)
        {
            list.Add("ERR-034: Daisy Chain Base CRC Error");
        }

        if (limits.DaisyChainBaseVoltMeasOorError)
        {
            list.Add("ERR-035: Daisy Chain Base Voltage Measurement OOR Error");
        }

        if (limits.DaisyChainBaseTempMeasOorError)
        {
            list.Add("ERR-036: Daisy Chain Base Temperature Measurement OOR Error");
        }

        if (limits.CoulombCountingMeasurementError)
        {
            list.Add("ERR-037: Coulomb Counting Measurement Error");
        }

        if (limits.EnergyCountingMeasurementError)
        {
            list.Add("ERR-038: Energy Counting Measurement Error");
        }

        if (limits.PackVoltageMeasurementError)
        {
            list.Add("ERR-039: Pack Voltage Measurement Error");
        }

        if (limits.OpenWireError)
        {
            list.Add("ERR-040: Open Wire Error");
        }

        // Each flag adds at most one line and nothing is deduplicated, so the count equals the
        // number of set flags, at most 40.
        return list;
    }

    /// <summary>
    /// MOL / RSL warnings from BmsState flags and PackLimits status bits.
    /// </summary>
    public static List<string> BuildWarningList(Models.BmsStateData? state, Models.PackLimitsData? limits)
    {
        var list = new List<string>();
        if (state is null)
        {
            return list;
        }

        // Unlike the limit warnings, the general warning is added before limits is checked, so it
        // still appears when limits is null.
        if (state.HasWarning)
        {
            list.Add("WRN-001: General Warning");
        }

        // A null limits ends the list here and no default instance is substituted as in
        // BuildErrorList: with HasWarning set and limits null, the result is just "WRN-001:
        // General Warning".
        if (limits is null)
        {
            return list;
        }

        // MOL warnings take WRN-002 to WRN-009: voltage first, then temperature, then cell
        // current.
        if (limits.OvervoltageMolWarning)
        {
            list.Add("WRN-002: Overvoltage MOL Warning");
        }

        if (limits.UndervoltageMolWarning)
        {
            list.Add("WRN-003: Undervoltage MOL Warning");
        }

        if (limits.OvertemperatureChargeMolWarning)
        {
            list.Add("WRN-004: Overtemperature Charge MOL Warning");
        }

        if (limits.OvertemperatureDischargeMolWarning)
        {
            list.Add("WRN-005: Overtemperature Discharge MOL Warning");
        }

        if (limits.UndertemperatureChargeMolWarning)
        {
            list.Add("WRN-006: Undertemperature Charge MOL Warning");
        }

        if (limits.UndertemperatureDischargeMolWarning)
        {
            list.Add("WRN-007: Undertemperature Discharge MOL Warning");
        }

        if (limits.CellOvercurrentChargeMolWarning)
        {
            list.Add("WRN-008: Cell Overcurrent Charge MOL Warning");
        }

        if (limits.CellOvercurrentDischargeMolWarning)
        {
            list.Add("WRN-009: Cell Overcurrent Discharge MOL Warning");
        }

        // RSL warnings take WRN-010 to WRN-017 in a different flag order from the MOL block, with
        // voltage last, so the two blocks are not offset by a fixed amount; overvoltage is WRN-002
        // as MOL but WRN-016 as RSL.
        if (limits.OvertemperatureChargeRslWarning)
        {
            list.Add("WRN-010: Overtemperature Charge RSL Warning");
        }

        if (limits.UndertemperatureChargeRslWarning)
        {
            list.Add("WRN-011: Undertemperature Charge RSL Warning");
        }

        if (limits.OvertemperatureDischargeRslWarning)
        {
            list.Add("WRN-012: Overtemperature Discharge RSL Warning");
        }

        if (limits.UndertemperatureDischargeRslWarning)
        {
            list.Add("WRN-013: Undertemperature Discharge RSL Warning");
        }

        if (limits.CellOvercurrentChargeRslWarning)
        {
            list.Add("WRN-014: Cell Overcurrent Charge RSL Warning");
        }

        if (limits.CellOvercurrentDischargeRslWarning)
        {
            list.Add("WRN-015: Cell Overcurrent Discharge RSL Warning");
        }

        if (limits.OvervoltageRslWarning)
        {
            list.Add("WRN-016: Overvoltage RSL Warning");
        }

        if (limits.UndervoltageRslWarning)
        {
            list.Add("WRN-017: Undervoltage RSL Warning");
        }

        // As with errors there is no deduplication, so this list holds at most 17 lines.
        return list;
    }
}
