/*
 * Turns error and warning bitfields into lists of names, where bit i of a field selects entry i of
 * a fixed name table. Errors come from a 64-bit field and warnings from a 32-bit field. Each
 * method scans only as many bits as its table has names, so set bits above that are dropped
 * without notice.
 */
namespace BMS.Desktop.Core.Can.Uds;

public static class UdsCanAlertMapper
{
    /// <summary>
    /// Index i names error bit i. Entry order must match the bit assignment, and inserting or
    /// reordering a name shifts every later mapping.
    /// </summary>
    private static readonly string[] ErrorNames = new[]
    {
        "PACK_OVER_VOLTAGE_ERR", "PACK_UNDER_VOLTAGE_ERR", "PACK_OVER_CURRENT_CHARGE_ERR",
        "PACK_OVER_CURRENT_DISCHARGE_ERR", "PACK_OVER_TEMPERATURE_ERR", "PACK_UNDER_TEMPERATURE_ERR",
        "PACK_SOC_OUT_OF_RANGE_ERR", "PACK_SOH_BELOW_THRESHOLD_ERR", "CELL_OVER_VOLTAGE_ERR",
        "CELL_UNDER_VOLTAGE_ERR", "CELL_VOLTAGE_IMBALANCE_ERR", "CELL_OVER_TEMPERATURE_ERR",
        "CELL_UNDER_TEMPERATURE_ERR", "CELL_BALANCING_FAILURE_ERR", "CELL_OT_CHARGE_MSL_ERR",
        "CELL_OT_DISCHARGE_MSL_ERR", "CELL_UT_CHARGE_MSL_ERR", "CELL_UT_DISCHARGE_MSL_ERR", "PCB_OT_MSL_ERR",
        "PCB_UT_MSL_ERR", "COMMUNICATION_FAILURE_ERR", "AFE_SPI_COMMUNICATION_FAILURE_ERR",
        "AFE_CRC_COMMUNICATION_FAILURE_ERR", "CAN_STACK_QUEUE_FULL_ERR", "SENSOR_FAILURE_ERR",
        "CELL_VOLTAGE_MEASUREMENT_INVALID_ERR", "CELL_TEMP_MEASUREMENT_INVALID_ERR", "CURRENT_MEASUREMENT_INVALID_ERR",
        "POWER_MEASUREMENT_INVALID_ERR", "INSULATION_MEASUREMENT_INVALID_ERR", "CONTACTOR_FAILURE_ERR",
        "CONTACTOR_NEGATIVE_PATH_FAULT_ERR", "CONTACTOR_POSITIVE_PATH_FAULT_ERR", "PRECHARGE_FAILURE_ERR",
        "PRECHARGE_CONTACTOR_FEEDBACK_FAULT_ERR", "INSULATION_FAILURE_ERR", "INSULATION_CRITICAL_RESISTANCE_ERR",
        "INSULATION_GROUND_OR_CHASSIS_FAULT_ERR", "INSULATION_DIAG_FAIL_ERR", "INSULATION_FAIL_ERR",
        "INSULATION_DEGRADED_RESISTANCE_ERR", "INSULATION_IMD_DEVICE_FAULT_ERR", "INSULATION_IMD_RUNNING_MEAS_INVALID_ERR",
        "INSULATION_DIAG_WARNING_ERR", "INTERLOCK_FAILURE_ERR", "INTERLOCK_OPENED_ERR", "INTERLOCK_FEEDBACK_OFF_ERR",
        "FUSE_BLOWN_ERR", "MAIN_FUSE_BLOWN_ERR", "STRING_FUSE_BLOWN_ERR", "CALIBRATION_ERROR_ERR",
        "SHORT_CIRCUIT_CHARGE_ERR", "DEEP_DISCHARGE_DETECTED_ERR", "SHORT_CIRCUIT_PRECHARGE_ERR",
        "CHARGE_CONTROLLER_SHORT_ERR", "DISCHARGE_CONTROLLER_SHORT_ERR", "CRASH_INPUT_ERR", "SERVICE_OFF_INPUT_ERR",
        "SYSTEM_MONITORING_ERR", "CAN_TIMING_ERR", "THERMAL_RUNAWAY", "REVERSE_CURRENT_DETECTED",
        "CELL_VOLTAGE_MEASUREMENT_TIMEOUT_ERR", "REDUNDANCY_CELL_VOLT_MEAS_TIMEOUT_ERR"
    };

    /// <summary>
    /// The same index-to-bit rule applies to the 32-bit warning field.
    /// </summary>
    private static readonly string[] WarningNames = new[]
    {
        "PACK_OVER_VOLTAGE_WARN", "PACK_UNDER_VOLTAGE_WARN", "PACK_OVER_CURRENT_CHARGE_WARN",
        "PACK_OVER_CURRENT_DISCHARGE_WARN", "PACK_OVER_TEMPERATURE_WARN", "PACK_UNDER_TEMPERATURE_WARN",
        "PACK_SOC_OUT_OF_RANGE_WARN", "PACK_SOH_BELOW_THRESHOLD_WARN", "CELL_OVER_VOLTAGE_WARN",
        "CELL_UNDER_VOLTAGE_WARN", "CELL_VOLTAGE_IMBALANCE_WARN", "CELL_OVER_TEMPERATURE_WARN",
        "CELL_UNDER_TEMPERATURE_WARN", "CELL_BALANCING_FAILURE_WARN", "CELL_OT_CHARGE_WARN", "CELL_OT_DISCHARGE_WARN",
        "CELL_UT_CHARGE_WARN", "CELL_UT_DISCHARGE_WARN", "PCB_OT_WARN", "PCB_UT_WARN",
        "PLAUSIBILITY_CELL_VOLTAGE_SPREAD_WARN", "PLAUSIBILITY_CELL_TEMPERATURE_SPREAD_WARN",
        "PLAUSIBILITY_CELL_VOLTAGE_WARN", "PLAUSIBILITY_CELL_TEMPERATURE_WARN", "REP_SYSTEM_VOLTAGE_LOW_WARN",
        "REP_SYSTEM_VOLTAGE_HIGH_WARN", "REP_PACK_AIR_TEMPERATURE_HIGH_WARN", "REP_PCB_OVERTEMP_RSL_WARN"
    };

    /// <summary>
    /// Bits are scanned from 0 upward, so names come out in bit order. For example, errorBits 0x5
    /// sets bits 0 and 2 and gives PACK_OVER_VOLTAGE_ERR, then PACK_OVER_CURRENT_CHARGE_ERR. A zero
    /// field yields an empty list.
    /// </summary>
    public static List<string> BuildActiveErrors(ulong errorBits)
    {
        // A new list is returned on each call, so the caller can change it without affecting later
        // results.
        var errors = new List<string>();
        for (var i = 0; i < ErrorNames.Length; i++)
        {
            // 1UL keeps the shift 64-bit. With an int 1, C# would mask the shift count to 0–31,
            // and high error bits would test the wrong positions.
            if ((errorBits & (1UL << i)) != 0) errors.Add(ErrorNames[i]);
        }
        return errors;
    }

    /// <summary>
    /// Works like BuildActiveErrors on the 32-bit field. For example, warningBits 0x3 gives
    /// PACK_OVER_VOLTAGE_WARN and PACK_UNDER_VOLTAGE_WARN.
    /// </summary>
    public static List<string> BuildActiveWarnings(uint warningBits)
    {
        var warnings = new List<string>();
        for (var i = 0; i < WarningNames.Length; i++)
        {
            if ((warningBits & (1U << i)) != 0) warnings.Add(WarningNames[i]);
        }
        return warnings;
    }
}
