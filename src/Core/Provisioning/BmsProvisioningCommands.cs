using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Provisioning.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Provisioning;

/// <summary>
/// High-level helper for provisioning workflow operations.
/// Wraps BmsClient commands with provisioning-specific logic.
/// 
/// HIGH-LEVEL WORKFLOW:
/// 1. Check provisioning status with 0x54
/// 2. Retrieve device info: UUID (0x51), FW ver (0x25)
/// 3. Build provisioning payload on cloud
/// 4. Send 0x55 to activate provisioning
/// 5. Verify success with post-send validation (0x54)
/// </summary>
public class BmsProvisioningCommands
{
    private readonly BmsClient _bmsClient;
    private readonly ProvisioningConfiguration _configuration;
    private readonly ILogger<BmsProvisioningCommands> _logger;

    /// <summary>
    /// Initializes a new instance of the BmsProvisioningCommands class.
    /// </summary>
    public BmsProvisioningCommands(BmsClient bmsClient, ProvisioningConfiguration configuration, ILogger<BmsProvisioningCommands> logger)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Checks if the BMS is already provisioned.
    /// </summary>
    /// <param name="packSubIndex">Battery pack index (1-based).</param>
    public async Task<bool> CheckProvisioningStatusAsync(ushort packSubIndex = 1)
    {
        _logger.LogInformation("Checking BMS provisioning status for pack {PackSubIndex}...", packSubIndex);

        // Bypass is checked before mock mode, so with both set the device reads as provisioned and
        // no BMS query is made.
        if (_configuration.BypassProvisioning)
        {
            _logger.LogWarning("BYPASS MODE: Skipping provisioning check (device treated as provisioned)");
            return true;
        }

        // Mock mode always reports "not provisioned" so the full activation flow can be exercised
        // without hardware.
        if (_configuration.MockMode)
        {
            _logger.LogWarning("MOCK MODE: Simulating device is NOT provisioned");
            await Task.Delay(500);  // Simulate BMS query delay
            return false;
        }

        try
        {
            ProvisioningInfoResponse response = await _bmsClient.GetProvisioningInfoAsync(packSubIndex);

            // A non-success status counts as "not provisioned" rather than an error, so callers go
            // on to provision the pack.
            if (!response.IsSuccess)
            {
                _logger.LogWarning("Provisioning status check failed: Status=0x{Status:X2}", response.Status);
                return false;
            }

            bool isProvisioned = response.IsProvisioned;
            _logger.LogInformation(
                "Provisioning status: {Status} (ProvisioningStatus={ProvisioningStatus}, LicenseType={LicenseType}, ExpiryTime={ExpiryTime}, FeatureMask=0x{FeatureMask:X8})",
                isProvisioned ? "Provisioned" : "Not provisioned",
                response.ProvisioningStatus,
                response.LicenseType,
                response.ExpiryTime,
                response.FeatureMask);

            return isProvisioned;
        }
        catch (Exception ex)
        {
            // Any exception also yields false; a caller cannot tell a comms failure from an
            // unprovisioned pack.
            _logger.LogError(ex, "Error checking provisioning status");
            return false;
        }
    }

