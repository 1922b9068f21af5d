/*
 * Debug section of the cloud upload, serialized with System.Text.Json under snake_case keys given
 * by JsonPropertyName. Scalar counters are plain unsigned values with no ignore condition of their
 * own, so a 0 is still written. The inverter counters and ReservedBytes are nullable and are
 * dropped from the output when null. Array and string members start empty, so an unfilled instance
 * writes [] and "" rather than null. UartDebugMapper fills it from either kind of debug frame.
 */
using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.UartCloudSync.Models;

public class UartDebugData
{
    [JsonPropertyName("pack_number")]
    public byte PackNumber { get; set; }

    [JsonPropertyName("number_of_tasks")]
    public byte NumberOfTasks { get; set; }

    [JsonPropertyName("ina_spi_fail_counter")]
    public ushort InaSpiFailCounter { get; set; }

    [JsonPropertyName("ina_reset_counter")]
    public ushort InaResetCounter { get; set; }

    [JsonPropertyName("rtc_fail_counter")]
    public ushort RtcFailCounter { get; set; }

    [JsonPropertyName("eeprom_fail_counter")]
    public ushort EepromFailCounter { get; set; }

    [JsonPropertyName("gyro_sensor_fail_counter")]
    public ushort GyroSensorFailCounter { get; set; }

    [JsonPropertyName("humidity_sensor_fail_counter")]
    public ushort HumiditySensorFailCounter { get; set; }

    [JsonPropertyName("external_flash_fail_counter")]
    public ushort ExternalFlashFailCounter { get; set; }

    [JsonPropertyName("afe_fail_counter")]
    public ushort AfeFailCounter { get; set; }

    [JsonPropertyName("ina_interrupt_counter")]
    public ushort InaInterruptCounter { get; set; }

    [JsonPropertyName("cmu_interrupt_alert_counter")]
    public ushort CmuInterruptAlertCounter { get; set; }

    [JsonPropertyName("gyro_interrupt_counter")]
    public ushort GyroInterruptCounter { get; set; }

    [JsonPropertyName("sc_chg_flag_interrupt_counter")]
    public ushort ScChgFlagInterruptCounter { get; set; }

    [JsonPropertyName("sc_dschg_flag_interrupt_counter")]
    public ushort ScDschgFlagInterruptCounter { get; set; }

    [JsonPropertyName("sc_prchg_flag_interrupt_counter")]
    public ushort ScPrchgFlagInterruptCounter { get; set; }

    [JsonPropertyName("sc_chg_controller_flag_interrupt_counter")]
    public ushort ScChgControllerFlagInterruptCounter { get; set; }

    [JsonPropertyName("sc_dschg_controller_flag_interrupt_counter")]
    public ushort ScDschgControllerFlagInterruptCounter { get; set; }

    [JsonPropertyName("oc_chg_flag_interrupt_counter")]
    public ushort OcChgFlagInterruptCounter { get; set; }

    [JsonPropertyName("oc_dschg_flag_interrupt_counter")]
    public ushort OcDschgFlagInterruptCounter { get; set; }

    [JsonPropertyName("mcu_reset_reason_raw")]
    public ushort McuResetReasonRaw { get; set; }

    [JsonPropertyName("mcu_reset_reason_total_counter")]
    public ushort McuResetReasonTotalCounter { get; set; }

    [JsonPropertyName("mcu_power_on_reset_counter")]
    public ushort McuPowerOnResetCounter { get; set; }

    [JsonPropertyName("mcu_external_pin_reset_counter")]
    public ushort McuExternalPinResetCounter { get; set; }

    [JsonPropertyName("mcu_watchdog_reset_counter")]
    public ushort McuWatchdogResetCounter { get; set; }

    [JsonPropertyName("mcu_multiple_reset_counter")]
    public ushort McuMultipleResetCounter { get; set; }

    [JsonPropertyName("mcu_undefined_reset_counter")]
    public ushort McuUndefinedResetCounter { get; set; }

    /// <summary>
    /// Raw 32-bit reset time copied from the frame without conversion, unlike the realtime
    /// timestamp, which goes through BmsRtcTime.
    /// </summary>
    [JsonPropertyName("mcu_reset_timestamp")]
    public uint McuResetTimestamp { get; set; }

