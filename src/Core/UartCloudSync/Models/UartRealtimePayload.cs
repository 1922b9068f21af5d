/*
 * Envelope for one realtime upload around a UartRealtimeData, with defaults matching what
 * UartRealtimeMapper sets; Data starts as an empty instance, so it is only null if set that way.
 */
using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.UartCloudSync.Models;

public class UartRealtimePayload
{
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("device_uuid")]
    public string DeviceUuid { get; set; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; set; } = "desktop";

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("data")]
    public UartRealtimeData Data { get; set; } = new();
}
