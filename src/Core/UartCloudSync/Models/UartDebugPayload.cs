/*
 * Defines the JSON body for one debug upload: a timestamp, the board UUID, a source tag defaulting
 * to "desktop", a schema version and the debug data.
 */
using System;
using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.UartCloudSync.Models;

/// <summary>
/// Debug information payload for cloud upload
/// </summary>
public class UartDebugPayload
{
    /// <summary>
    /// These explicit names take precedence over the API client's camelCase policy, so the keys go
    /// out in snake_case.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("device_uuid")]
    public string DeviceUuid { get; set; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; set; } = "desktop";

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("data")]
    public UartDebugData Data { get; set; } = new();
}
