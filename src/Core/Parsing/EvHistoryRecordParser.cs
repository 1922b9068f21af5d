using System.Collections.Generic;
using BMS.Desktop.UI.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Parsing;

/// <summary>
/// History records of EV boards, whose cell and sensor counts go beyond the 16 and 6 slots of the
/// standard record: the same 32-byte header as HistoryRecordParser, followed by exactly
/// cell count × u16 cell voltages (mV) and sensor count × s16 temperatures (0.01 °C), so each
/// record is 32 + 2 × (cells + sensors) bytes long. Records follow each other up to the end of the
/// data or the first erased one (timestamp FFFFFFFF).
/// </summary>
public static class EvHistoryRecordParser
{
    public static List<HistoryEventRow> ParseRecords(byte[] data, ILogger logger)
    {
        var rows = new List<HistoryEventRow>();
        var offset = 0;
        while (offset + HistoryRecordParser.HeaderLength <= data.Length && !HistoryRecordParser.IsErased(data, offset))
        {
            int cells = data[offset + 9];
            int sensors = data[offset + 10];
            var length = HistoryRecordParser.HeaderLength + 2 * (cells + sensors);
            if (offset + length > data.Length)
            {
                logger.LogWarning("EV history record at offset {Offset} needs {Length} bytes, only {Left} left", offset, length, data.Length - offset);
                break;
            }

            rows.Add(HistoryRecordParser.ParseRecord(data, offset, cells, sensors));
            offset += length;
        }
        return rows;
    }
}
