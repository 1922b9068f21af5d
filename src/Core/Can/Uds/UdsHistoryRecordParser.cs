using System;
using System.Collections.Generic;
using System.Linq;
using BMS.Desktop.UI.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Decodes history &amp; event files uploaded over UDS (UdsHistoryService.UploadFileIndexAsync).
/// A file is a run of 200-byte records (a 4096-byte NOR sector holds 20, the rest is padding);
/// a record starting with 0xFF is erased flash. Multi-byte fields are big-endian and scaled as
/// the dashboard DIDs are:
/// 0-6 time as the RTC DID 0x4085 (year-2000, month, weekday, day, h, m, s), 7 log type,
/// 8 event type, 9-10 event info, 11 BMS state, 12 cell count N, 13 temperature count M, 14 SOC %,
/// 15 SOH %, 16-17 pack voltage 0.1 V, 18-19 current 0.1 A (signed), 20-21 stored and 22-23 full
/// capacity 0.01 Ah, 24-25 cycles, 26 humidity %, 27 PCB and 28 FET temperature (°C + 40),
/// 29-36 error bits (DID 0x4083), 37-40 warning bits (DID 0x4084), 41-44 balancing bits (bit 0 =
/// cell 1), then N cell voltages (u16 mV) and M cell temperatures (°C + 40).
/// </summary>
public static class UdsHistoryRecordParser
{
    public const int RecordSize = 200;
    private const int CellsOffset = 45;

    public static List<HistoryEventRow> ParseRecords(byte[] data, ILogger logger)
    {
        var rows = new List<HistoryEventRow>();
        for (int offset = 0; offset + RecordSize <= data.Length; offset += RecordSize)
        {
            var r = new ReadOnlySpan<byte>(data, offset, RecordSize);
            if (r[0] == 0xFF)
            {
                continue;
            }

            try
            {
                rows.Add(ParseRecord(r));
            }
            catch (ArgumentException ex)
            {
                logger.LogWarning(ex, "UDS History: skipping malformed record at offset {Offset}", offset);
            }
        }
        return rows;
    }

    private static HistoryEventRow ParseRecord(ReadOnlySpan<byte> r)
    {
        int cellCount = r[12], tempCount = r[13];
        if (CellsOffset + cellCount * 2 + tempCount > RecordSize)
        {
            throw new ArgumentException($"{cellCount} cells and {tempCount} temperatures do not fit in a record");
        }

        var cells = new List<ushort>();
        for (int i = 0; i < cellCount; i++)
        {
            cells.Add(U16(r, CellsOffset + i * 2));
        }
        var temps = new List<double>();
        for (int i = 0; i < tempCount; i++)
        {
            temps.Add(r[CellsOffset + cellCount * 2 + i] - 40);
        }

        var voltage = U16(r, 16) / 10.0;
        var current = (short)U16(r, 18) / 10.0;
        var balancing = U32(r, 41);
        var row = new HistoryEventRow
        {
            Timestamp = new DateTime(2000 + r[0], r[1], r[3], r[4], r[5], r[6]),
            LogType = r[7],
            EventType = r[8],
            EventInfo = U16(r, 9),
            BmsState = r[11],
            CellCount = (byte)cellCount,
            TemperatureSensorCount = (byte)tempCount,
            Soc = r[14],
            Soh = r[15],
            ScaledPackVoltage = voltage,
            PackCurrent = current,
            PackPower = voltage * current,
            StoredCapacity = U16(r, 20) / 100.0,
            FullCapacity = U16(r, 22) / 100.0,
            CycleCount = U16(r, 24),
            Humidity = r[26],
            PcbTemperature = (short)(r[27] - 40),
            FetTemperature = (short)(r[28] - 40),
            ProtectionState = string.Join(", ", UdsCanAlertMapper.BuildActiveErrors(((ulong)U32(r, 29) << 32) | U32(r, 33))),
            WarningState = string.Join(", ", UdsCanAlertMapper.BuildActiveWarnings(U32(r, 37))),
            BalancingState = string.Join(", ", Enumerable.Range(0, 32).Where(i => (balancing & (1u << i)) != 0).Select(i => $"C{i + 1}")),
            CellVoltages = cells,
            Temperatures = temps,
            CellVoltageDisplayValues = cells.Select(mv => (mv / 1000.0).ToString("F3")).ToList(),
            TemperatureDisplayValues = temps.Select(t => t.ToString("F1")).ToList(),
        };

        if (cellCount > 0)
        {
            row.MaxVoltage = cells.Max();
            row.MaxVoltageCell = cells.IndexOf(cells.Max()) + 1;
            row.MinVoltage = cells.Min();
            row.MinVoltageCell = cells.IndexOf(cells.Min()) + 1;
            row.VoltageDifference = row.MaxVoltage - row.MinVoltage;
        }
        if (tempCount > 0)
        {
            row.CellTempMin = temps.Min();
            row.CellTempMax = temps.Max();
        }
        return row;
    }

    private static ushort U16(ReadOnlySpan<byte> r, int offset) => (ushort)((r[offset] << 8) | r[offset + 1]);

    private static uint U32(ReadOnlySpan<byte> r, int offset) => ((uint)U16(r, offset) << 16) | U16(r, offset + 2);
}
