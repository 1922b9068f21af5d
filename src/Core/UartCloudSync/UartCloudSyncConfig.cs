/*
 * Init-only settings for uploading UART data to a cloud API, with separate endpoints and upload
 * intervals in seconds for realtime and debug data.
 */
namespace BMS.Desktop.Core.UartCloudSync;

public class UartCloudSyncConfig
{
    public bool Enabled { get; init; }
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string RealtimeEndpoint { get; init; } = string.Empty;
    public string DebugEndpoint { get; init; } = string.Empty;
    public int RealtimeUploadIntervalSeconds { get; init; }
    public int DebugUploadIntervalSeconds { get; init; }
}
