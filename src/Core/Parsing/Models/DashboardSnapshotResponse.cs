namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Parsed body of a unified dashboard snapshot (cmd 0x20).
/// </summary>
public class DashboardSnapshotResponse : IParsedFrame
{
    public byte CommandId => 0x20;
    public byte PackNumber { get; set; }

    public byte? EltelioProtocolVersion { get; set; }
    public uint? DeviceTimestamp { get; set; }

    /// <summary>
    /// Nothing here keeps CellCount or TemperatureSensorCount in step with the array lengths below.
    /// </summary>
    public byte CellCount { get; set; }
    public byte TemperatureSensorCount { get; set; }
    /// <summary>Coolant-in temperature; null when not reported.</summary>
    public short? CoolantInTemperature { get; set; }
    /// <summary>Coolant-out temperature; null when not reported.</summary>
    public short? CoolantOutTemperature { get; set; }
    /// <summary>Environment temperature 0; null when not reported.</summary>
    public short? EnvTemperature0 { get; set; }
    /// <summary>Environment temperature 1; null when not reported.</summary>
    public short? EnvTemperature1 { get; set; }
    /// <summary>Minimum PCB temperature; null when not reported.</summary>
    public short? MinPcbTemperature { get; set; }
    /// <summary>Maximum PCB temperature; null when not reported.</summary>
    public short? MaxPcbTemperature { get; set; }
    public bool MuxPcbTemperaturesPending { get; set; }

    public short Current { get; set; }
    /// <summary>
    /// Recomputed on every read. Example: Current -1234 with the default divisor 100 gives -12.34
    /// A.
    /// </summary>
    public double CurrentA => Current / CurrentDivisor;
    /// <summary>
    /// Example: PackVoltage 5123 divided by 100 gives 51.23 V.
    /// </summary>
    public double PackVoltageV => PackVoltage / PackVoltageDivisor;
    /// <summary>
    /// Charger sense voltage (V). Null when not reported.
    /// </summary>
    public double? ChargerSenseV { get; set; }
    /// <summary>Load sense voltage (V). Null when not reported.</summary>
    public double? LoadSenseV { get; set; }
    /// <summary>Battery sense voltage (V). Null when not reported.</summary>
    public double? BatterySenseV { get; set; }
    public uint PackVoltage { get; set; }
    public ushort StoredCapacity { get; set; }
    public ushort FullCapacity { get; set; }
    public ushort CycleCount { get; set; }
    public byte Soc { get; set; }
    public byte Soh { get; set; }

    /// <summary>
    /// Info is 16 bits wide, while Warnings, Protections and Errors are 32 bits.
    /// </summary>
    public uint Warnings { get; set; }
    public uint Protections { get; set; }
    public ushort Info { get; set; }
    public uint Errors { get; set; }

    /// <summary>Raw BMS state byte; null when not reported.</summary>
    public byte? BmsState { get; set; }
    /// <summary>UINT16 system fault bitmask; null when not reported.</summary>
    public ushort? SystemError { get; set; }

    /// <summary>Inverter charge limit in A. Null when not reported.</summary>
    public byte? InverterChargeLimit { get; set; }
    /// <summary>Inverter discharge limit in A. Null when not reported.</summary>
    public byte? InverterDischargeLimit { get; set; }
    /// <summary>Discharge throughput in As; null when not reported.</summary>
    public uint? DischargeThroughputAs { get; set; }
    /// <summary>Discharge throughput in Ah (derived from <see cref="DischargeThroughputAs"/>).</summary>
    public double? DischargeThroughputAh => DischargeThroughputAs.HasValue
        ? DischargeThroughputAs.Value / 3600.0
        : null;
    /// <summary>Energy-flow state; null when not reported.</summary>
    public byte? EnergyFlowState { get; set; }
    /// <summary>Open-wire detection value; null when not reported.</summary>
    public uint? OpenWireDetection { get; set; }

    /// <summary>
    /// These default to empty arrays, not null, so a snapshot without cell data enumerates as zero
    /// cells.
    /// </summary>
    public ushort[] CellVoltages { get; set; } = Array.Empty<ushort>();
    public bool[] CellVoltageConsidered { get; set; } = Array.Empty<bool>();
    public byte[] BalancingBitmap { get; set; } = Array.Empty<byte>();
    public List<int> BalancingCells { get; set; } = new List<int>();
    public bool MuxCellVoltagesPending { get; set; }

    public short[] Temperatures { get; set; } = Array.Empty<short>();
    public short[] EnvironmentTemperatures { get; set; } = Array.Empty<short>();
    public short[] PcbTemperatures { get; set; } = Array.Empty<short>();
    public bool[] PcbTempConsidered { get; set; } = Array.Empty<bool>();
    public bool MuxTemperaturesPending { get; set; }

    /// <summary>
    /// Both divisors default to 100, so one raw unit is 0.01 A or 0.01 V. Changing a divisor
    /// changes CurrentA or PackVoltageV on the next read.
    /// </summary>
    public double CurrentDivisor { get; set; } = 100.0;
    public double PackVoltageDivisor { get; set; } = 100.0;

    /// <summary>
    /// Every active list starts empty, so code that reads a fresh snapshot can enumerate them
    /// without null checks.
    /// </summary>
    public List<string> ActiveErrors { get; set; } = new List<string>();
    public List<string> ActiveWarnings { get; set; } = new List<string>();
    public List<string> ActiveProtections { get; set; } = new List<string>();
    public List<string> ActivePermanentFaults { get; set; } = new List<string>();
    public List<string> ActiveAutoProtections { get; set; } = new List<string>();
    public List<string> ActiveInfo { get; set; } = new List<string>();
    public List<string> ActiveSystemErrors { get; set; } = new List<string>();
}
