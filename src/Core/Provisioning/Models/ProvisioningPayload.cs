using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.Provisioning.Models;

/// <summary>
/// Verify request payload sent to cloud provisioning server.
/// </summary>
public class ProvisioningVerifyRequest
{
    /// <summary>
    /// JSON names are fixed by the cloud contract; renaming a property must keep these attributes.
    /// </summary>
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty instance so serialization never emits null for clientInfo.
    /// </summary>
    [JsonPropertyName("clientInfo")]
    public ClientInfo ClientInfo { get; set; } = new ClientInfo();

    [JsonPropertyName("installerId")]
    public string InstallerId { get; set; } = string.Empty;

    [JsonPropertyName("fwVersion")]
    public string FwVersion { get; set; } = string.Empty;

    [JsonPropertyName("toolVersion")]
    public string ToolVersion { get; set; } = string.Empty;
}

/// <summary>
/// User-supplied company/contact details attached to the verify request.
/// </summary>
public class ClientInfo
{
    [JsonPropertyName("company")]
    public string Company { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonPropertyName("location")]
    public string Location { get; set; } = string.Empty;
}

/// <summary>
/// Provisioning payload received from cloud server (verify response and card content).
/// </summary>
public class ProvisioningPayload
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;

    /// <summary>
    /// Serialized as a signed int; masks with the top bit set arrive as negative values.
    /// </summary>
    [JsonPropertyName("featureMask")]
    public int FeatureMask { get; set; }

    /// <summary>
    /// Kept as a string; it is parsed and range-checked (0-3) only when sent to the BMS.
    /// </summary>
    [JsonPropertyName("licenseType")]
    public string LicenseType { get; set; } = string.Empty;

    /// <summary>
    /// Nullable so a missing expiryTime is detectable; sending a payload without it is refused.
    /// </summary>
    [JsonPropertyName("expiryTime")]
    public uint? ExpiryTime { get; set; }

    /// <summary>
    /// Base64 text that must decode to exactly 16 bytes to be accepted for activation.
    /// </summary>
    [JsonPropertyName("activationKey")]
    public string ActivationKey { get; set; } = string.Empty;

    [JsonPropertyName("serverTime")]
    public string ServerTime { get; set; } = string.Empty;
}

/// <summary>
/// POST body for provisioning completion acknowledgment to cloud server.
/// </summary>
public class ProvisioningCompleteRequest
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;

    /// <summary>
    /// Free-form result string reported back to the cloud after the device write.
    /// </summary>
    [JsonPropertyName("result")]
    public string Result { get; set; } = string.Empty;
}

/// <summary>
/// Verify response from cloud server; ProvisioningPayload is set only when Status is "APPROVED".
/// </summary>
public class ProvisioningVerifyResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("provisioningPayload")]
    public ProvisioningPayload? ProvisioningPayload { get; set; }
}

/// <summary>
/// Completion response from cloud server; Status is "PROVISIONED" on success.
/// </summary>
public class ProvisioningCompleteResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
}
