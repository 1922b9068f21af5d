using System.Net.Http.Headers;
using System.Text.Json;

namespace BMS.Desktop.Core.Services;

/// <summary>
/// Result of downloading an update binary with selective-retry metadata.
/// </summary>
public class DownloadResult
{
    /// <summary>
    /// Filled from the downloaded chunks; empty until a download completes.
    /// </summary>
    public byte[] Data { get; set; } = [];
    /// <summary>
    /// Indices of chunks that failed, so a retry can refetch only those instead of the whole
    /// binary.
    /// </summary>
    public List<int> FailedChunks { get; set; } = [];
}
