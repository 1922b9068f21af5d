/*
 * Reads and writes SOC calibration data on a battery ECU through UDS data identifiers, using a
 * shared UdsClient. Every public operation runs the same sequence: enter the extended diagnostic
 * session unless configuration says it is already active, unlock a security level by seed and key,
 * then issue one ReadDidAsync or WriteDidAsync call. Read replies are checked for the 0x62 header
 * and a matching DID, then the payload length is checked and the payload decoded from big-endian
 * integers and IEEE 754 floats. Write replies are checked for the 0x6E header and DID. Failures
 * are logged and rethrown, and no session or security state is kept between calls, so security
 * access repeats on every operation.
 */
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Service for SOC calibration operations via UDS protocol.
/// Handles extended session, security access, and calibration DIDs for SOC calibration.
/// </summary>
public class UdsCalibrationService : IDisposable
{
    /// <summary>
    /// Shared client that carries every session change, security exchange and DID read or write
    /// made by this class.
    /// </summary>
    private readonly UdsClient _udsClient;
    /// <summary>
    /// Consulted only for ExtendedDiagnosticSession, which decides whether
    /// EnsureExtendedSessionAsync skips the session request.
    /// </summary>
    private readonly UdsConfig _config;
    private readonly ILogger<UdsCalibrationService> _logger;

    // Security levels for calibration operations
    // Level 3/4 (initial diagnostics): seed request, key response
    private const byte SECURITY_LEVEL_CALIBRATION_SEED = 0x03;
    /// <summary>
    /// Seed and key levels are used as a pair: the seed is requested at the odd level and the
    /// computed key is sent at the next even one. DIDs 0x4089 and 0x4081 are accessed under this
    /// 0x03/0x04 pair.
    /// </summary>
    private const byte SECURITY_LEVEL_CALIBRATION_KEY = 0x04;

    // Level 5/6 (CALIBRATION level): seed request 0x05, key response 0x06
    // Required for SOC limits (DID 0x4080)
    private const byte SECURITY_LEVEL_EOL_SEED = 0x05;
    /// <summary>
    /// In this class, DIDs 0x4080, 0x4079 and 0x408A are accessed under the 0x05/0x06 pair.
    /// </summary>
    private const byte SECURITY_LEVEL_EOL_KEY = 0x06;

    // Diagnostic session type
    private const byte SESSION_EXTENDED = 0x03;

    // SOC calibration DIDs
    private const ushort DID_FORCE_TRUE_SOC = 0x4079;      // WRITE: Force True SOC (3 bytes)
    private const ushort DID_VIRTUAL_SOC_LIMITS = 0x4080;  // READ/WRITE: Dynamic SOC limits (8 bytes)
    private const ushort DID_SOC_CALIB_THRESHOLDS = 0x4081; // READ/WRITE: SOC calibration thresholds (17 bytes)
    private const ushort DID_SOC_CALIB_DETAILS = 0x4089;   // READ/WRITE: SOC calibration details (1 byte)
    private const ushort DID_FACTORY_RESET = 0x408A;       // WRITE: EV factory configuration reset (1 byte)

    // Known 0x4081 thresholds layout.
    private const int SocCalibThresholdsPayloadLength = 17;


