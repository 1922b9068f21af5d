using System;
using System.Collections.Generic;
using System.Linq;
using BMS.Desktop.UI.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Parsing;

/// <summary>
/// Decodes the history &amp; event records of a downloaded history file (RAM buffer or one NOR
/// sector, as HistoryChunkDownloader joins the 0x61 chunks). Records are 77 bytes, back to back,
/// big-endian like the UART frames; a sector holds 53 of them, and erased space (timestamp
/// FFFFFFFF) holds none:
/// <code>
///  0 u32 device timestamp (see BmsRtcTime)   17 u16 stored capacity, 0.01 Ah
///  4 u8  log type (0 history, 1 event)       19 u16 full capacity, 0.01 Ah
///  5 u8  event type (0 info, 1 warn, 2 err)  21 u16 cycle count
///  6 u16 event info                          23 u8  humidity, %
///  8 u8  BMS state                           24 s8  PCB temperature, °C
///  9 u8  cell count (up to 16)               25 s8  FET temperature, °C
/// 10 u8  temperature sensor count (up to 6)  26 u16 warning bits
/// 11 u8  SOC, %                              28 u16 protection bits
/// 12 u8  SOH, %                              30 u16 balancing bits
/// 13 u16 pack voltage, 0.01 V                32 u16[16] cell voltages, mV (FFFF: no reading)
/// 15 s16 pack current, 0.01 A                64 s16[6] temperatures, 0.01 °C (7FFF: no reading)
///                                            76 u8  reserved
/// </code>
/// </summary>
public static class HistoryRecordParser
{
    public const int RecordLength = 77;
    internal const int HeaderLength = 32;
    private const int CellSlots = 16;
    private const int TemperatureSlots = 6;

    public static List<HistoryEventRow> ParseRecords(byte[] data, ILogger logger)
    {
        var rows = new List<HistoryEventRow>();
        for (var offset = 0; offset + RecordLength <= data.Length; offset += RecordLength)
        {
            if (IsErased(data, offset))
                continue;
            rows.Add(ParseRecord(data, offset, CellSlots, TemperatureSlots));
        }

        if (data.Length % RecordLength != 0)
            logger.LogDebug("History data: {Bytes} trailing bytes after {Records} records ignored", data.Length % RecordLength, rows.Count);
        return rows;
    }

    internal static bool IsErased(byte[] data, int offset) => ReadUInt32(data, offset) == 0xFFFFFFFF;

    /// <summary>Reads the header above at offset, then cellSlots cell voltages and tempSlots temperatures.</summary>
    internal static HistoryEventRow ParseRecord(byte[] data, int offset, int cellSlots, int tempSlots)
    {
        var o = offset;
        var row = new HistoryEventRow
        {
            Timestamp = BmsRtcTime.ToUtc(ReadUInt32(data, o))?.ToLocalTime() ?? DateTime.MinValue,
            LogType = data[o + 4],
            EventType = data[o + 5],
            EventInfo = ReadUInt16(data, o + 6),
            BmsState = data[o + 8],
            CellCount = data[o + 9],
            TemperatureSensorCount = data[o + 10],
            Soc = data[o + 11],
            Soh = data[o + 12],
            ScaledPackVoltage = ReadUInt16(data, o + 13) / 100.0,
            PackCurrent = (short)ReadUInt16(data, o + 15) / 100.0,
            StoredCapacity = ReadUInt16(data, o + 17) / 100.0,
            FullCapacity = ReadUInt16(data, o + 19) / 100.0,
            CycleCount = ReadUInt16(data, o + 21),
            Humidity = data[o + 23],
            PcbTemperature = (sbyte)data[o + 24],
            FetTemperature = (sbyte)data[o + 25],
            WarningState = $"0x{ReadUInt16(data, o + 26):X4}",
            ProtectionState = $"0x{ReadUInt16(data, o + 28):X4}",
            BalancingState = $"0x{ReadUInt16(data, o + 30):X4}"
        };
        row.PackPower = row.ScaledPackVoltage * row.PackCurrent;

        var cellsAt = o + HeaderLength;
        for (var i = 0; i < Math.Min(row.CellCount, cellSlots); i++)
        {
            var mv = ReadUInt16(data, cellsAt + i * 2);
            row.CellVoltages.Add(mv);
            row.CellVoltageDisplayValues.Add(mv == 0xFFFF ? "N/A" : (mv / 1000.0).ToString("F3"));
            if (mv == 0xFFFF)
                continue;
            if (row.MaxVoltageCell == 0 || mv > row.MaxVoltage)
                (row.MaxVoltage, row.MaxVoltageCell) = (mv, i + 1);
            if (row.MinVoltageCell == 0 || mv < row.MinVoltage)
                (row.MinVoltage, row.MinVoltageCell) = (mv, i + 1);
        }
        row.VoltageDifference = row.MaxVoltage - row.MinVoltage;

        var tempsAt = cellsAt + cellSlots * 2;
        var valid = new List<double>();
        for (var i = 0; i < Math.Min(row.TemperatureSensorCount, tempSlots); i++)
        {
            var raw = (short)ReadUInt16(data, tempsAt + i * 2);
            row.Temperatures.Add(raw / 100.0);
            row.TemperatureDisplayValues.Add(raw == short.MaxValue ? "N/A" : (raw / 100.0).ToString("F1"));
            if (raw != short.MaxValue)
                valid.Add(raw / 100.0);
        }
        row.CellTempMin = valid.Count > 0 ? valid.Min() : 0;
        row.CellTempMax = valid.Count > 0 ? valid.Max() : 0;
        return row;
    }

    private static ushort ReadUInt16(byte[] data, int offset) => (ushort)((data[offset] << 8) | data[offset + 1]);

    private static uint ReadUInt32(byte[] data, int offset) =>
        ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
}
