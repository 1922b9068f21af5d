/*
 * A flat record of one realtime sample. It keeps the integer readings as received and works out
 * engineering units at read time through computed properties, so scaled values always follow the
 * raw fields. Cells and temperatures come in two forms: fixed per-index columns for sixteen cells
 * and eleven sensors, and lists of whatever length was supplied. Nullable fields hold readings
 * that a sample may not carry, and their derived values stay null as well.
 */
using System;
using System.Collections.Generic;
using BMS.Desktop.Core.Parsing;

namespace BMS.Desktop.UI.Models;

/// <summary>
/// One row of the Realtime table and of its CSV export, built from a dashboard snapshot. Raw
/// values keep the snapshot's units (current, voltage and capacities in hundredths, temperatures
/// in hundredths of a degree, cells in mV); the Scaled/Pack values are in A, V and Ah.
/// </summary>
public class RealtimeRow
{
    public DateTime Timestamp { get; set; }
    public byte PackNumber { get; set; }
    /// <summary>
    /// The nullable bytes and words are readings a sample may lack; null means the value was not
    /// present, not zero.
    /// </summary>
    public byte? XbbProtocolVersion { get; set; }
    public byte CellCount { get; set; }
    public byte TemperatureSensorCount { get; set; }
    public short Current { get; set; }
    public int PackVoltage { get; set; }
    public ushort StoredCapacity { get; set; }
    public ushort FullCapacity { get; set; }
    public ushort CycleCount { get; set; }
    public byte Soc { get; set; }
    public byte Soh { get; set; }
    public string BalancingBitmap { get; set; } = string.Empty;
    /// <summary>
    /// Warnings, Protections and Errors are 32-bit words and Info is a 16-bit word, kept as raw
    /// numbers.
    /// </summary>
    public uint Warnings { get; set; }
    public uint Protections { get; set; }
    public ushort Info { get; set; }
    public uint Errors { get; set; }
    public byte? BmsState { get; set; }
    public byte? InverterChargeLimit { get; set; }
    public byte? InverterDischargeLimit { get; set; }
    public uint? DischargeThroughputAs { get; set; }
    public byte? EnergyFlowState { get; set; }
    /// <summary>
    /// Unlike the Scaled properties, PackPower is a plain stored value and is not computed from
    /// current and voltage.
    /// </summary>
    public double PackPower { get; set; }

    /// <summary>
    /// Signed, so a raw -1234 gives -12.34 A.
    /// </summary>
    public double PackCurrent => Current / 100.0;
    /// <summary>
    /// A raw 5234 gives 52.34 V.
    /// </summary>
    public double ScaledPackVoltage => PackVoltage / 100.0;
    public double ScaledStoredCapacity => StoredCapacity / 100.0;
    public double ScaledFullCapacity => FullCapacity / 100.0;
    /// <summary>
    /// A raw 7200 gives 2.0 Ah; a null raw value stays null through the lifted division.
    /// </summary>
    public double? DischargeThroughputAh => DischargeThroughputAs / 3600.0;
    /// <summary>
    /// The state text is worked out from both the state byte and the scaled current, and a null
    /// state is passed through unchanged.
    /// </summary>
    public string BmsStateString => BmsStateHelper.GetStateString(BmsState, PackCurrent);

    public string StatusMessages { get; set; } = string.Empty;
    public string WarningState { get; set; } = string.Empty;
    public string ProtectionState { get; set; } = string.Empty;
    public string BalancingState { get; set; } = string.Empty;

    /// <summary>Cell voltage extremes in V; cells are numbered from 1.</summary>
    public double MaxVoltage { get; set; }
    public int MaxVoltageCell { get; set; }
    public double MinVoltage { get; set; }
    public int MinVoltageCell { get; set; }
    public double VoltageDifference { get; set; }

    /// <summary>
    /// Fixed columns for cells 1 to 16; a column that is never filled reads 0.
    /// </summary>
    public double Cell1Voltage { get; set; }
    public double Cell2Voltage { get; set; }
    public double Cell3Voltage { get; set; }
    public double Cell4Voltage { get; set; }
    public double Cell5Voltage { get; set; }
    public double Cell6Voltage { get; set; }
    public double Cell7Voltage { get; set; }
    public double Cell8Voltage { get; set; }
    public double Cell9Voltage { get; set; }
    public double Cell10Voltage { get; set; }
    public double Cell11Voltage { get; set; }
    public double Cell12Voltage { get; set; }
    public double Cell13Voltage { get; set; }
    public double Cell14Voltage { get; set; }
    public double Cell15Voltage { get; set; }
    public double Cell16Voltage { get; set; }

    public double CellTempMin { get; set; }
    public double CellTempMax { get; set; }
    public double Temp1 { get; set; }
    public double Temp2 { get; set; }
    public double Temp3 { get; set; }
    public double Temp4 { get; set; }
    public double Temp5 { get; set; }
    public double Temp6 { get; set; }
    public double Temp7 { get; set; }
    public double Temp8 { get; set; }
    public double Temp9 { get; set; }
    public double Temp10 { get; set; }
    public double Temp11 { get; set; }

    /// <summary>
    /// The list forms are not capped at sixteen cells or eleven sensors the way the fixed columns
    /// are.
    /// </summary>
    public List<ushort> CellVoltages { get; set; } = new();
    public List<short> Temperatures { get; set; } = new();
    public List<string> CellVoltageDisplayValues { get; set; } = new();
    public List<string> TemperatureDisplayValues { get; set; } = new();
    public string CellVoltagesDisplay { get; set; } = string.Empty;
    public string TemperaturesDisplay { get; set; } = string.Empty;
    public List<int> BalancingCells { get; set; } = new();
}