    /// <summary>
    /// All three dependencies are required, and a null argument throws ArgumentNullException at
    /// construction.
    /// </summary>
    public UdsCalibrationService(UdsClient udsClient, UdsConfig config, ILogger<UdsCalibrationService> logger)
    {
        _udsClient = udsClient ?? throw new ArgumentNullException(nameof(udsClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // ── SOC CALIBRATION STATUS (0x4089) ──────────────────────────────────

    public async Task<byte> ReadSocCalibrationStatusAsync()
    {
        try
        {
            _logger.LogInformation("[UdsCalibrationService] Reading SOC calibration status (DID 0x{Did:X4})", DID_SOC_CALIB_DETAILS);

            // The session is entered before security access because UDS SecurityAccess is normally
            // rejected in the default session.
            await EnsureExtendedSessionAsync();
            await PerformSecurityAccessAsync(SECURITY_LEVEL_CALIBRATION_SEED, SECURITY_LEVEL_CALIBRATION_KEY);

            var response = await _udsClient.ReadDidAsync(DID_SOC_CALIB_DETAILS);
            var data = StripReadResponseHeader(response, DID_SOC_CALIB_DETAILS);

            // A reply of 62 40 89 05 strips to the single byte 05, which is returned. An empty or
            // longer payload throws here.
            if (data.Length != 1)
            {
                throw new InvalidOperationException($"Invalid calibration status response length: expected 1 byte, got {data.Length}");
            }

            var status = data[0];
            _logger.LogInformation("[UdsCalibrationService] SOC calibration status: 0x{Status:X2}", status);
            return status;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to read SOC calibration status");
            // A bare throw keeps the original exception and stack trace, so the caller sees the
            // underlying UDS or parsing error after it has been logged.
            throw;
        }
    }

    public async Task WriteSocCalibrationStatusAsync(byte bitmask)
    {
        try
        {
            _logger.LogInformation("[UdsCalibrationService] Writing SOC calibration status (DID 0x{Did:X4}) bitmask=0x{Bitmask:X2}", DID_SOC_CALIB_DETAILS, bitmask);

            await EnsureExtendedSessionAsync();
            await PerformSecurityAccessAsync(SECURITY_LEVEL_CALIBRATION_SEED, SECURITY_LEVEL_CALIBRATION_KEY);

            // The bitmask is sent unchanged as a one-byte payload. No bits are checked locally, so
            // the ECU decides which values it accepts.
            var data = new byte[] { bitmask };
            var response = await _udsClient.WriteDidAsync(DID_SOC_CALIB_DETAILS, data);
            ValidateWriteResponse(response, DID_SOC_CALIB_DETAILS);

            _logger.LogInformation("[UdsCalibrationService] Successfully wrote SOC calibration status");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to write SOC calibration status");
            throw;
        }
    }

    // ── SOC LIMITS (0x4080) ───────────────────────────────────────────────

    public async Task<(float Bottom, float Top)> ReadSocLimitsAsync()
    {
        try
        {
            _logger.LogInformation("[UdsCalibrationService] Reading SOC limits (DID 0x{Did:X4})", DID_VIRTUAL_SOC_LIMITS);

            await EnsureExtendedSessionAsync();
            await PerformSecurityAccessAsync(SECURITY_LEVEL_EOL_SEED, SECURITY_LEVEL_EOL_KEY);

            var response = await _udsClient.ReadDidAsync(DID_VIRTUAL_SOC_LIMITS);
            var data = StripReadResponseHeader(response, DID_VIRTUAL_SOC_LIMITS);

            // The 8 bytes hold two 4-byte floats, bottom then top. Any other length throws before
            // decoding.
            if (data.Length != 8)
            {
                throw new InvalidOperationException($"Invalid SOC limits response length: expected 8 bytes, got {data.Length}");
            }

            // Example: payload 41 20 00 00 42 B4 00 00 decodes to bottom 10.0 and top 90.0.
            var bottom = ReadF32BigEndian(data, 0);
            var top = ReadF32BigEndian(data, 4);

            _logger.LogInformation("[UdsCalibrationService] SOC limits: bottom={Bottom}%, top={Top}%", bottom, top);
            return (bottom, top);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to read SOC limits");
            throw;
        }
    }

    public async Task WriteSocLimitsAsync(float bottom, float top)
    {
        try
        {
            _logger.LogInformation("[UdsCalibrationService] Writing SOC limits (DID 0x{Did:X4}) bottom={Bottom}%, top={Top}%", DID_VIRTUAL_SOC_LIMITS, bottom, top);

            await EnsureExtendedSessionAsync();
            await PerformSecurityAccessAsync(SECURITY_LEVEL_EOL_SEED, SECURITY_LEVEL_EOL_KEY);

            // The layout mirrors ReadSocLimitsAsync, with bottom at offset 0 and top at offset 4.
            // Nothing here checks that bottom is below top or that either value lies within 0–100.
            var data = new byte[8];
            WriteF32BigEndian(data, 0, bottom);
            WriteF32BigEndian(data, 4, top);

            var response = await _udsClient.WriteDidAsync(DID_VIRTUAL_SOC_LIMITS, data);
            // A write reply carries no data, so success is judged only by the header and the
            // echoed DID.
            ValidateWriteResponse(response, DID_VIRTUAL_SOC_LIMITS);

            _logger.LogInformation("[UdsCalibrationService] Successfully wrote SOC limits");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to write SOC limits");
            throw;
        }
    }

    // ── SOC CALIBRATION THRESHOLDS (0x4081) ───────────────────────────────

    public class SocCalibThresholds
    {
        /// <summary>Overvoltage threshold (mV) - bytes offset 0-1 big-endian.</summary>
        public ushort CellOvervoltage_mV { get; set; }

        /// <summary>Undervoltage threshold (mV) - bytes offset 2-3 big-endian.</summary>
        public ushort CellUndervoltage_mV { get; set; }

        /// <summary>Average cell voltage charge (mV) - bytes offset 4-5 big-endian.</summary>
        public ushort AvgCellVoltageCharge_mV { get; set; }

        /// <summary>Average cell voltage discharge (mV) - bytes offset 6-7 big-endian.</summary>
        public ushort AvgCellVoltageDischarge_mV { get; set; }

        /// <summary>Delta voltage charge (mV) - byte offset 8.</summary>
        public byte DeltaVoltageCharge_mV { get; set; }

        /// <summary>INA gain (float IEEE754 big-endian) - bytes offset 9-12.</summary>
        public float InaGain { get; set; }

        /// <summary>INA offset (float IEEE754 big-endian) - bytes offset 13-16.</summary>
        public float InaOffset { get; set; }
    }

    /// <summary>
    /// Unlocks with the 0x03/0x04 pair, reads the 17-byte record and maps each field from its fixed
    /// offset.
    /// </summary>
    public async Task<SocCalibThresholds> ReadSocCalibThresholdsAsync()
    {
        try
        {
            _logger.LogInformation("[UdsCalibrationService] Reading SOC calibration thresholds (DID 0x{Did:X4})", DID_SOC_CALIB_THRESHOLDS);

            await EnsureExtendedSessionAsync();
            await PerformSecurityAccessAsync(SECURITY_LEVEL_CALIBRATION_SEED, SECURITY_LEVEL_CALIBRATION_KEY);

            var response = await _udsClient.ReadDidAsync(DID_SOC_CALIB_THRESHOLDS);
            var data = StripReadResponseHeader(response, DID_SOC_CALIB_THRESHOLDS);

            // The 17 bytes are four 2-byte voltages (offsets 0–7), one delta byte (8) and two
            // 4-byte floats (9–12 and 13–16). The length must match exactly.
            if (data.Length != SocCalibThresholdsPayloadLength)
            {
                throw new InvalidOperationException(
                    $"Invalid thresholds response length: expected {SocCalibThresholdsPayloadLength} bytes, got {data.Length}");
            }

            var thresholds = new SocCalibThresholds
            {
                CellOvervoltage_mV = ReadU16BigEndian(data, 0),
                CellUndervoltage_mV = ReadU16BigEndian(data, 2),
                AvgCellVoltageCharge_mV = ReadU16BigEndian(data, 4),
                AvgCellVoltageDischarge_mV = ReadU16BigEndian(data, 6),
                DeltaVoltageCharge_mV = data[8],
                InaGain = ReadF32BigEndian(data, 9),
                InaOffset = ReadF32BigEndian(data, 13)
            };

            _logger.LogInformation("[UdsCalibrationService] Thresholds: OV={OV}mV, UV={UV}mV, AvgChg={AvgChg}mV, AvgDis={AvgDis}mV, DeltaV={DeltaV}mV, InaGain={InaGain}, InaOffset={InaOffset}",
                thresholds.CellOvervoltage_mV, thresholds.CellUndervoltage_mV,
                thresholds.AvgCellVoltageCharge_mV, thresholds.AvgCellVoltageDischarge_mV,
                thresholds.DeltaVoltageCharge_mV, thresholds.InaGain, thresholds.InaOffset);

            return thresholds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to read SOC calibration thresholds");
            throw;
        }
    }

    public async Task WriteSocCalibThresholdsAsync(SocCalibThresholds thresholds)
    {
        // The null check sits outside the try block, so this argument error is thrown without a
        // failure log entry.
        if (thresholds == null)
        {
            throw new ArgumentNullException(nameof(thresholds));
        }

        try
        {
            _logger.LogInformation("[UdsCalibrationService] Writing SOC calibration thresholds (DID 0x{Did:X4}) OV={OV}mV, UV={UV}mV, AvgChg={AvgChg}mV, AvgDis={AvgDis}mV, DeltaV={DeltaV}mV, InaGain={InaGain}, InaOffset={InaOffset}",
                DID_SOC_CALIB_THRESHOLDS,
                thresholds.CellOvervoltage_mV, thresholds.CellUndervoltage_mV,
                thresholds.AvgCellVoltageCharge_mV, thresholds.AvgCellVoltageDischarge_mV,
                thresholds.DeltaVoltageCharge_mV, thresholds.InaGain, thresholds.InaOffset);

            await EnsureExtendedSessionAsync();
            await PerformSecurityAccessAsync(SECURITY_LEVEL_CALIBRATION_SEED, SECURITY_LEVEL_CALIBRATION_KEY);

            // The buffer is filled at the same offsets that ReadSocCalibThresholdsAsync decodes,
            // so a record read and written back keeps its layout.
            var data = new byte[SocCalibThresholdsPayloadLength];
            WriteU16BigEndian(data, 0, thresholds.CellOvervoltage_mV);
            WriteU16BigEndian(data, 2, thresholds.CellUndervoltage_mV);
            WriteU16BigEndian(data, 4, thresholds.AvgCellVoltageCharge_mV);
            WriteU16BigEndian(data, 6, thresholds.AvgCellVoltageDischarge_mV);
            // DeltaVoltageCharge_mV is a single byte, so its type limits it to 0–255.
            data[8] = thresholds.DeltaVoltageCharge_mV;
            // The floats start at odd offsets 9 and 13. WriteF32BigEndian copies bytes, so the
            // unaligned position does not matter.
            WriteF32BigEndian(data, 9, thresholds.InaGain);
            WriteF32BigEndian(data, 13, thresholds.InaOffset);

            var response = await _udsClient.WriteDidAsync(DID_SOC_CALIB_THRESHOLDS, data);
            ValidateWriteResponse(response, DID_SOC_CALIB_THRESHOLDS);

            _logger.LogInformation("[UdsCalibrationService] Successfully wrote SOC calibration thresholds");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to write SOC calibration thresholds");
            throw;
        }
    }


    // ── FORCE TRUE SOC (0x4079) ───────────────────────────────────────────

    public async Task WriteForceTrueSocAsync(byte avg, byte max, byte min)
    {
        try
        {
            _logger.LogInformation("[UdsCalibrationService] Writing Force True SOC (DID 0x{Did:X4}) avg={Avg}%, max={Max}%, min={Min}%",
                DID_FORCE_TRUE_SOC, avg, max, min);

            await EnsureExtendedSessionAsync();
            await PerformSecurityAccessAsync(SECURITY_LEVEL_EOL_SEED, SECURITY_LEVEL_EOL_KEY);

            // Payload order is avg, max, min. The values are not range-checked, so a percentage
            // above 100 reaches the ECU unchanged.
            var data = new byte[] { avg, max, min };
            var response = await _udsClient.WriteDidAsync(DID_FORCE_TRUE_SOC, data);
            ValidateWriteResponse(response, DID_FORCE_TRUE_SOC);

            _logger.LogInformation("[UdsCalibrationService] Successfully wrote Force True SOC");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to write Force True SOC");
            throw;
        }
    }

    public async Task WriteFactoryResetAsync(byte resetMask)
    {
        // Only the single values 0x01, 0x02 and 0x04 pass. A combined value such as 0x03, or 0x00,
        // is rejected before any session or security traffic, and outside the try block, so it is
        // not logged.
        if (resetMask != 0x01 && resetMask != 0x02 && resetMask != 0x04)
        {
            throw new ArgumentOutOfRangeException(nameof(resetMask),
                $"Invalid EV factory reset mask: 0x{resetMask:X2}. Valid values are 0x01 (Level 1), 0x02 (Level 2), or 0x04 (Full).");
        }

        try
        {
            _logger.LogInformation("[UdsCalibrationService] Writing Factory Reset (DID 0x{Did:X4}) mask=0x{Mask:X2}",
                DID_FACTORY_RESET, resetMask);

            await EnsureExtendedSessionAsync();
            // Factory reset uses the 0x05/0x06 pair, like the SOC limits and Force True SOC
            // writes.
            await PerformSecurityAccessAsync(SECURITY_LEVEL_EOL_SEED, SECURITY_LEVEL_EOL_KEY);

            var data = new byte[] { resetMask };
            var response = await _udsClient.WriteDidAsync(DID_FACTORY_RESET, data);
            ValidateWriteResponse(response, DID_FACTORY_RESET);

            _logger.LogInformation("[UdsCalibrationService] Successfully sent Factory Reset command");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UdsCalibrationService] Failed to write Factory Reset");
            throw;
        }
    }

    // ── HELPERS ───────────────────────────────────────────────────────────

    private async Task EnsureExtendedSessionAsync()
    {
        // When configuration reports session 0x03, no request is sent and the ECU is assumed to be
        // in that session already. Any other value, or no value, sends a ChangeSessionAsync
        // request on every operation.
        if (_config.ExtendedDiagnosticSession.HasValue && _config.ExtendedDiagnosticSession.Value == SESSION_EXTENDED)
        {
            _logger.LogDebug("[UdsCalibrationService] Extended session already configured");
        }
        else
        {
            _logger.LogInformation("[UdsCalibrationService] Entering extended diagnostic session 0x{Session:X2}", SESSION_EXTENDED);
            // A false result from the client becomes an exception, so no DID access is attempted
            // when the session change fails.
            if (!await _udsClient.ChangeSessionAsync(SESSION_EXTENDED))
            {
                throw new InvalidOperationException("Failed to enter extended diagnostic session");
            }
            _logger.LogInformation("[UdsCalibrationService] Extended session established");
        }
    }

    private async Task PerformSecurityAccessAsync(byte seedLevel, byte keyLevel)
    {
        try
        {
            _logger.LogInformation("[UdsCalibrationService] Starting security access (seed level=0x{SeedLevel:X2}, key level=0x{KeyLevel:X2})", seedLevel, keyLevel);

            // Step 1: Request seed from ECU
            var seed = await _udsClient.RequestSecurityAccessSeedAsync(seedLevel);
            // Exactly four seed bytes are required. A null seed is reported as 0 bytes in the
            // message.
            if (seed == null || seed.Length != 4)
            {
                throw new InvalidOperationException($"Invalid seed: expected 4 bytes, got {seed?.Length ?? 0} bytes");
            }

            // Only the seed is logged in hex. The computed key is not.
            _logger.LogInformation("[UdsCalibrationService] Received 4-byte seed: {SeedHex}", UdsTrace.FormatHex(seed));

            // Step 2: Compute key from seed
            var key = UdsClient.ComputeSecurityKey(seed, keyLevel);
            _logger.LogInformation("[UdsCalibrationService] Computed 4-byte key");

            // Step 3: Send key to ECU
            if (!await _udsClient.SendSecurityAccessKeyAsync(keyLevel, key))
            {
                // A rejected key throws, which aborts the calling read or write before any DID
                // request is sent.
                throw new InvalidOperationException("Security access denied");
            }

            _logger.LogInformation("[UdsCalibrationService] Security access granted");
        }
        catch (Exception ex)
        {
            // The failure is logged here and again in the catch block of the public method, so one
            // failure produces two error entries.
            _logger.LogError(ex, "[UdsCalibrationService] Security access failed");
            throw;
        }
    }

    private byte[] StripReadResponseHeader(byte[] response, ushort expectedDid)
    {
        // 0x62 is the UDS positive response to ReadDataByIdentifier (request 0x22 plus 0x40). A
        // negative or truncated reply throws, with its hex dump in the message.
        if (response.Length < 3 || response[0] != 0x62)
        {
            throw new InvalidOperationException($"Invalid read response: expected 0x62 header, got {UdsTrace.FormatHex(response)}");
        }

        // The DID is big-endian in bytes 1–2, so a reply starting 62 40 80 gives 0x4080.
        var responseDid = (ushort)((response[1] << 8) | response[2]);
        if (responseDid != expectedDid)
        {
            throw new InvalidOperationException($"DID mismatch: expected 0x{expectedDid:X4}, got 0x{responseDid:X4}");
        }

        // A reply of exactly three bytes yields an empty array, which the length check of each
        // caller then rejects.
        var data = new byte[response.Length - 3];
        Array.Copy(response, 3, data, 0, data.Length);
        return data;
    }

    private void ValidateWriteResponse(byte[] response, ushort expectedDid)
    {
        // 0x6E is the positive response to WriteDataByIdentifier (0x2E plus 0x40). Any bytes after
        // the echoed DID are ignored.
        if (response.Length < 3 || response[0] != 0x6E)
        {
            throw new InvalidOperationException($"Invalid write response: expected 0x6E header, got {UdsTrace.FormatHex(response)}");
        }

        var responseDid = (ushort)((response[1] << 8) | response[2]);
        if (responseDid != expectedDid)
        {
            throw new InvalidOperationException($"Write DID mismatch: expected 0x{expectedDid:X4}, got 0x{responseDid:X4}");
        }
    }

    private static ushort ReadU16BigEndian(byte[] data, int offset)
    {
        // Example: bytes 0F A0 give 0x0FA0, which is 4000.
        return (ushort)((data[offset] << 8) | data[offset + 1]);
    }

    private static void WriteU16BigEndian(byte[] data, int offset, ushort value)
    {
        // Example: 4000 (0x0FA0) is stored as 0F and then A0.
        data[offset] = (byte)(value >> 8);
        data[offset + 1] = (byte)(value & 0xFF);
    }

    private static float ReadF32BigEndian(byte[] data, int offset)
    {
        // The bytes are copied into a new array so that the reversal below leaves the caller's
        // buffer untouched.
        var bytes = new byte[]
        {
            data[offset],
            data[offset + 1],
            data[offset + 2],
            data[offset + 3]
        };
        // BitConverter uses the machine's byte order. Reversing turns wire bytes 42 C8 00 00 into
        // 00 00 C8 42, which decodes to 100.0 on a little-endian machine.
        Array.Reverse(bytes);
        return BitConverter.ToSingle(bytes, 0);
    }

    private static void WriteF32BigEndian(byte[] data, int offset, float value)
    {
        // This is the inverse of ReadF32BigEndian: 10.0f is written as 41 20 00 00 starting at
        // data[offset].
        var bytes = BitConverter.GetBytes(value);
        Array.Reverse(bytes);
        Buffer.BlockCopy(bytes, 0, data, offset, 4);
    }

    public void Dispose()
    {
    }
}
