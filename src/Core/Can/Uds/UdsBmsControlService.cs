using System;
using System.Threading.Tasks;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// CAN-native UDS BMS control endpoints.
/// Implements extended diagnostic session + security access + DID write.
/// </summary>
public sealed class UdsBmsControlService
{
    private readonly UdsClient _udsClient;
    private readonly UdsConfig _config;
    private readonly ILogger<UdsBmsControlService> _logger;

    // BMS Control DID (0x4061)
    public const ushort DidBmsModeControl = 0x4061;
    
    // Security levels
    private const byte SECURITY_LEVEL_CALIBRATION_SEED = 0x03;
    private const byte SECURITY_LEVEL_CALIBRATION_KEY = 0x04;
    
    // Session types
    private const byte SESSION_EXTENDED = 0x03;

    public UdsBmsControlService(UdsClient udsClient, UdsConfig config, ILogger<UdsBmsControlService> logger)
    {
        _udsClient = udsClient ?? throw new ArgumentNullException(nameof(udsClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Write BMS mode (0x4061) for CAN transport.
    /// Sequence: Extended Session → Security Access → Write DID
    /// </summary>
    public async Task WriteBmsModeAsync(BmsMode mode)
    {
        try
        {
            _logger.LogInformation("[UdsBmsControlService] Writing BMS mode {Mode} to DID 0x{Did:X4}", 
                mode, DidBmsModeControl);

            // Step 1: Ensure we're in extended diagnostic session
            await EnsureExtendedSessionAsync();

            // Step 2: Perform security access
            await PerformSecurityAccessAsync();

            // Step 3: Encode BMS mode value (1 byte for CAN transport)
            var valueBytes = new byte[] { (byte)mode };

            // Step 4: Write DID
            var response = await _udsClient.WriteDidAsync(DidBmsModeControl, valueBytes);

            // Step 5: Validate positive response
            if (response.Length < 3 || response[0] != 0x6E)
            {
                throw new InvalidOperationException(
                    $"Invalid write response for DID 0x{DidBmsModeControl:X4}: {UdsTrace.FormatHex(response)}");
            }

            // The DID is big-endian: bytes 0x40 0x61 give 0x4061.
            var responseDid = (ushort)((response[1] << 8) | response[2]);
            if (responseDid != DidBmsModeControl)
            {
                throw new InvalidOperationException(
                    $"Write DID mismatch: expected 0x{DidBmsModeControl:X4}, got 0x{responseDid:X4}");
            }

            _logger.LogInformation("[UdsBmsControlService] BMS mode write succeeded");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsBmsControlService] Failed to write BMS mode");
            // Rethrown after logging so the caller sees the original failure.
            throw;
        }
    }

    /// <summary>
    /// Ensure extended diagnostic session (0x10, subfunction 0x03)
    /// </summary>
    private async Task EnsureExtendedSessionAsync()
    {
        // If already configured in init sequence, skip
        if (_config.ExtendedDiagnosticSession == SESSION_EXTENDED)
        {
            _logger.LogDebug("[UdsBmsControlService] Already in extended session (configured on init)");
            return;
        }

        _logger.LogInformation("[UdsBmsControlService] Entering extended diagnostic session 0x{Session:X2}", SESSION_EXTENDED);
        
        var success = await _udsClient.ChangeSessionAsync(SESSION_EXTENDED);
        if (!success)
        {
            throw new InvalidOperationException("Failed to enter extended diagnostic session");
        }

        _logger.LogInformation("[UdsBmsControlService] Extended session established");
    }

    /// <summary>
    /// Perform security access (seed/key exchange)
    /// </summary>
    private async Task PerformSecurityAccessAsync()
    {
        try
        {
            _logger.LogInformation("[UdsBmsControlService] Starting security access (calibration level)");

            // Step 1: Request seed (0x27 0x03)
            _logger.LogInformation("[UdsBmsControlService] Requesting security seed (level 0x{Level:X2})", SECURITY_LEVEL_CALIBRATION_SEED);
            var seed = await _udsClient.RequestSecurityAccessSeedAsync(SECURITY_LEVEL_CALIBRATION_SEED);

            // Only a 4-byte seed is accepted; null reports a length of 0.
            if (seed == null || seed.Length != 4)
            {
                throw new InvalidOperationException(
                    $"Invalid seed: expected 4 bytes, got {(seed != null ? seed.Length : 0)} bytes");
            }

            // Log complete 4-byte seed
            _logger.LogInformation("[UdsBmsControlService] Received 4-byte seed: {SeedHex}", 
                UdsTrace.FormatHex(seed));

            // Step 2: Compute key from seed
            var key = UdsClient.ComputeSecurityKey(seed, SECURITY_LEVEL_CALIBRATION_KEY);
            _logger.LogInformation("[UdsBmsControlService] Computed 4-byte key");

            // Step 3: Send key (0x27 0x04)
            _logger.LogInformation("[UdsBmsControlService] Sending security key (level 0x{Level:X2})", SECURITY_LEVEL_CALIBRATION_KEY);
            var accepted = await _udsClient.SendSecurityAccessKeyAsync(SECURITY_LEVEL_CALIBRATION_KEY, key);

            if (!accepted)
            {
                throw new InvalidOperationException("Security access denied");
            }

            _logger.LogInformation("[UdsBmsControlService] Security access granted");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsBmsControlService] Security access failed");
            // Every failure, including a denied key or a bad seed, is wrapped in this one
            // exception type with the cause kept as inner exception.
            throw new InvalidOperationException("Security access authentication failed", ex);
        }
    }
}
