using System;
using System.Collections.Generic;
using BMS.Desktop.Core.Parsing;

namespace BMS.Desktop.UI.Models;

/// <summary>
/// One decoded history or event record, as shown on the History &amp; Events page and exported
/// to CSV. LogType 0 is history and 1 is an event; EventType 0, 1 and 2 are INFO, WARNING and
/// ERROR.
/// </summary>
public class HistoryEventRow
{
    public DateTime Timestamp { get; set; }
    public byte LogType { get; set; }
    public byte EventType { get; set; }
    public ushort EventInfo { get; set; }
    public byte BmsState { get; set; }
    public byte CellCount { get; set; }
    public byte TemperatureSensorCount { get; set; }
    public byte Soc { get; set; }
    public byte Soh { get; set; }
    /// <summary>Pack voltage in V.</summary>
    public double ScaledPackVoltage { get; set; }
    /// <summary>Pack current in A.</summary>
    public double PackCurrent { get; set; }
    /// <summary>Pack power in W.</summary>
    public double PackPower { get; set; }
    /// <summary>Capacities in Ah.</summary>
    public double StoredCapacity { get; set; }
    public double FullCapacity { get; set; }
    public ushort CycleCount { get; set; }
    public byte Humidity { get; set; }
    /// <summary>Temperatures in °C.</summary>
    public short PcbTemperature { get; set; }
    public short FetTemperature { get; set; }
    public double CellTempMin { get; set; }
    public double CellTempMax { get; set; }
    public string WarningState { get; set; } = string.Empty;
    public string ProtectionState { get; set; } = string.Empty;
    public string BalancingState { get; set; } = string.Empty;
    /// <summary>Cell voltage extremes and their spread in mV; cells are numbered from 1.</summary>
    public double MaxVoltage { get; set; }
    public int MaxVoltageCell { get; set; }
    public double MinVoltage { get; set; }
    public int MinVoltageCell { get; set; }
    public double VoltageDifference { get; set; }

    /// <summary>Raw cell voltages in mV and cell temperatures in °C.</summary>
    public List<ushort> CellVoltages { get; set; } = new();
    public List<double> Temperatures { get; set; } = new();
    /// <summary>Per-cell text for the grid and CSV ("N/A" for a missing reading); the view pads these.</summary>
    public List<string> CellVoltageDisplayValues { get; set; } = new();
    public List<string> TemperatureDisplayValues { get; set; } = new();

    public string LogTypeString => LogType switch
    {
        0 => "History",
        1 => "Event",
        _ => $"Unknown({LogType})"
    };

    public string EventTypeString => EventType switch
    {
        0 => "INFO",
        1 => "WARNING",
        2 => "ERROR",
        _ => $"Unknown({EventType})"
    };

    public string BmsStateString => BmsStateHelper.GetStateString(BmsState);
}