    /// <summary>
    /// Retrieves essential device information from BMS for provisioning.
    /// </summary>
    /// <param name="packSubIndex">Battery pack index (1-based).</param>
    /// <param name="cachedUuid">Optional previously-known UUID (e.g. from a prior scan). When provided, the call skips the 0x51 request.</param>
    /// <returns>Tuple containing (UUID, FwVersion, InstallerId)</returns>
    public async Task<(string Uuid, string FwVersion, string InstallerId)> GetDeviceInfoAsync(ushort packSubIndex = 1, string? cachedUuid = null)
    {
        _logger.LogInformation("Retrieving device information from BMS for pack {PackSubIndex}...", packSubIndex);

        if (_configuration.MockMode)
        {
            _logger.LogWarning("MOCK MODE: Returning hardcoded device info");
            await Task.Delay(300);
            return ("BMS-UUID-MOCK-12345", "1.2.3", "INST-001");
        }

        try
        {
            // Step 1: Use cached UUID when available; otherwise query BMS for UUID (0x51)
            string uuid = !string.IsNullOrWhiteSpace(cachedUuid) ? cachedUuid! : string.Empty;

            // A whitespace-only cached UUID is treated as absent and triggers the 0x51 query.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                ProductionInfoResponse uuidResponse = await _bmsClient.GetUuidAsync(packSubIndex);

                if (uuidResponse.IsSuccess && !string.IsNullOrWhiteSpace(uuidResponse.Uuid))
                {
                    uuid = uuidResponse.Uuid!;
                    _logger.LogDebug("Retrieved UUID from BMS: {Uuid}", uuid);
                }
                else
                {
                    // A failed UUID read does not abort; the method returns an empty UUID and the
                    // caller must check for it.
                    _logger.LogWarning("Failed to retrieve UUID from BMS (Status=0x{Status:X2})", uuidResponse.Status);
                }
            }
            else
            {
                _logger.LogDebug("Using cached UUID (skipping 0x51)");
            }

            // Step 2: Query firmware version (0x25)
            string fwVersion = string.Empty;
            // Firmware read failures are swallowed so the UUID can still be returned; fwVersion
            // stays empty in that case.
            try
            {
                ManufacturerInfoResponse fwResponse = await _bmsClient.ReadManufacturerInfoAsync(packSubIndex);
                fwVersion = fwResponse.FormatFirmwareVersion();
                _logger.LogDebug("Retrieved firmware version from BMS: {FwVersion}", fwVersion);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to retrieve firmware version from BMS");
            }

            _logger.LogInformation("Device info retrieved: UUID={Uuid}, FW={FwVersion}", uuid, fwVersion);
            // InstallerId is a fixed value for this tool, not read from the device.
            return (uuid, fwVersion, "DESKTOP-APP");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving device information from BMS");
            // Unlike the other methods, errors here are rethrown, so callers must handle
            // exceptions.
            throw;
        }
    }

    /// <summary>
    /// Activates provisioning on the BMS by sending a command to set it to provisioned state.
    /// </summary>
    /// <param name="payload">The provisioning payload from cloud server.</param>
    /// <param name="packSubIndex">Battery pack index (1-based).</param>
    /// <returns>True if activation succeeded; otherwise, false.</returns>
    public async Task<bool> SendProvisioningPayloadAsync(ProvisioningPayload payload, ushort packSubIndex = 1)
    {
        _logger.LogInformation("Sending provisioning payload to BMS for UUID: {Uuid}, Pack: {PackSubIndex}", payload.Uuid, packSubIndex);

        if (_configuration.MockMode)
        {
            _logger.LogWarning("MOCK MODE: Simulating successful payload transmission to BMS");
            await Task.Delay(1000);  // Simulate BMS processing delay
            return true;
        }

        try
        {
            // Validate required fields
            if (string.IsNullOrEmpty(payload.ActivationKey))
            {
                _logger.LogError("Activation key is missing from payload");
                return false;
            }

            if (payload.ExpiryTime == null)
            {
                _logger.LogError("Expiry time is missing from payload");
                return false;
            }

            // Decode activation key from base64
            byte[] activationKeyBytes;
            try
            {
                // The 0x55 command carries the key as raw bytes; the cloud sends it
                // base64-encoded, e.g. 24 base64 chars decode to 16 bytes.
                activationKeyBytes = Convert.FromBase64String(payload.ActivationKey);
                // Any length other than 16 is rejected before sending, including an empty decode.
                if (activationKeyBytes.Length != 16)
                {
                    _logger.LogError("Activation key must be exactly 16 bytes after base64 decoding, got {Length} bytes", activationKeyBytes.Length);
                    return false;
                }
            }
            catch (FormatException ex)
            {
                _logger.LogError(ex, "Failed to decode activation key from base64");
                return false;
            }

            // Parse license type (0-3)
            if (!byte.TryParse(payload.LicenseType, out byte licenseType) || licenseType > 3)
            {
                _logger.LogError("Invalid license type: {LicenseType} (must be 0-3)", payload.LicenseType);
                return false;
            }

            uint expiryTime = payload.ExpiryTime.Value;
            // FeatureMask is a signed int in JSON; the cast keeps the bit pattern, so -1 becomes
            // 0xFFFFFFFF.
            uint featureMask = (uint)payload.FeatureMask;

            // Send provisioning activation command to BMS (0x55)
            ActivateProvisioningResponse response = await _bmsClient.ActivateProvisioningAsync(
                packSubIndex,
                licenseType,
                expiryTime,
                activationKeyBytes,
                featureMask);

            if (!response.IsSuccess)
            {
                _logger.LogWarning(
                    "Provisioning activation failed: Status=0x{Status:X2}, Reason=0x{Reason:X2}, Error={Error}",
                    response.Status,
                    response.Reason,
                    response.ErrorMessage ?? "Unknown");
                return false;
            }

            // Success here reflects only the 0x55 reply; the post-send 0x54 check from the
            // workflow is a separate call.
            _logger.LogInformation(
                "Provisioning activation successful: Pack={Pack}, ProvisioningStatus={ProvisioningStatus}",
                response.Pack,
                response.ProvisioningStatus);
            
            return true;
        }
        catch (Exception ex)
        {
            // All failures map to false, so activation never throws to the caller.
            _logger.LogError(ex, "Error sending provisioning payload to BMS");
            return false;
        }
    }
}
