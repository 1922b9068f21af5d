using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Provides high-level parameter management operations over UDS protocol.
/// Uses the parameter snapshot DID 0x010F.
/// </summary>
public class UdsParameterService : IDisposable
{
    private readonly UdsClient _udsClient;
    private readonly UdsConfig _config;
    private readonly BmsCommunicationConfig _bmsConfig;
    private readonly ILogger<UdsParameterService> _logger;

    // DID constants for parameter operations
    private const ushort DID_PARAM_CFG_SNAPSHOT = 0x010F;      // Parameter snapshot DID
    private const ushort DID_PARAM_CFG_RESTORE_DEFAULTS = 0x010E; // Restore defaults trigger DID
    private const byte RESTORE_DEFAULTS_TRIGGER = 0x01;

    // Security access levels
    private const byte SECURITY_LEVEL_CALIBRATION_SEED = 0x03;   // Request seed for calibration level
    private const byte SECURITY_LEVEL_CALIBRATION_KEY = 0x04;    // Send key for calibration level

    // Session types
    private const byte SESSION_EXTENDED = 0x03;

    public UdsParameterService(
        UdsClient udsClient,
        UdsConfig config,
        BmsCommunicationConfig bmsConfig,
        ILogger<UdsParameterService> logger)
    {
        _udsClient = udsClient ?? throw new ArgumentNullException(nameof(udsClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _bmsConfig = bmsConfig ?? throw new ArgumentNullException(nameof(bmsConfig));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Reads the entire parameter snapshot from device.
    /// Enters extended session and performs security access if needed.
    /// </summary>
    /// <returns>Array of integer parameter values</returns>
    /// <exception cref="InvalidOperationException">Thrown when read fails or session/security access fails</exception>
    public async Task<int[]> ReadParametersAsync()
    {
        try
        {
            _logger.LogInformation("[UdsParameterService] Starting parameter read");

            // Step 1: Enter extended session
            await EnsureExtendedSessionAsync();

            // Step 2: Perform security access for calibration level
            await PerformSecurityAccessAsync();

            // Step 3: Read parameter snapshot DID
            _logger.LogInformation("[UdsParameterService] Reading parameter snapshot DID 0x{Did:X4}", DID_PARAM_CFG_SNAPSHOT);

            byte[] response = await _udsClient.ReadDidAsync(DID_PARAM_CFG_SNAPSHOT);

            // Step 4: Validate response header and DID
            if (response.Length < 3 || response[0] != 0x62)
            {
                throw new InvalidOperationException(
                    $"Invalid read response: expected 0x62 header, got {UdsTrace.FormatHex(response)}");
            }

            // Positive read reply layout is 0x62, DID high byte, DID low byte, then data; for
            // example 62 01 0F ... gives 0x010F.
            ushort responseDid = (ushort)((response[1] << 8) | response[2]);
            if (responseDid != DID_PARAM_CFG_SNAPSHOT)
            {
                throw new InvalidOperationException(
                    $"DID mismatch: expected 0x{DID_PARAM_CFG_SNAPSHOT:X4}, got 0x{responseDid:X4}");
            }

            // Step 5: Extract parameter payload (skip 3-byte response header)
            byte[] parameterPayload = new byte[response.Length - 3];
            // A reply of exactly three bytes passes the header checks and yields an empty payload,
            // which is handed to the parser as is.
            Array.Copy(response, 3, parameterPayload, 0, parameterPayload.Length);

            _logger.LogInformation("[UdsParameterService] Received {Length}-byte parameter payload", parameterPayload.Length);

            // Step 6: Parse parameter snapshot using configuration
            int[] parameters = UdsParameterParser.ParseParameterSnapshot(parameterPayload, _bmsConfig);

            _logger.LogInformation("[UdsParameterService] Successfully read and parsed parameters");

            return parameters;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsParameterService] Failed to read parameters");
            // Rethrow keeps the original exception type and stack after logging, so callers still
            // see InvalidOperationException or ArgumentException as thrown.
            throw;
        }
    }

    /// <summary>
    /// Writes the entire parameter snapshot to device.
    /// Enters extended session and performs security access if needed.
    /// </summary>
    /// <param name="parameterValues">Array of integer parameter values to write</param>
    /// <exception cref="InvalidOperationException">Thrown when write fails or session/security access fails</exception>
    public async Task WriteParametersAsync(int[] parameterValues, BmsCommunicationConfig? config = null)
    {
        // An explicit config overrides the injected one for codec sizing and serialization only;
        // session and security steps use the instance fields regardless.
        var effectiveConfig = config ?? _bmsConfig;
        if (parameterValues == null)
        {
            throw new ArgumentNullException(nameof(parameterValues));
        }

        var codec = ParameterWireCodecFactory.For(effectiveConfig);
        // The standard codec's minimum size depends on element 1, so this reads parameterValues[1]
        // before the length check below; an array of one element or none throws
        // IndexOutOfRangeException here, not ArgumentException.
        int requiredParameters = codec is StandardParameterWireCodec
            ? StandardParameterWireCodec.GetMinArraySize(parameterValues[1])
            : codec.MinArraySize;

        if (parameterValues.Length < requiredParameters)
        {
            throw new ArgumentException(
                $"Parameter array must have at least {requiredParameters} elements, got {parameterValues.Length}",
                nameof(parameterValues));
        }

        try
        {
            _logger.LogInformation("[UdsParameterService] Starting parameter write");

            // Step 1: Enter extended session
            await EnsureExtendedSessionAsync();

            // Step 2: Perform security access for calibration level
            await PerformSecurityAccessAsync();

            // Step 3: Serialize parameter values to byte array
            byte[] payload = UdsParameterParser.SerializeParameterSnapshot(parameterValues, effectiveConfig);

            _logger.LogInformation("[UdsParameterService] Serialized {Length}-byte parameter payload", payload.Length);

            // Step 4: Write parameter snapshot DID
            _logger.LogInformation("[UdsParameterService] Writing parameter snapshot DID 0x{Did:X4}", DID_PARAM_CFG_SNAPSHOT);

            // Write replies carry 0x6E plus the echoed DID and no data, so the length check stops
            // at three bytes.
            byte[] response = await _udsClient.WriteDidAsync(DID_PARAM_CFG_SNAPSHOT, payload);

            // Step 5: Validate response is positive (0x6E)
            if (response.Length < 3 || response[0] != 0x6E)
            {
                throw new InvalidOperationException(
                    $"Invalid write response: expected 0x6E header, got {UdsTrace.FormatHex(response)}");
            }

            ushort responseDid = (ushort)((response[1] << 8) | response[2]);
            if (responseDid != DID_PARAM_CFG_SNAPSHOT)
            {
                throw new InvalidOperationException(
                    $"Write DID mismatch: expected 0x{DID_PARAM_CFG_SNAPSHOT:X4}, got 0x{responseDid:X4}");
            }

            _logger.LogInformation("[UdsParameterService] Successfully wrote parameters");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsParameterService] Failed to write parameters");
            throw;
        }
    }

    /// <summary>
    /// Restores factory default parameter values on the device.
    /// Triggers a write to DID 0x010E with value 0x01.
    /// Reads the updated parameters after restore completes.
    /// </summary>
    /// <returns>Updated parameter values after restore</returns>
    /// <exception cref="InvalidOperationException">Thrown when restore fails</exception>
    public async Task<int[]> RestoreDefaultsAsync()
    {
        try
        {
            _logger.LogInformation("[UdsParameterService] Starting restore defaults");

            // Step 1: Enter extended session
            await EnsureExtendedSessionAsync();

            // Step 2: Perform security access for calibration level
            await PerformSecurityAccessAsync();

            // Step 3: Write to restore defaults DID with trigger value
            _logger.LogInformation("[UdsParameterService] Triggering restore defaults via write DID 0x{Did:X4}", DID_PARAM_CFG_RESTORE_DEFAULTS);

            // The restore DID takes a single trigger byte; the reply is checked against 0x010E,
            // not the snapshot DID.
            byte[] response = await _udsClient.WriteDidAsync(DID_PARAM_CFG_RESTORE_DEFAULTS, new byte[] { RESTORE_DEFAULTS_TRIGGER });

            // Step 4: Validate response is positive (0x6E)
            if (response.Length < 3 || response[0] != 0x6E)
            {
                throw new InvalidOperationException(
                    $"Invalid restore defaults response: expected 0x6E header, got {UdsTrace.FormatHex(response)}");
            }

            ushort responseDid = (ushort)((response[1] << 8) | response[2]);
            if (responseDid != DID_PARAM_CFG_RESTORE_DEFAULTS)
            {
                throw new InvalidOperationException(
                    $"Restore DID mismatch: expected 0x{DID_PARAM_CFG_RESTORE_DEFAULTS:X4}, got 0x{responseDid:X4}");
            }

            _logger.LogInformation("[UdsParameterService] Restore defaults triggered successfully");

            // Step 5: Read updated parameters
            _logger.LogInformation("[UdsParameterService] Reading restored parameter values");
            // This re-enters the session and repeats the seed-key exchange, because
            // ReadParametersAsync always runs them itself.
            int[] restoredParameters = await ReadParametersAsync();

            return restoredParameters;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsParameterService] Failed to restore defaults");
            throw;
        }
    }

