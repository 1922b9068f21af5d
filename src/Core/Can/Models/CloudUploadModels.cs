/*
 * Settings and JSON bodies for uploading CAN-sourced data to a dashboard API. Two payload types
 * share the same envelope fields: payloadType, transport, device_uuid, version strings and a
 * timestamp. The realtime payload carries a dashboard snapshot and the debug payload carries a
 * debug-state snapshot. JsonPropertyName fixes the wire names independently of the C# property
 * names.
 */
using System.Text.Json.Serialization;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Parsing.Models;

namespace BMS.Desktop.Core.Can.Models;

public sealed class CanCloudUploadConfig
{
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// With the defaults, the debug interval is six times the realtime interval (60 / 10).
    /// </summary>
    public int RealtimeIntervalSeconds { get; init; } = 10;
    public int DebugIntervalSeconds { get; init; } = 60;
    public string ApiBaseUrl { get; init; } = "https://dashboard-dev.example";
    public string UploadPath { get; init; } = "/api/customer/can/upload";
    public int TimeoutSeconds { get; init; } = 10;
}

public sealed class CanRealtimeUploadPayload
{
    [JsonPropertyName("payloadType")] public string PayloadType { get; init; } = "realTime";
    [JsonPropertyName("transport")] public string Transport { get; init; } = "can";
    /// <summary>
    /// Serialized as device_uuid, in snake case, unlike the camelCase wire names of the other
    /// fields.
    /// </summary>
    [JsonPropertyName("device_uuid")] public string BoardUuid { get; init; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; init; } = "";
    [JsonPropertyName("fwVersion")] public string FwVersion { get; init; } = "";
    [JsonPropertyName("timestampIst")] public DateTimeOffset TimestampIst { get; init; }
    [JsonPropertyName("snapshot")] public DashboardSnapshotResponse Snapshot { get; init; }
}

public sealed class CanDebugUploadPayload
{
    [JsonPropertyName("payloadType")] public string PayloadType { get; init; } = "debugInfo";
    [JsonPropertyName("transport")] public string Transport { get; init; } = "can";
    [JsonPropertyName("device_uuid")] public string BoardUuid { get; init; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; init; } = "";
    [JsonPropertyName("fwVersion")] public string FwVersion { get; init; } = "";
    [JsonPropertyName("timestampIst")] public DateTimeOffset TimestampIst { get; init; }
    /// <summary>
    /// Declared nullable; a payload built without it serializes debug as null unless the serializer
    /// options skip null values.
    /// </summary>
    [JsonPropertyName("debug")] public DebugStateSnapshot? Debug { get; init; }
}