    /// <summary>
    /// Holds the value after the mapper divides the raw figure by 100 and rounds to two decimals,
    /// e.g. 123.45 for a raw 12345.
    /// </summary>
    [JsonPropertyName("real_capacity")]
    public float RealCapacity { get; set; }

    [JsonPropertyName("real_avg_soc")]
    public byte RealAvgSoc { get; set; }

    [JsonPropertyName("real_max_soc")]
    public byte RealMaxSoc { get; set; }

    [JsonPropertyName("real_min_soc")]
    public byte RealMinSoc { get; set; }

    [JsonPropertyName("cmu_reinit_counter")]
    public ushort CmuReinitCounter { get; set; }

    /// <summary>
    /// Raw status code; the readable form travels beside it in TelemetryStatusName.
    /// </summary>
    [JsonPropertyName("telemetry_status")]
    public byte TelemetryStatus { get; set; }

    [JsonPropertyName("telemetry_connect_counter")]
    public ushort TelemetryConnectCounter { get; set; }

    [JsonPropertyName("telemetry_disconnect_counter")]
    public ushort TelemetryDisconnectCounter { get; set; }

    [JsonPropertyName("signal_strength")]
    public byte SignalStrength { get; set; }

    [JsonPropertyName("ina_vbus_voltage")]
    public float InaVbusVoltage { get; set; }

    [JsonPropertyName("ocv_soc")]
    public byte OcvSoc { get; set; }

    [JsonPropertyName("discharge_energy_overflow_counter")]
    public ushort DischargeEnergyOverflowCounter { get; set; }

    [JsonPropertyName("soc_calibration_status")]
    public byte SocCalibrationStatus { get; set; }

    /// <summary>
    /// Set by the full-frame mapper and left null by the EV mapper. The inverter counters and
    /// ReservedBytes carry WhenWritingNull, so EV uploads lack those keys entirely instead of
    /// sending 0.
    /// </summary>
    [JsonPropertyName("inverter_can_comm_reinit_counter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? InverterCanCommReinitCounter { get; set; }

    [JsonPropertyName("inverter_tx_pass_counter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? InverterTxPassCounter { get; set; }

    [JsonPropertyName("inverter_rx_fail_counter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? InverterRxFailCounter { get; set; }

    [JsonPropertyName("inverter_rx_pass_counter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? InverterRxPassCounter { get; set; }

    [JsonPropertyName("inverter_rx_crc_fail_counter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? InverterRxCrcFailCounter { get; set; }

    /// <summary>
    /// Two uppercase hex characters per reserved byte; null when the frame had none, which removes
    /// the key.
    /// </summary>
    [JsonPropertyName("reserved_bytes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReservedBytes { get; set; }

    /// <summary>
    /// Array lengths follow the source frame; nothing here ties them to NumberOfTasks.
    /// </summary>
    [JsonPropertyName("task_durations")]
    public ushort[] TaskDurations { get; set; } = Array.Empty<ushort>();

    [JsonPropertyName("task_error_counters")]
    public ushort[] TaskErrorCounters { get; set; } = Array.Empty<ushort>();

    [JsonPropertyName("uart_fail_counters")]
    public ushort[] UartFailCounters { get; set; } = Array.Empty<ushort>();

    [JsonPropertyName("spi_fail_counters")]
    public ushort[] SpiFailCounters { get; set; } = Array.Empty<ushort>();

    [JsonPropertyName("can_fail_counters")]
    public ushort[] CanFailCounters { get; set; } = Array.Empty<ushort>();

    [JsonPropertyName("i2c_fail_counters")]
    public ushort[] I2cFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Indices of the set bits of the MOSFET or contactor mask, not the mask itself; [] when no bit
    /// is set.
    /// </summary>
    [JsonPropertyName("active_mosfet_state")]
    public int[] ActiveMosfetState { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Filled by the mapper with "Disconnected", "Connected", "Error" or "Unknown_" plus the code;
    /// empty if never set.
    /// </summary>
    [JsonPropertyName("telemetry_status_name")]
    public string TelemetryStatusName { get; set; } = string.Empty;
}