    /// <summary>
    /// Ensures the device is in extended diagnostic session.
    /// Entry request: 10 03
    /// </summary>
    private async Task EnsureExtendedSessionAsync()
    {
        // Check if already in extended session (config may have been set on initialization)
        if (_config.ExtendedDiagnosticSession.HasValue && 
            _config.ExtendedDiagnosticSession.Value == SESSION_EXTENDED)
        {
            _logger.LogDebug("[UdsParameterService] Already in extended session (configured on init)");
            return;
        }

        _logger.LogInformation("[UdsParameterService] Entering extended diagnostic session 0x{Session:X2}", SESSION_EXTENDED);

        // A false return becomes an exception so every public operation stops before the security
        // access step.
        bool sessionEstablished = await _udsClient.ChangeSessionAsync(SESSION_EXTENDED);
        if (!sessionEstablished)
        {
            throw new InvalidOperationException("Failed to enter extended diagnostic session");
        }

        _logger.LogInformation("[UdsParameterService] Extended session established");
    }

    /// <summary>
    /// Performs security access authentication (seed-key exchange).
    /// Level 0x03: Request seed
    /// Level 0x04: Send key
    /// </summary>
    private async Task PerformSecurityAccessAsync()
    {
        try
        {
            _logger.LogInformation("[UdsParameterService] Starting security access (calibration level)");

            // Step 1: Request seed (level 0x03)
            _logger.LogInformation("[UdsParameterService] Requesting security seed (level 0x{Level:X2})", SECURITY_LEVEL_CALIBRATION_SEED);

            byte[] seed = await _udsClient.RequestSecurityAccessSeedAsync(SECURITY_LEVEL_CALIBRATION_SEED);

            // Only a four-byte seed is accepted, matching the four-byte key computed next; a null
            // seed is reported as length 0.
            if (seed == null || seed.Length != 4)
            {
                throw new InvalidOperationException($"Invalid seed: expected 4 bytes, got {(seed?.Length ?? 0)} bytes");
            }

            _logger.LogInformation("[UdsParameterService] Received 4-byte seed: {SeedHex}", UdsTrace.FormatHex(seed));

            // Step 2: Compute 4-byte key from seed
            byte[] key = UdsClient.ComputeSecurityKey(seed, SECURITY_LEVEL_CALIBRATION_KEY);

            _logger.LogInformation("[UdsParameterService] Computed 4-byte key");

            // Step 3: Send key (level 0x04)
            _logger.LogInformation("[UdsParameterService] Sending security key (level 0x{Level:X2})", SECURITY_LEVEL_CALIBRATION_KEY);

            // The key goes out at the seed level plus one (0x03 then 0x04), the pairing used for
            // this calibration level.
            bool keyAccepted = await _udsClient.SendSecurityAccessKeyAsync(SECURITY_LEVEL_CALIBRATION_KEY, key);

            if (!keyAccepted)
            {
                throw new InvalidOperationException("Security access denied");
            }

            _logger.LogInformation("[UdsParameterService] Security access granted");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsParameterService] Security access failed");
            // Every failure, including the InvalidOperationExceptions thrown above, is wrapped
            // once more, so callers see the cause as InnerException.
            throw new InvalidOperationException("Security access authentication failed", ex);
        }
    }

    /// <summary>
    /// Nothing to release here; the UdsClient is injected and is not disposed by this class.
    /// </summary>
    public void Dispose()
    {
        // UdsParameterService doesn't own the UdsClient, so don't dispose it
        // The UdsClient is shared and managed elsewhere
    }
}
