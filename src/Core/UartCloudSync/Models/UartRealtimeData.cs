/*
 * Realtime section of the cloud upload, with snake_case JSON keys. Measurement fields are floats
 * already scaled from hundredths by UartRealtimeMapper, while cell voltages stay as raw ushort
 * values. Nullable members carry WhenWritingNull, so values the snapshot lacks are left out of the
 * JSON instead of being sent as 0.
 */
using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.UartCloudSync.Models;

public class UartRealtimeData
{
    [JsonPropertyName("pack_number")]
    public byte PackNumber { get; set; }

    /// <summary>
    /// Taken from the snapshot's EltelioProtocolVersion and omitted when null.
    /// </summary>
    [JsonPropertyName("xbb_protocol_version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte? XbbProtocolVersion { get; set; }

    [JsonPropertyName("cell_voltages")]
    public ushort[] CellVoltages { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Each entry is a raw hundredths value divided by 100 and rounded to two decimals, so 2534
    /// becomes 25.34.
    /// </summary>
    [JsonPropertyName("temperatures")]
    public float[] Temperatures { get; set; } = Array.Empty<float>();

    [JsonPropertyName("current")]
    public float Current { get; set; }

    [JsonPropertyName("pack_voltage")]
    public float PackVoltage { get; set; }

    [JsonPropertyName("stored_capacity")]
    public float StoredCapacity { get; set; }

    [JsonPropertyName("full_capacity")]
    public float FullCapacity { get; set; }

    [JsonPropertyName("number_of_cycles")]
    public ushort NumberOfCycles { get; set; }

    [JsonPropertyName("soc")]
    public byte Soc { get; set; }

    [JsonPropertyName("soh")]
    public byte Soh { get; set; }

    /// <summary>
    /// Copied from the snapshot's BalancingCells.
    /// </summary>
    [JsonPropertyName("cells_balancing")]
    public int[] CellsBalancing { get; set; } = Array.Empty<int>();

    [JsonPropertyName("active_warnings")]
    public string[] ActiveWarnings { get; set; } = Array.Empty<string>();

    [JsonPropertyName("active_protections")]
    public string[] ActiveProtections { get; set; } = Array.Empty<string>();

    [JsonPropertyName("active_permanent_faults")]
    public string[] ActivePermanentFaults { get; set; } = Array.Empty<string>();

    [JsonPropertyName("active_auto_protections")]
    public string[] ActiveAutoProtections { get; set; } = Array.Empty<string>();

    [JsonPropertyName("active_info")]
    public string[] ActiveInfo { get; set; } = Array.Empty<string>();

    [JsonPropertyName("active_errors")]
    public string[] ActiveErrors { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Null, and absent from the JSON, when the snapshot has no SystemError value. An empty array
    /// instead means a SystemError value was present but listed no errors.
    /// </summary>
    [JsonPropertyName("active_system_errors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? ActiveSystemErrors { get; set; }

    /// <summary>
    /// Text produced by BmsStateHelper from the state code together with the scaled current.
    /// </summary>
    [JsonPropertyName("bms_state")]
    public string BmsState { get; set; } = string.Empty;

    [JsonPropertyName("inverter_charge_limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte? InverterChargeLimit { get; set; }

    [JsonPropertyName("inverter_discharge_limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte? InverterDischargeLimit { get; set; }

    [JsonPropertyName("discharge_throughput_as")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? DischargeThroughputAs { get; set; }

    [JsonPropertyName("energy_flow_state")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte? EnergyFlowState { get; set; }
}
