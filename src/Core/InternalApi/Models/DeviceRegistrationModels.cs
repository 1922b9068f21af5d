using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.InternalApi.Models;

/// <summary>
/// A UUID newly allocated by the internal API.
/// </summary>
public class UuidAllocationResponse
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;
}

/// <summary>
/// Registers an allocated UUID with the device's metadata.
/// </summary>
public class DeviceRegistrationRequest
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;

    [JsonPropertyName("sku")]
    public string Sku { get; set; } = string.Empty;

    [JsonPropertyName("hardwareRevision")]
    public string HardwareRevision { get; set; } = string.Empty;

    [JsonPropertyName("firmwareVersion")]
    public string FirmwareVersion { get; set; } = string.Empty;

    /// <summary>0 trial, 1 standard, 2 premium.</summary>
    [JsonPropertyName("licenseType")]
    public int LicenseType { get; set; }

    [JsonPropertyName("orderId")]
    public string OrderId { get; set; } = string.Empty;

    [JsonPropertyName("customerName")]
    public string CustomerName { get; set; } = string.Empty;
}

/// <summary>
/// The telemetry identity the registered device is programmed with (0x50).
/// </summary>
public class DeviceRegistrationResponse
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("accessKey")]
    public string AccessKey { get; set; } = string.Empty;
}
