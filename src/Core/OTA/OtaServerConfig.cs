namespace BMS.Desktop.Core.OTA;

public class OtaServerConfig
{
    private const string DefaultBaseUrl = "https://ota.example";

    /// <summary>
    /// Absolute base URL of the firmware OTA server; BMS_OTA_SERVER_URL overrides the default.
    /// </summary>
    public string BaseUrl => Environment.GetEnvironmentVariable("BMS_OTA_SERVER_URL") ?? DefaultBaseUrl;
}
