/*
 * Reads identity and version data from the device by UDS data identifiers (DIDs), and reads and
 * writes its real-time clock, all through UdsClient. Every read response goes through
 * StripReadResponseHeader, which checks the positive-response byte and that the echoed DID matches
 * the one requested. A small parser then turns the remaining bytes into text, a version string or
 * a number. Writing the clock is the only operation that first switches session and passes a
 * security seed and key exchange, in that order. Read failures are handled differently:
 * ReadSystemInfoAsync substitutes a placeholder for each failed DID, ReadDeviceIdAsync returns
 * "Unknown", and ReadRtcTimeAsync rethrows.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Service for reading and writing UDS DIDs related to system info and RTC.
/// </summary>
public class UdsSystemService
{
    /// <summary>
    /// Session value requested before a write, and also compared with the configured session to
    /// decide whether the switch can be skipped.
    /// </summary>
    private const byte SESSION_EXTENDED = 0x03;

    private const ushort DID_BATTERY_RTC = 0x4085;
    private const ushort DID_BATTERY_TYPE = 0x4086;
    private const ushort DID_PACK_NAME = 0x4087;
    private const ushort DID_PACK_VERSION = 0x4088;
    private const ushort DID_MANUFACTURER_NAME = 0xF187;
    private const ushort DID_FIRMWARE_VERSION = 0xF189;
    private const ushort DID_PACK_SERIAL = 0xF18C;
    private const ushort DID_HARDWARE_VERSION = 0xF192;
    private const ushort DID_COMPANY_INFO = 0xF197;
    private const ushort DID_DEVICE_ID = 0xF198;

    private readonly UdsClient _udsClient;
    private readonly UdsConfig _config;
    private readonly ILogger<UdsSystemService> _logger;

    public UdsSystemService(UdsClient udsClient, UdsConfig config, ILogger<UdsSystemService> logger)
    {
        _udsClient = udsClient ?? throw new ArgumentNullException(nameof(udsClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Read system info DIDs: manufacturer name, firmware version, pack serial, hardware version,
    /// company info, device ID, battery type, pack name and pack version.
    /// </summary>
    public async Task<UdsSystemInfo> ReadSystemInfoAsync()
    {
        try
        {
            _logger.LogInformation("[UdsSystemService] Starting system info read");

            var info = new UdsSystemInfo();

            // Read ManufacturerName (0xF187)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading ManufacturerName DID 0x{Did:X4}", DID_MANUFACTURER_NAME);
                var response = await _udsClient.ReadDidAsync(DID_MANUFACTURER_NAME);
                var payload = StripReadResponseHeader(response, DID_MANUFACTURER_NAME);
                info.ManufacturerName = ParseAsciiPayload(payload);
                _logger.LogInformation("[UdsSystemService] ManufacturerName: {Value}", info.ManufacturerName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read ManufacturerName");
                info.ManufacturerName = "Unknown";
            }

            // Read FwVersion (0xF189)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading FwVersion DID 0x{Did:X4}", DID_FIRMWARE_VERSION);
                var response = await _udsClient.ReadDidAsync(DID_FIRMWARE_VERSION);
                var payload = StripReadResponseHeader(response, DID_FIRMWARE_VERSION);
                // Three bytes map to "major.minor.patch". For example, the payload 02 01 0A gives
                // "2.1.10".
                info.FwVersion = ParseMajorMinorPatchVersion(payload);
                _logger.LogInformation("[UdsSystemService] FwVersion: {Value}", info.FwVersion);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read FwVersion");
                info.FwVersion = "--";
            }

            // Read PackSerial (0xF18C)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading PackSerial DID 0x{Did:X4}", DID_PACK_SERIAL);
                var response = await _udsClient.ReadDidAsync(DID_PACK_SERIAL);
                var payload = StripReadResponseHeader(response, DID_PACK_SERIAL);
                info.PackSerial = ParseAsciiPayload(payload);
                _logger.LogInformation("[UdsSystemService] PackSerial: {Value}", info.PackSerial);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read PackSerial");
                info.PackSerial = "Unknown";
            }

            // Read HwVersion (0xF192)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading HwVersion DID 0x{Did:X4}", DID_HARDWARE_VERSION);
                var response = await _udsClient.ReadDidAsync(DID_HARDWARE_VERSION);
                var payload = StripReadResponseHeader(response, DID_HARDWARE_VERSION);
                // The hardware version uses only two bytes, unlike the firmware version's three.
                info.HwVersion = ParseMajorMinorVersion(payload);
                _logger.LogInformation("[UdsSystemService] HwVersion: {Value}", info.HwVersion);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read HwVersion");
                info.HwVersion = "--";
            }

            // Read CompanyInfo (0xF197)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading CompanyInfo DID 0x{Did:X4}", DID_COMPANY_INFO);
                var response = await _udsClient.ReadDidAsync(DID_COMPANY_INFO);
                var payload = StripReadResponseHeader(response, DID_COMPANY_INFO);
                info.CompanyInfo = ParseAsciiPayload(payload);
                _logger.LogInformation("[UdsSystemService] CompanyInfo: {Value}", info.CompanyInfo);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read CompanyInfo");
                info.CompanyInfo = "Unknown";
            }

            // Read DeviceId (0xF198)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading DeviceId DID 0x{Did:X4}", DID_DEVICE_ID);
                var response = await _udsClient.ReadDidAsync(DID_DEVICE_ID);
                var payload = StripReadResponseHeader(response, DID_DEVICE_ID);
                info.DeviceId = ParseAsciiPayload(payload);
                _logger.LogInformation("[UdsSystemService] DeviceId: {Value}", info.DeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read DeviceId");
                info.DeviceId = "Unknown";
            }

            // Read BatteryType (0x4086)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading BatteryType DID 0x{Did:X4}", DID_BATTERY_TYPE);
                var response = await _udsClient.ReadDidAsync(DID_BATTERY_TYPE);
                var payload = StripReadResponseHeader(response, DID_BATTERY_TYPE);
                info.BatteryTypeCode = ParseBatteryTypeCode(payload);
                _logger.LogInformation("[UdsSystemService] BatteryType: {Value}", info.BatteryTypeCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read BatteryType");
                info.BatteryTypeCode = null;
            }

            // Read PackName (0x4087)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading PackName DID 0x{Did:X4}", DID_PACK_NAME);
                var response = await _udsClient.ReadDidAsync(DID_PACK_NAME);
                var payload = StripReadResponseHeader(response, DID_PACK_NAME);
                info.PackName = ParseAsciiPayload(payload);
                _logger.LogInformation("[UdsSystemService] PackName: {Value}", info.PackName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read PackName");
                info.PackName = "Unknown";
            }

            // Read PackVersion (0x4088)
            try
            {
                _logger.LogInformation("[UdsSystemService] Reading PackVersion DID 0x{Did:X4}", DID_PACK_VERSION);
                var response = await _udsClient.ReadDidAsync(DID_PACK_VERSION);
                var payload = StripReadResponseHeader(response, DID_PACK_VERSION);
                // Two bytes are combined big-endian, so 01 02 becomes 258.
                info.PackVersion = ParsePackVersion(payload);
                _logger.LogInformation("[UdsSystemService] PackVersion: {Value}", info.PackVersion);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UdsSystemService] Failed to read PackVersion");
                info.PackVersion = 0;
            }

            _logger.LogInformation("[UdsSystemService] Successfully read system info");
            return info;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsSystemService] Failed to read system info");
            throw;
        }
    }

    /// <summary>
    /// Read RTC time DID: 0x4085 (7-byte payload).
    /// </summary>
    public async Task<UdsRtcTime> ReadRtcTimeAsync()
    {
        try
        {
            _logger.LogInformation("[UdsSystemService] Reading RTC DID 0x{Did:X4}", DID_BATTERY_RTC);
            var response = await _udsClient.ReadDidAsync(DID_BATTERY_RTC);
            var payload = StripReadResponseHeader(response, DID_BATTERY_RTC);

            // Checked here so a short payload fails with a clear length message before UdsRtcTime
            // parses it. Any bytes after the seventh are still passed on.
            if (payload.Length < 7)
            {
                throw new InvalidOperationException($"RTC payload too short: expected 7 bytes, got {payload.Length}");
            }

            var rtc = UdsRtcTime.FromPayload(payload);
            // The stored year is logged with 2000 added, so a stored 5 shows as year 2005.
            _logger.LogInformation("[UdsSystemService] RTC read: {Year}-{Month:D2}-{Day:D2} {Hours:D2}:{Minutes:D2}:{Seconds:D2}",
                2000 + rtc.Year, rtc.Month, rtc.Day, rtc.Hours, rtc.Minutes, rtc.Seconds);
            return rtc;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsSystemService] Failed to read RTC");
            throw;
        }
    }

    /// <summary>
    /// Read device ID DID only: 0xF198.
    /// </summary>
    public async Task<string> ReadDeviceIdAsync()
    {
        try
        {
            _logger.LogInformation("[UdsSystemService] Reading DeviceId DID 0x{Did:X4}", DID_DEVICE_ID);
            var response = await _udsClient.ReadDidAsync(DID_DEVICE_ID);
            var payload = StripReadResponseHeader(response, DID_DEVICE_ID);
            var deviceId = ParseAsciiPayload(payload);
            _logger.LogInformation("[UdsSystemService] DeviceId: {Value}", deviceId);
            return deviceId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UdsSystemService] Failed to read DeviceId");
            return "Unknown";
        }
    }

    /// <summary>
    /// Write RTC time DID: 0x4085 (7-byte payload) in extended session.
    /// </summary>
    public async Task WriteRtcTimeAsync(UdsRtcTime rtc)
    {
        if (rtc == null)
        {
            throw new ArgumentNullException(nameof(rtc));
        }

        try
        {
            _logger.LogInformation("[UdsSystemService] Writing RTC DID 0x{Did:X4}", DID_BATTERY_RTC);

            // Ensure we're in extended session and have programming security access
            await EnsureExtendedSessionAsync();
            // Security access follows the session change, so the seed is requested in the session
            // this method has just entered or that the configuration says is active.
            await PerformProgrammingSecurityAccessAsync();

            // Write the RTC DID
            var response = await _udsClient.WriteDidAsync(DID_BATTERY_RTC, rtc.ToPayload());

            // Parse response (should be 0x6E + DID_HIGH + DID_LOW)
            if (response.Length < 3 || response[0] != 0x6E)
            {
                throw new InvalidOperationException($"Invalid write response for DID 0x{DID_BATTERY_RTC:X4}: {UdsTrace.FormatHex(response)}");
            }

            // The DID echo is big-endian. For 0x4085 the reply must be 6E 40 85; any bytes after
            // these three are ignored.
            var responseDid = (ushort)((response[1] << 8) | response[2]);
            if (responseDid != DID_BATTERY_RTC)
            {
                throw new InvalidOperationException($"Write DID mismatch: expected 0x{DID_BATTERY_RTC:X4}, got 0x{responseDid:X4}");
            }

            _logger.LogInformation("[UdsSystemService] RTC write succeeded");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsSystemService] Failed to write RTC");
            throw;
        }
    }

    /// <summary>
    /// Ensure we're in extended diagnostic session.
    /// </summary>
    private async Task EnsureExtendedSessionAsync()
    {
        // Check if caller already requested extended session on init
        if (_config.ExtendedDiagnosticSession.HasValue && _config.ExtendedDiagnosticSession.Value == SESSION_EXTENDED)
        {
            _logger.LogDebug("[UdsSystemService] Already in extended session (configured on init)");
            return;
        }

        _logger.LogInformation("[UdsSystemService] Entering extended diagnostic session 0x{Session:X2}", SESSION_EXTENDED);
        var result = await _udsClient.ChangeSessionAsync(SESSION_EXTENDED);
        if (!result)
        {
            throw new InvalidOperationException("Failed to enter extended diagnostic session");
        }
        _logger.LogInformation("[UdsSystemService] Extended session established");
    }

    /// <summary>
    /// Perform programming security access sequence for write operations.
    /// </summary>
    private async Task PerformProgrammingSecurityAccessAsync()
    {
        // The seed and key use separate configured levels, and the same key level is passed both
        // to compute the key and to send it.
        var seedLevel = _config.SecurityAccessSeedLevel;
        var keyLevel = _config.SecurityAccessKeyLevel;

        try
        {
            _logger.LogInformation("[UdsSystemService] Starting programming security access (level 0x{Level:X2})", seedLevel);

            // Request seed
            var seed = await _udsClient.RequestSecurityAccessSeedAsync(seedLevel);
            // Only a seed of exactly 4 bytes is accepted; a null seed is reported as 0 bytes.
            if (seed == null || seed.Length != 4)
            {
                throw new InvalidOperationException($"Invalid seed: expected 4 bytes, got {(seed?.Length ?? 0)} bytes");
            }

            _logger.LogInformation("[UdsSystemService] Received 4-byte seed: {SeedHex}", UdsTrace.FormatHex(seed));

            // Compute key
            var key = UdsClient.ComputeSecurityKey(seed, keyLevel);
            // The seed is logged in hex but the key never is.
            _logger.LogInformation("[UdsSystemService] Computed 4-byte key");

            // Send key
            var keyResult = await _udsClient.SendSecurityAccessKeyAsync(keyLevel, key);
            if (!keyResult)
            {
                throw new InvalidOperationException("Security access denied");
            }

            _logger.LogInformation("[UdsSystemService] Programming security access granted");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsSystemService] Programming security access failed");
            throw;
        }
    }

    /// <summary>
    /// Strip 0x62 response header and validate DID match.
    /// </summary>
    private byte[] StripReadResponseHeader(byte[] response, ushort expectedDid)
    {
        // Fewer than 3 bytes or a first byte other than 0x62 is rejected before the DID is
        // decoded. A negative response is rejected the same way, showing its bytes in the message.
        if (response.Length < 3 || response[0] != 0x62)
        {
            throw new InvalidOperationException($"Invalid read response: expected 0x62 header, got {UdsTrace.FormatHex(response)}");
        }

        var responseDid = (ushort)((response[1] << 8) | response[2]);
        if (responseDid != expectedDid)
        {
            throw new InvalidOperationException($"DID mismatch: expected 0x{expectedDid:X4}, got 0x{responseDid:X4}");
        }

        // Return payload (skip 0x62 + 2-byte DID)
        var payload = new byte[response.Length - 3];
        Array.Copy(response, 3, payload, 0, payload.Length);
        return payload;
    }

    /// <summary>
    /// Parse ASCII payload from bytes, trimming nulls and spaces.
    /// </summary>
    private string ParseAsciiPayload(byte[] payload)
    {
        if (payload == null || payload.Length == 0)
        {
            return "Unknown";
        }

        // Only trailing NULs and spaces are removed, so leading padding stays. With
        // Encoding.ASCII, bytes above 0x7F decode as '?'. For example, 41 42 43 00 00 gives "ABC",
        // while an all-NUL payload trims to empty and returns "Unknown".
        var str = Encoding.ASCII.GetString(payload).TrimEnd('\0', ' ');
        return string.IsNullOrWhiteSpace(str) ? "Unknown" : str;
    }

    /// <summary>
    /// Parse major.minor version from first two bytes of payload.
    /// </summary>
    private string ParseMajorMinorVersion(byte[] payload)
    {
        // A null or too-short payload gets the same "--" that the caller uses when the read fails,
        // plus a warning. Bytes after the first two are ignored.
        if (payload == null || payload.Length < 2)
        {
            _logger.LogWarning("[UdsSystemService] Version payload too short: {Length} bytes", payload?.Length ?? 0);
            return "--";
        }

        var major = payload[0];
        var minor = payload[1];
        return $"{major}.{minor}";
    }

    /// <summary>
    /// Parse major.minor.patch version from first three bytes of payload.
    /// </summary>
    private string ParseMajorMinorPatchVersion(byte[] payload)
    {
        if (payload == null || payload.Length < 3)
        {
            _logger.LogWarning("[UdsSystemService] Firmware version payload too short: {Length} bytes", payload?.Length ?? 0);
            return "--";
        }

        // Each byte is printed in decimal, not hex, so 0x0A appears as 10.
        return $"{payload[0]}.{payload[1]}.{payload[2]}";
    }

    private static byte? ParseBatteryTypeCode(byte[] payload)
    {
        // Returns null for an empty payload, the same value the caller stores on a failed read.
        // Only the first byte is used.
        if (payload == null || payload.Length < 1)
        {
            return null;
        }

        return payload[0];
    }

    private static ushort ParsePackVersion(byte[] payload)
    {
        // Fewer than two bytes gives 0, the same value used for a failed read. Bytes after the
        // second are ignored.
        if (payload == null || payload.Length < 2)
        {
            return 0;
        }

        return (ushort)((payload[0] << 8) | payload[1]);
    }
}
