using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.OTA.Models;

/// <summary>
/// Answer of the OTA server's latest-firmware query. Version is "NO_UPDATE_NEEDED" when the device
/// already runs the latest firmware.
/// </summary>
public class FirmwareMetadataResponse
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    /// <summary>
    /// Absolute, or relative to the OTA server's base URL.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;
}
