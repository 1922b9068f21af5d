namespace BMS.Desktop.Core.Provisioning;

public class ProvisioningConfiguration
{
    private const string DefaultApiBaseUrl = "https://provisioning.example";

    /// <summary>
    /// Stays false: the provisioning check is always in force.
    /// </summary>
    public bool BypassProvisioning { get; } = false;

    /// <summary>
    /// Stays false: replies always come from the BMS.
    /// </summary>
    public bool MockMode { get; } = false;

    public int TimeoutSeconds { get; } = 30;

    /// <summary>
    /// Absolute base URL of the provisioning API.
    /// </summary>
    public string ApiBaseUrl { get; init; } = DefaultApiBaseUrl;
}
