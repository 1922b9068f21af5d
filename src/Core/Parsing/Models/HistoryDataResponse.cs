using System;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// History data response (0x61).
/// Dynamic packet returning a chunk of log data from a single file.
/// </summary>
public class HistoryDataResponse : IParsedFrame
{
    public byte CommandId => 0x61;
    public byte PackNumber { get; set; }
    public ushort FileIndex { get; set; }
    public ushort ChunkIndex { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null, so Length can be read before any chunk is
    /// assigned.
    /// </summary>
    public byte[] FileData { get; set; } = Array.Empty<byte>();
}
