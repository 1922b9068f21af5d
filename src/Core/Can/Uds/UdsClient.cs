using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Peak.Can.IsoTp;
using Peak.Can.Uds;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// UDS/ISO-TP client wrapper around PEAK's PCAN-UDS.dll (uds_2013 API).
/// Provides raw UDS diagnostics services (DID read/write, etc.)
/// layered on top of an existing ISO-TP CAN channel.
/// </summary>
public class UdsClient : IDisposable
{
    private readonly UdsConfig _config;
    private readonly PcanConnectionSettings _pcan;
    private readonly ILogger<UdsClient> _logger;
    private readonly SemaphoreSlim _busLock = new(1, 1); // Serialize UDS transactions on the bus
    private bool _isInitialized;

    private cantp_handle Channel => (cantp_handle)_pcan.Channel;

    public UdsClient(UdsConfig config, PcanConnectionSettings pcan, ILogger<UdsClient> logger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _pcan = pcan ?? throw new ArgumentNullException(nameof(pcan));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task InitializeAsync()
    {
        // A second call is a no-op, but two concurrent first calls are not guarded, and both can
        // reach Initialize_2013.
        if (_isInitialized) return;

        await Task.Run(() =>
        {
            _logger.LogInformation("UDS: Initializing channel 0x{Channel:X2} at baud rate 0x{Baud:X4}",
                _pcan.Channel, _pcan.BaudRate);

            var channel = Channel;
            var status = UDSApi.Initialize_2013(
                channel,
                (cantp_baudrate)_pcan.BaudRate);

            if (status != uds_status.PUDS_STATUS_OK)
            {
                var errorText = GetErrorText(status);
                _logger.LogError("UDS: Initialize failed - status=0x{Status:X8} ({Description})", (uint)status, errorText);
                throw new InvalidOperationException($"UDS_Initialize_2013 failed: {errorText}");
            }

            // Set up default timeouts and message parameters
            // Timeout parameters must be passed as uint (4 bytes)
            status = SetTimeout(channel, uds_parameter.PUDS_PARAMETER_TIMEOUT_REQUEST, _config.RequestTimeoutMs);
            // Parameter failures only log. The channel stays initialized with whatever PEAK
            // defaults are in effect.
            if (status != uds_status.PUDS_STATUS_OK)
                _logger.LogWarning("UDS: Failed to set request timeout - {Description}", GetErrorText(status));

            status = SetTimeout(channel, uds_parameter.PUDS_PARAMETER_TIMEOUT_RESPONSE, _config.ResponseTimeoutMs);
            if (status != uds_status.PUDS_STATUS_OK)
                _logger.LogWarning("UDS: Failed to set response timeout - {Description}", GetErrorText(status));

            // Block size and separation time are byte values (1 byte each)
            status = SetByteParameter(channel, uds_parameter.PUDS_PARAMETER_BLOCK_SIZE, _config.BlockSize);
            if (status != uds_status.PUDS_STATUS_OK)
                _logger.LogWarning("UDS: Failed to set block size - {Description}", GetErrorText(status));

            status = SetByteParameter(channel, uds_parameter.PUDS_PARAMETER_SEPARATION_TIME, _config.SeparationTimeMs);
            if (status != uds_status.PUDS_STATUS_OK)
                _logger.LogWarning("UDS: Failed to set separation time - {Description}", GetErrorText(status));

            // The flag is set before the session change below, because ChangeSessionAsync refuses
            // to run while the client is uninitialized.
            _isInitialized = true;
            _logger.LogInformation(
                "UDS: Initialized successfully (req timeout={ReqMs}ms, resp timeout={RespMs}ms, BS={BlockSize}, STmin={SeparationTimeMs}ms, src=0x{Source:X2} tgt=0x{Target:X2} " +
                "TX CAN=0x{TxCanId:X3} RX CAN=0x{RxCanId:X3})",
                _config.RequestTimeoutMs,
                _config.ResponseTimeoutMs,
                _config.BlockSize,
                _config.SeparationTimeMs,
                _config.SourceAddress,
                _config.TargetAddress,
                UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress),
                UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress));
        });

        // Enter extended diagnostic session if configured
        if (_config.ExtendedDiagnosticSession.HasValue)
        {
            var sessionChanged = await ChangeSessionAsync(_config.ExtendedDiagnosticSession.Value);
            // If the configured session is refused, the channel is uninitialized before this
            // method throws, so a retry initializes again.
            if (!sessionChanged)
            {
                await UninitializeAsync();
                throw new InvalidOperationException($"UDS: Failed to enter diagnostic session 0x{_config.ExtendedDiagnosticSession.Value:X2}");
            }

            _logger.LogInformation("UDS: Changed to diagnostic session 0x{Session:X2}",
                _config.ExtendedDiagnosticSession.Value);
        }
    }

    public async Task UninitializeAsync()
    {
        if (!_isInitialized) return;

        // Return to default session before uninitializing
        try
        {
            // Session 0x01 is requested so the controller leaves any extended session before the
            // channel closes. A refusal returns false and is ignored here, and only exceptions are
            // logged.
            await ChangeSessionAsync(0x01); // Default session
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UDS: Failed to return to default session before uninit");
        }

        await Task.Run(() =>
        {
            _logger.LogInformation("UDS: Uninitializing channel 0x{Channel:X2}", _pcan.Channel);

            // The flag is cleared even when Uninitialize_2013 reports an error, so a later
            // InitializeAsync will try Initialize_2013 again.
            var status = UDSApi.Uninitialize_2013(Channel); // Uninit takes only channel parameter
            if (status != uds_status.PUDS_STATUS_OK)
            {
                var errorText = GetErrorText(status);
                _logger.LogWarning("UDS: Uninitialize warning - status=0x{Status:X8} ({Description})",
                    (uint)status, errorText);
                // Continue with cleanup even if uninit fails
            }

            _isInitialized = false;
            _logger.LogInformation("UDS: Uninitialized");
        });
    }

    /// <summary>
    /// Change to a specific diagnostic session (e.g., extended session 0x03).
    /// Returns true if the session change succeeded.
    /// </summary>
    public async Task<bool> ChangeSessionAsync(byte sessionType)
    {
        var (success, _) = await ChangeSessionWithModeAsync(sessionType);
        return success;
    }

    /// <summary>
    /// Change to a specific diagnostic session and return detailed information.
    /// Returns: Tuple (success, ecuMode) where:
    /// - success: indicates if session change succeeded
    /// - ecuMode: the third byte of the positive response, if present
    /// </summary>
    public async Task<(bool success, byte? ecuMode)> ChangeSessionWithModeAsync(byte sessionType)
    {
        // Every single-request service holds this lock for its whole send-and-wait, so only one
        // request/response pair is ever outstanding on the channel.
        await _busLock.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
            // Initialization is checked inside the lock, so it is consistent with any concurrent
            // UninitializeAsync, which itself goes through ChangeSessionAsync.
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            var channel = Channel;
            var config = CreateRequestConfig();

            var svcSessionType = (UDSApi.uds_svc_param_dsc)sessionType;
            var physReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var physResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: DiagnosticSessionControl - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) session=0x{Session:X2}",
                physReq, physResp, sessionType);

            var status = UDSApi.SvcDiagnosticSessionControl_2013(
                channel,
                config,
                out var message,
                svcSessionType);

            if (status != uds_status.PUDS_STATUS_OK)
            {
                var errorText = GetErrorText(status);
                _logger.LogError("UDS: SvcDiagnosticSessionControl_2013 failed - status=0x{Status:X8} ({Description})",
                    (uint)status, errorText);
                return (false, default(byte?));
            }

            // responseMsg is pre-initialized so that the outer finally path compiles even though
            // the wait assigns it through an out parameter.
            var responseMsg = default(uds_msg);
            try
            {
                var waitStatus = UDSApi.WaitForService_2013(
                    channel,
                    ref message,
                    out responseMsg,
                    out var requestConfirmation);

                try
                {
                    if (waitStatus != uds_status.PUDS_STATUS_OK)
                    {
                        var errorText = GetErrorText(waitStatus);
                        _logger.LogError("UDS RX: WaitForService_2013 (session) failed - status=0x{Status:X8} ({Description})",
                            (uint)waitStatus, errorText);
                        return (false, default(byte?));
                    }

                    var responseData = ExtractResponseData(responseMsg);

                    // Log every positive response so session confirmation is visible.
                    _logger.LogInformation(
                        "UDS RX OK: session response=[{ResponseHex}] len={Length}",
                        UdsTrace.FormatHex(responseData),
                        responseData.Length);

                    // Positive response: 50 03 (and optionally the ECU mode byte). Success iff byte[0]==0x50 and byte[1]==sessionType.
                    var success = responseData.Length >= 2 && responseData[0] == 0x50 && responseData[1] == sessionType;
                    // The third byte is reported only on success. A two-byte 50 xx reply gives
                    // success with a null ECU mode.
                    byte? ecuMode = success && responseData.Length >= 3 ? responseData[2] : default(byte?);
                    return (success, ecuMode);
                }
                finally
                {
                    // Free response and request confirmation
                    UDSApi.MsgFree_2013(ref responseMsg);
                    // The response and the request confirmation are both freed in every path,
                    // including the early false return. Only the request message is freed by the
                    // outer finally.
                    UDSApi.MsgFree_2013(ref requestConfirmation);
                }
            }
            finally
            {
                // Free original message
                UDSApi.MsgFree_2013(ref message);
            }
            });
        }
        finally
        {
            _busLock.Release();
        }
    }

    /// <summary>
    /// Request security access seed for a specific security access level.
    /// Returns the seed bytes as a byte array if successful; throws if security access failed.
    /// 
    /// Security Access Levels:
    /// - 0x01: Request seed for standard server access (security level)
    /// - 0x03: Request seed for programming server access (firmware update)
    /// - 0x11: Request seed for programming server access (alternative)
    /// - Other odd levels: Can be used for manufacturer-specific access levels
    /// 
    /// Note: Security access levels must be negotiated - first request seed, then compute key using seed,
    /// then send key with matching even level using SendSecurityAccessKey.
    /// </summary>
    public async Task<byte[]> RequestSecurityAccessSeedAsync(byte level)
    {
        await _busLock.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            // Validate security level (odd levels are request levels: 0x01, 0x03, 0x11, etc.)
            if (level % 2 == 0)
                throw new ArgumentException("Security access level must be odd (0x01, 0x03, etc.)", nameof(level));

            var channel = Channel;
            var config = CreateRequestConfig();

            var seedPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var seedPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: SecurityAccess RequestSeed - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) level=0x{Level:X2}",
                seedPhysReq, seedPhysResp, level);

            // Call SvcSecurityAccess_2013 without key data to request seed
            var status = UDSApi.SvcSecurityAccess_2013(
                channel,
                config,
                out var message,
                level);

            if (status != uds_status.PUDS_STATUS_OK)
            {
                var errorText = GetErrorText(status);
                _logger.LogError("UDS: SvcSecurityAccess_2013 (seed) failed - status=0x{Status:X8} ({Description})",
                    (uint)status, errorText);
                throw new InvalidOperationException($"SvcSecurityAccess_2013 (seed) failed: {errorText}");
            }

            try
            {
                // Wait for response
                var waitStatus = UDSApi.WaitForService_2013(
                    channel,
                    ref message,
                    out var responseMsg,
                    out var requestConfirmation);

                try
                {
                    if (waitStatus != uds_status.PUDS_STATUS_OK)
                    {
                        var errorText = GetErrorText(waitStatus);
                        _logger.LogError("UDS RX: WaitForService_2013 (seed) failed - status=0x{Status:X8} ({Description})",
                            (uint)waitStatus, errorText);
                        throw new InvalidOperationException($"WaitForService_2013 (seed) failed: {errorText}");
                    }

                    // Extract response data
                    var responseData = ExtractResponseData(responseMsg);

                    _logger.LogInformation(
                        "UDS RX OK: seed response=[{ResponseHex}] len={Length}",
                        UdsTrace.FormatHex(responseData),
                        responseData.Length);

                    // Security access seed response: 67 <level> <seed...>
                    if (responseData.Length < 2 || responseData[0] != 0x67 || responseData[1] != level)
                    {
                        // Check for negative response
                        if (responseData.Length >= 3 && responseData[0] == 0x7F)
                        {
                            _logger.LogError("UDS: Negative response for security access seed - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                                responseData[1], responseData[2]);
                            throw new InvalidOperationException($"Security access seed rejected: NRC=0x{responseData[2]:X2}");
                        }

                        throw new InvalidOperationException($"Invalid security access seed response: expected 0x67 0x{level:X2}, got {UdsTrace.FormatHex(responseData)}");
                    }

                    // Extract seed bytes (everything after 67 <level>)
                    var seed = new byte[responseData.Length - 2];
                    Array.Copy(responseData, 2, seed, 0, seed.Length);

                    _logger.LogInformation("UDS: Received {Length}-byte seed for level 0x{Level:X2}",
                        seed.Length, level);

                    return seed;
                }
                finally
                {
                    UDSApi.MsgFree_2013(ref responseMsg);
                    UDSApi.MsgFree_2013(ref requestConfirmation);
                }
            }
            finally
            {
                UDSApi.MsgFree_2013(ref message);
            }
            });
        }
        finally
        {
            _busLock.Release();
        }
    }

    /// <summary>
    /// Send security access key for a specific security access level.
    /// This completes the security access negotiation after requesting a seed.
    /// Returns true if security access is granted, false otherwise.
    /// 
    /// Security Access Send Key Levels:
    /// - 0x02: Send key for standard server access (corresponds to 0x01 seed request)
    /// - 0x04: Send key for programming server access (corresponds to 0x03 seed request)
    /// - 0x12: Send key for programming server access (corresponds to 0x11 seed request)
    /// - Other even levels: Corresponding send key levels for manufacturer-specific access
    /// </summary>
    public async Task<bool> SendSecurityAccessKeyAsync(byte level, byte[] key)
    {
        await _busLock.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            // Validate security level (even levels are send key levels: 0x02, 0x04, 0x12, etc.)
            if (level % 2 != 0)
                throw new ArgumentException("Security access key level must be even (0x02, 0x04, etc.)", nameof(level));

            // An empty key is rejected here, before anything is sent on the bus.
            if (key == null || key.Length == 0)
                throw new ArgumentNullException(nameof(key), "Key cannot be null or empty");

            var channel = Channel;
            var config = CreateRequestConfig();

            var keyPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var keyPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: SecurityAccess SendKey - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) level=0x{Level:X2} key=[{KeyHex}]",
                keyPhysReq, keyPhysResp, level, UdsTrace.FormatHex(key));

            // Call SvcSecurityAccess_2013 with key data
            var status = UDSApi.SvcSecurityAccess_2013(
                channel,
                config,
                out var message,
                level,
                key,
                (uint)key.Length);

            if (status != uds_status.PUDS_STATUS_OK)
            {
                var errorText = GetErrorText(status);
                _logger.LogError("UDS: SvcSecurityAccess_2013 (key) failed - status=0x{Status:X8} ({Description})",
                    (uint)status, errorText);
                throw new InvalidOperationException($"SvcSecurityAccess_2013 (key) failed: {errorText}");
            }

            try
            {
                // Wait for response
                var waitStatus = UDSApi.WaitForService_2013(
                    channel,
                    ref message,
                    out var responseMsg,
                    out var requestConfirmation);

                try
                {
                    if (waitStatus != uds_status.PUDS_STATUS_OK)
                    {
                        var errorText = GetErrorText(waitStatus);
                        _logger.LogError("UDS RX: WaitForService_2013 (key) failed - status=0x{Status:X8} ({Description})",
                            (uint)waitStatus, errorText);
                        throw new InvalidOperationException($"WaitForService_2013 (key) failed: {errorText}");
                    }

                    // Extract response data
                    var responseData = ExtractResponseData(responseMsg);

                    _logger.LogInformation(
                        "UDS RX OK: key response=[{ResponseHex}] len={Length}",
                        UdsTrace.FormatHex(responseData),
                        responseData.Length);

                    // Positive response: 67 <level>
                    if (responseData.Length >= 2 && responseData[0] == 0x67 && responseData[1] == level)
                    {
                        _logger.LogInformation("UDS: Security access granted for level 0x{Level:X2}", level);
                        return true;
                    }

                    // Check for negative response
                    if (responseData.Length >= 3 && responseData[0] == 0x7F)
                    {
                        _logger.LogError("UDS: Security access denied - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                            responseData[1], responseData[2]);
                        throw new InvalidOperationException($"Security access denied: NRC=0x{responseData[2]:X2}");
                    }

                    _logger.LogError("UDS: Unexpected security access response: {Response}",
                        UdsTrace.FormatHex(responseData));
                    return false;
                }
                finally
                {
                    UDSApi.MsgFree_2013(ref responseMsg);
                    UDSApi.MsgFree_2013(ref requestConfirmation);
                }
            }
            finally
            {
                UDSApi.MsgFree_2013(ref message);
            }
            });
        }
        finally
        {
            _busLock.Release();
        }
    }

    /// <summary>
    /// XOR-based security algorithm for generating security keys from seeds.
    /// Each key byte is the seed byte XORed with (0xAA + sub-function + byte index).
    /// </summary>
    /// <param name="seed">The seed bytes received from the ECU</param>
    /// <param name="sendKeySubFunction">The sub-function from the send key request (e.g., 0x02, 0x04)</param>
    /// <returns>Computed security key as byte array</returns>
    public static byte[] ComputeSecurityKey(byte[] seed, byte sendKeySubFunction)
    {
        if (seed == null)
            throw new ArgumentNullException(nameof(seed));
        // The key loop indexes exactly four bytes, so any other seed length is rejected here
        // rather than reading past the seed or ignoring its tail.
        if (seed.Length != 4)
            throw new ArgumentException("Seed must be exactly 4 bytes", nameof(seed));
        if (sendKeySubFunction % 2 != 0)
            throw new ArgumentException("Send key sub-function must be even (0x02, 0x04, etc.)", nameof(sendKeySubFunction));

        var key = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            // In C# "+" binds tighter than "^", so this is seed[i] ^ (0xAA + sub-function + i),
            // not (seed[i] ^ 0xAA) + sub-function + i. With sub-function 0x02 the masks for i =
            // 0..3 are 0xAC, 0xAD, 0xAE, 0xAF. The sum can pass 0xFF, but the byte cast keeps only
            // the low 8 bits. For example, 0xAA + 0xFE + 3 = 0x1AB XORs with the mask 0xAB.
            key[i] = (byte)(seed[i] ^ 0xAA + sendKeySubFunction + (byte)i);
        }
        
        return key;
    }

    /// <summary>
    /// Read a single DID via SvcReadDataByIdentifier_2013.
    /// Returns full positive response including SID+DID (0x62) and data bytes.
    /// </summary>
    public async Task<byte[]> ReadDidAsync(ushort did)
    {
        // Convenience wrapper around the multi-DID API with a single element.
        return await ReadDidsAsync(new[] { did });
    }

    /// <summary>
    /// Read multiple DIDs via SvcReadDataByIdentifier_2013.
    /// Returns full positive response including SID+DID (0x62) and data bytes.
    /// Uses the PEAK uds_2013 API directly (no custom marshalling).
    /// </summary>
    public async Task<byte[]> ReadDidsAsync(IEnumerable<ushort> dids)
    {
        await _busLock.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                if (!_isInitialized)
                    throw new InvalidOperationException("UDS client not initialized");

                var didList = dids.ToList();
                var channel = Channel;
                var config = CreateRequestConfig();

                // Convert DIDs to the enum type expected by the API
                var svcDidList = didList
                    .Select(d => (UDSApi.uds_svc_param_di)d)
                    .ToArray();

                var readPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
                var readPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
                _logger.LogInformation(
                    "UDS TX: Using SvcReadDataByIdentifier_2013 - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) src=0x{Source:X2} tgt=0x{Target:X2} DIDs=[{DidList}]",
                    readPhysReq,
                    readPhysResp,
                    _config.SourceAddress,
                    _config.TargetAddress,
                    string.Join(" ", didList.Select(d => $"0x{d:X4}")));

                var status = UDSApi.SvcReadDataByIdentifier_2013(
                    channel,
                    config,
                    out var message,
                    svcDidList,
                    (uint)svcDidList.Length);

                if (status != uds_status.PUDS_STATUS_OK)
                {
                    var errorText = GetErrorText(status);
                    _logger.LogError("UDS: SvcReadDataByIdentifier_2013 failed - status=0x{Status:X8} ({Description})",
                        (uint)status, errorText);
                    throw new InvalidOperationException($"SvcReadDataByIdentifier_2013 failed: {errorText}");
                }

                try
                {
                    // Wait for the response
                    var waitStatus = UDSApi.WaitForService_2013(
                        channel,
                        ref message,
                        out var responseMsg,
                        out var requestConfirmation);

                    try
                    {
                        var responseData = ExtractResponseData(responseMsg);

                        // PEAK may report a non-zero status even though the positive response
                        // is complete. A full 0x62 payload is proof the read succeeded.
                        var recoveredFromPeakStatus = false;

                        if (waitStatus != uds_status.PUDS_STATUS_OK)
                        {
                            // If the PEAK status is non-zero, the payload is used only when it is
                            // a complete positive 0x62 response for every requested DID. Any other
                            // content still throws with the PEAK error text.
                            if (UdsReadResponseValidator.IsCompletePositiveReadResponse(responseData, didList))
                            {
                                recoveredFromPeakStatus = true;
                                _logger.LogWarning(
                                    "UDS RX: PEAK WaitForService_2013 returned 0x{Status:X8} but positive $22 response is complete ({Length} bytes) — using payload",
                                    (uint)waitStatus,
                                    responseData.Length);
                            }
                            else
                            {
                                var errorText = GetErrorText(waitStatus);
                                _logger.LogError("UDS RX: WaitForService_2013 failed - status=0x{Status:X8} ({Description})",
                                    (uint)waitStatus, errorText);
                                throw new InvalidOperationException($"WaitForService_2013 failed: {errorText}");
                            }
                        }

                        // The "(recovered)" variant marks reads that were accepted despite a
                        // non-OK wait status, so those reads can be told apart in the logs.
                        _logger.LogInformation(
                            recoveredFromPeakStatus ? "UDS RX OK (recovered): CAN=0x{RxCanId:X3} response=[{ResponseHex}] len={Length}" : "UDS RX OK: CAN=0x{RxCanId:X3} response=[{ResponseHex}] len={Length}",
                            readPhysResp,
                            UdsTrace.FormatHex(responseData),
                            responseData.Length);

                        // Only non-OK wait statuses are screened here. A 7F negative response
                        // arriving with an OK status is returned to the caller unchanged, and
                        // callers must check byte 0.
                        return responseData;
                    }
                    finally
                    {
                        // Free response and request confirmation
                        UDSApi.MsgFree_2013(ref responseMsg);
                        UDSApi.MsgFree_2013(ref requestConfirmation);
                    }
                }
                finally
                {
                    // Free original message
                    UDSApi.MsgFree_2013(ref message);
                }
            });
        }
        finally
        {
            _busLock.Release();
        }
    }

    /// <summary>
    /// Write a single DID via SvcWriteDataByIdentifier_2013.
    /// Data should contain only the value bytes (the DID is encoded in the SID 2E; minimum 1 data byte).
    /// </summary>
    public async Task<byte[]> WriteDidAsync(ushort did, byte[] data)
    {
        await _busLock.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                if (!_isInitialized)
                    throw new InvalidOperationException("UDS client not initialized");

                // An empty data array passes this check and is sent as is.
                if (data == null)
                    throw new ArgumentNullException(nameof(data));

                var channel = Channel;
                var config = CreateRequestConfig();

                var wrPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
                var wrPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);

                _logger.LogInformation(
                    "UDS TX: Using SvcWriteDataByIdentifier_2013 - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) DID=0x{Did:X4} data=[{DataHex}] len={Length}",
                    wrPhysReq,
                    wrPhysResp,
                    did,
                    UdsTrace.FormatHex(data),
                    data.Length);

                var status = UDSApi.SvcWriteDataByIdentifier_2013(
                    channel,
                    config,
                    out var message,
                    (UDSApi.uds_svc_param_di)did,
                    data,
                    (uint)data.Length);

                if (status != uds_status.PUDS_STATUS_OK)
                {
                    var errorText = GetErrorText(status);
                    _logger.LogError("UDS: SvcWriteDataByIdentifier_2013 failed - status=0x{Status:X8} ({Description})",
                        (uint)status, errorText);
                    throw new InvalidOperationException($"SvcWriteDataByIdentifier_2013 failed: {errorText}");
                }

                try
                {
                    // Wait for the response
                    var waitStatus = UDSApi.WaitForService_2013(
                        channel,
                        ref message,
                        out var responseMsg,
                        out var requestConfirmation);

                    try
                    {
                        if (waitStatus != uds_status.PUDS_STATUS_OK)
                        {
                            var errorText = GetErrorText(waitStatus);
                            _logger.LogError("UDS RX: WaitForService_2013 (write) failed - status=0x{Status:X8} ({Description})",
                                (uint)waitStatus, errorText);
                            throw new InvalidOperationException($"WaitForService_2013 (write) failed: {errorText}");
                        }

                        var responseData = ExtractResponseData(responseMsg);

                        _logger.LogInformation(
                            "UDS RX OK: write response=[{ResponseHex}] len={Length}",
                            UdsTrace.FormatHex(responseData),
                            responseData.Length);

                        // Positive response: 6E <DID high> <DID low> (no data)
                        if (responseData.Length >= 3 && responseData[0] == 0x6E)
                        {
                            // The echoed DID is big-endian. For example, 6E 40 8D gives 0x408D.
                            var responseDid = (ushort)((responseData[1] << 8) | responseData[2]);
                            if (responseDid == did)
                            {
                                _logger.LogInformation("UDS: Successfully wrote DID 0x{Did:X4}", did);
                                return responseData;
                            }
                            else
                            {
                                _logger.LogWarning("UDS: Write response DID mismatch - expected 0x{Expected:X4}, got 0x{Actual:X4}",
                                    did, responseDid);
                            }
                        }

                        // Check for negative response
                        if (responseData.Length >= 3 && responseData[0] == 0x7F)
                        {
                            _logger.LogError("UDS: Negative response for write DID 0x{Did:X4} - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                                did, responseData[1], responseData[2]);
                            throw new InvalidOperationException($"Write DID 0x{did:X4} rejected: NRC=0x{responseData[2]:X2}");
                        }

                        throw new InvalidOperationException($"Unexpected write response for DID 0x{did:X4}: {UdsTrace.FormatHex(responseData)}");
                    }
                    finally
                    {
                        UDSApi.MsgFree_2013(ref responseMsg);
                        UDSApi.MsgFree_2013(ref requestConfirmation);
                    }
                }
                finally
                {
                    UDSApi.MsgFree_2013(ref message);
                }
            });
        }
        finally
        {
            _busLock.Release();
        }
    }

    // Helper to create a default request message configuration for 11-bit physical addressing
    private static uds_msgconfig CreateRequestConfig(UdsConfig config)
    {
        // Every request uses 11-bit normal physical addressing between the configured source and
        // target, so the CAN IDs follow from TargetAddress alone.
        return new uds_msgconfig
        {
            type = uds_msgtype.PUDS_MSGTYPE_USDT, // Unacknowledged segmented across-bus
            nai = new uds_netaddrinfo
            {
                protocol = uds_msgprotocol.PUDS_MSGPROTOCOL_ISO_15765_2_11B_NORMAL,
                target_type = cantp_isotp_addressing.PCANTP_ISOTP_ADDRESSING_PHYSICAL,
                source_addr = config.SourceAddress,
                target_addr = config.TargetAddress,
                extension_addr = 0x00
            },
            can_msgtype = cantp_can_msgtype.PCANTP_CAN_MSGTYPE_STANDARD,
            can_tx_dlc = 8
        };
    }

    private uds_msgconfig CreateRequestConfig()
    {
        return CreateRequestConfig(_config);
    }

    // Extract response data from uds_msg structure
    private byte[] ExtractResponseData(uds_msg message)
    {
        try
        {
            var cantpMsg = message.msg;
            // Any missing buffer, zero length or marshalling error gives an empty array. Callers'
            // length checks then treat that as an invalid response rather than crashing.
            if (cantpMsg.Msgdata != IntPtr.Zero)
            {
                var isotpData = cantpMsg.Msgdata_isotp_Copy;

                if (isotpData.length > 0 && isotpData.data != IntPtr.Zero)
                {
                    var data = new byte[isotpData.length];
                    // The length is a uint from the native struct. Casting it to int assumes the
                    // response is far below 2 GB, which holds for ISO-TP payloads.
                    Marshal.Copy(isotpData.data, data, 0, (int)isotpData.length);
                    return data;
                }
            }

            return Array.Empty<byte>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract response data from uds_msg");
            return Array.Empty<byte>();
        }
    }

    private string GetErrorText(uds_status status)
    {
        var errorBuffer = new StringBuilder(256);
        UDSApi.GetErrorText_2013(status, 0x09, errorBuffer, (uint)errorBuffer.Capacity);
        return errorBuffer.ToString();
    }

    private static bool IsPeakStatusOk(uds_status status)
    {
        // This accepts statuses that PEAK counts as OK even when they are non-zero, unlike the
        // direct comparisons with PUDS_STATUS_OK in the other services.
        return UDSApi.StatusIsOk_2013(status, uds_status.PUDS_STATUS_OK);
    }

    // Helper to set timeout parameters (accepts 4-byte uint IntPtr)
    private uds_status SetTimeout(cantp_handle channel, uds_parameter parameter, uint timeoutMs)
    {
        // The unmanaged buffer lives only for the SetValue_2013 call and is freed in every path.
        var ptr = Marshal.AllocHGlobal(4);
        try
        {
            // The uint is reinterpreted as int only to write its 4 bytes. Values above
            // int.MaxValue keep the same bit pattern.
            Marshal.WriteInt32(ptr, (int)timeoutMs);
            return UDSApi.SetValue_2013(channel, parameter, ptr, 4);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    // Helper to set byte parameters (block size, separation time)
    private uds_status SetByteParameter(cantp_handle channel, uds_parameter parameter, byte value)
    {
        var ptr = Marshal.AllocHGlobal(1);
        try
        {
            Marshal.WriteByte(ptr, value);
            return UDSApi.SetValue_2013(channel, parameter, ptr, 1);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Send raw UDS request and return response.
    /// Used for arbitrary SID payloads where the caller constructs the request.
    /// </summary>
    public async Task<byte[]> SendRawUdsRequestAsync(byte[] payload)
    {
        await _busLock.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                if (!_isInitialized)
                    throw new InvalidOperationException("UDS client not initialized");

                if (payload == null || payload.Length == 0)
                    throw new ArgumentNullException(nameof(payload), "Payload cannot be null or empty");

                var channel = Channel;
                var config = CreateRequestConfig();

                var rawPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
                var rawPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
                _logger.LogInformation(
                    "UDS TX: Raw request - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) payload=[{Payload}]",
                    rawPhysReq,
                    rawPhysResp,
                    UdsTrace.FormatHex(payload));

                // Allocate UDS message
                var status = UDSApi.MsgAlloc_2013(out var message, config, (uint)payload.Length);
                
                // The status may be non-zero and still count as OK; continue in that case.
                if (!IsPeakStatusOk(status))
                {
                    var errorText = GetErrorText(status);
                    _logger.LogError("UDS: MsgAlloc_2013 failed - status=0x{Status:X8} ({Description})",
                        (uint)status, errorText);
                    throw new InvalidOperationException($"MsgAlloc_2013 failed: {errorText}");
                }

                // Log a non-zero status at debug level
                if ((uint)status != 0)
                {
                    _logger.LogDebug("UDS: MsgAlloc_2013 caution - status=0x{Status:X8} ({Description})",
                        (uint)status, GetErrorText(status));
                }

                try
                {
                    // Copy payload into allocated buffer
                    if (message.msg.Msgdata != IntPtr.Zero)
                    {
                        var cantpData = message.msg.Msgdata_isotp_Copy;
                        if (cantpData.data != IntPtr.Zero)
                        {
                            Marshal.Copy(payload, 0, cantpData.data, payload.Length);
                        }
                    }

                    // Send request
                    status = UDSApi.Write_2013(channel, ref message);
                    if (!IsPeakStatusOk(status))
                    {
                        var errorText = GetErrorText(status);
                        _logger.LogError("UDS: Write_2013 failed - status=0x{Status:X8} ({Description})",
                            (uint)status, errorText);
                        throw new InvalidOperationException($"Write_2013 failed: {errorText}");
                    }

                    // Wait for response
                    status = UDSApi.WaitForService_2013(
                        channel,
                        ref message,
                        out var responseMsg,
                        out var requestConfirmation);

                    try
                    {
                        // A 7F negative response with an OK status is returned as data. The
                        // service wrappers parse the NRC themselves.
                        if (!IsPeakStatusOk(status))
                        {
                            var errorText = GetErrorText(status);
                            _logger.LogError("UDS RX: WaitForService_2013 (raw) failed - status=0x{Status:X8} ({Description})",
                                (uint)status, errorText);
                            throw new InvalidOperationException($"WaitForService_2013 (raw) failed: {errorText}");
                        }

                        // Extract response data
                        var responseData = ExtractResponseData(responseMsg);

                        _logger.LogInformation(
                            "UDS RX OK: raw response=[{ResponseHex}] len={Length}",
                            UdsTrace.FormatHex(responseData),
                            responseData.Length);

                        return responseData;
                    }
                    finally
                    {
                        UDSApi.MsgFree_2013(ref responseMsg);
                        UDSApi.MsgFree_2013(ref requestConfirmation);
                    }
                }
                finally
                {
                    // Free request message
                    UDSApi.MsgFree_2013(ref message);
                }
            });
        }
        finally
        {
            _busLock.Release();
        }
    }

    /// <summary>
    /// Start routine via RoutineControl (SID 0x31).
    /// Returns response data. Throws if routine start fails.
    /// </summary>
    public async Task<byte[]> StartRoutineAsync(ushort routineId, byte[]? parameters = null)
    {
        return await Task.Run(() =>
        {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            var channel = Channel;
            var config = CreateRequestConfig();

            var rtnPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var rtnPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: RoutineControl Start - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) routineId=0x{RoutineId:X4} params={Params}",
                rtnPhysReq,
                rtnPhysResp,
                routineId,
                parameters != null ? UdsTrace.FormatHex(parameters) : "none");

            // Build request: SID 0x31 + subFunction 0x01 (start) + routineIdentifier + optional params
            var requestPayload = new byte[4 + (parameters?.Length ?? 0)];
            // RoutineControl start is 31 01 followed by the big-endian routine ID. For example,
            // routine 0x0203 with no parameters is 31 01 02 03.
            requestPayload[0] = 0x31;  // RoutineControl SID
            requestPayload[1] = 0x01;  // Start routine sub-function
            requestPayload[2] = (byte)(routineId >> 8);
            requestPayload[3] = (byte)(routineId & 0xFF);
            if (parameters != null && parameters.Length > 0)
            {
                Array.Copy(parameters, 0, requestPayload, 4, parameters.Length);
            }

            // Send raw request
            var response = SendRawUdsRequestAsync(requestPayload).GetAwaiter().GetResult();

            // Expected positive response: 0x71 0x01 <RID> <data...>
            if (response.Length >= 4 && response[0] == 0x71 && response[1] == 0x01)
            {
                var respRoutineId = (ushort)((response[2] << 8) | response[3]);
                // A positive reply for a different routine ID falls through and ends in the
                // unexpected-response throw.
                if (respRoutineId == routineId)
                {
                    _logger.LogInformation("UDS: Routine 0x{RoutineId:X4} started successfully", routineId);
                    return response;
                }
            }

            // Check for negative response
            if (response.Length >= 3 && response[0] == 0x7F)
            {
                _logger.LogError("UDS: Routine 0x{RoutineId:X4} rejected - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                    routineId, response[1], response[2]);
                throw new InvalidOperationException($"RoutineControl 0x{routineId:X4} rejected: NRC=0x{response[2]:X2}");
            }

            throw new InvalidOperationException($"Unexpected RoutineControl response for 0x{routineId:X4}: {UdsTrace.FormatHex(response)}");
        });
    }

    /// <summary>
    /// RequestDownload (SID 0x34) to initiate transfer of data to ECU.
    /// Returns positive response or throws if rejected.
    /// </summary>
    /// <param name="address">Destination address (e.g., region address from file index)</param>
    /// <param name="size">Total transfer size in bytes</param>
    public async Task<byte[]> RequestDownloadAsync(uint address, uint size)
    {
        return await Task.Run(() =>
        {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            var dlPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var dlPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: RequestDownload - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) address=0x{Address:X8} size={Size}",
                dlPhysReq,
                dlPhysResp,
                address,
                size);

            // Build request: SID 0x34 + dataFormatIdentifier 0x00 + addressAndLengthFormatIdentifier 0x44 (4-byte address/size)
            // 0x34 0x00 0x44 <addr[4]> <size[4]> = 11 bytes
            var requestPayload = new byte[11];
            requestPayload[0] = 0x34;
            requestPayload[1] = 0x00;
            // 0x44 declares 4-byte address and 4-byte size fields, both written big-endian. For
            // example, address 0x08004000 and size 256 give 34 00 44 08 00 40 00 00 00 01 00.
            requestPayload[2] = 0x44;
            requestPayload[3] = (byte)(address >> 24);
            requestPayload[4] = (byte)(address >> 16);
            requestPayload[5] = (byte)(address >> 8);
            requestPayload[6] = (byte)(address & 0xFF);
            requestPayload[7] = (byte)(size >> 24);
            requestPayload[8] = (byte)(size >> 16);
            requestPayload[9] = (byte)(size >> 8);
            requestPayload[10] = (byte)(size & 0xFF);

            // The bus lock is held only for this single request. A download sequence of 0x34, 0x36
            // and 0x37 can therefore interleave with other callers' requests between steps.
            var response = SendRawUdsRequestAsync(requestPayload).GetAwaiter().GetResult();

            // Expected positive response: 0x74 ...
            if (response.Length >= 1 && response[0] == 0x74)
            {
                _logger.LogInformation("UDS: RequestDownload accepted");
                return response;
            }

            // Check for negative response
            if (response.Length >= 3 && response[0] == 0x7F)
            {
                _logger.LogError("UDS: RequestDownload rejected - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                    response[1], response[2]);
                throw new InvalidOperationException($"RequestDownload rejected: NRC=0x{response[2]:X2}");
            }

            throw new InvalidOperationException($"Unexpected RequestDownload response: {UdsTrace.FormatHex(response)}");
        });
    }

    /// <summary>
    /// TransferData (SID 0x36) to send a block of data to ECU.
    /// Returns positive response or throws if rejected.
    /// </summary>
    /// <param name="blockCounter">Block sequence counter (starts at 1, wraps from 255 to 0)</param>
    /// <param name="data">Data block to transfer</param>
    public async Task<byte[]> TransferDataAsync(byte blockCounter, byte[] data)
    {
        return await Task.Run(() =>
        {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            if (data == null || data.Length == 0)
                throw new ArgumentNullException(nameof(data), "Data cannot be null or empty");

            // Block counter 0 is accepted. The counter starts at 1 and wraps from 255 to 0, since a
            // byte increment of 255 gives 0.
            if (blockCounter == 0)
                _logger.LogDebug("UDS: TransferData block counter wrapped to 0");

            // Build request: SID 0x36 + blockSequenceCounter + transferRequestParameterRecord
            var requestPayload = new byte[2 + data.Length];
            requestPayload[0] = 0x36;
            requestPayload[1] = blockCounter;
            Array.Copy(data, 0, requestPayload, 2, data.Length);

            var response = SendRawUdsRequestAsync(requestPayload).GetAwaiter().GetResult();

            // Expected positive response: 0x76 + blockCounter
            if (response.Length >= 2 && response[0] == 0x76 && response[1] == blockCounter)
            {
                return response;
            }

            // Check for negative response
            if (response.Length >= 3 && response[0] == 0x7F)
            {
                _logger.LogError("UDS: TransferData block {BlockCounter} rejected - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                    blockCounter, response[1], response[2]);
                throw new InvalidOperationException($"TransferData block {blockCounter} rejected: NRC=0x{response[2]:X2}");
            }

            throw new InvalidOperationException($"Unexpected TransferData response for block {blockCounter}: {UdsTrace.FormatHex(response)}");
        });
    }

    /// <summary>
    /// RequestTransferExit (SID 0x37) to finalize transfer.
    /// Returns positive response or throws if rejected.
    /// </summary>
    public async Task<byte[]> RequestTransferExitAsync()
    {
        return await Task.Run(() =>
        {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            var exitPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var exitPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: RequestTransferExit - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3})",
                exitPhysReq,
                exitPhysResp);

            // Build request: just SID 0x37, no parameters
            var requestPayload = new byte[] { 0x37 };

            var response = SendRawUdsRequestAsync(requestPayload).GetAwaiter().GetResult();

            // Expected positive response: 0x77
            if (response.Length >= 1 && response[0] == 0x77)
            {
                _logger.LogInformation("UDS: RequestTransferExit accepted");
                return response;
            }

            // Check for negative response
            if (response.Length >= 3 && response[0] == 0x7F)
            {
                _logger.LogError("UDS: RequestTransferExit rejected - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                    response[1], response[2]);
                throw new InvalidOperationException($"RequestTransferExit rejected: NRC=0x{response[2]:X2}");
            }

            throw new InvalidOperationException($"Unexpected RequestTransferExit response: {UdsTrace.FormatHex(response)}");
        });
    }

    /// <summary>
    /// ECU Reset (SID 0x11) with specified reset type.
    /// Common reset types: 0x01 (hard reset), 0x02 (key-off-on reset), 0x03 (soft reset)
    /// Returns an empty response when the request times out because the ECU rebooted.
    /// </summary>
    public async Task<byte[]> EcuResetAsync(byte resetType)
    {
        return await Task.Run(() =>
        {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            var resetPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var resetPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: ECU Reset - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) resetType=0x{ResetType:X2}",
                resetPhysReq,
                resetPhysResp,
                resetType);

            // Build request: SID 0x11 + reset type
            var requestPayload = new byte[] { 0x11, resetType };

            // ECU reset may timeout or fail since the device reboots
            // Wrap in try-catch and treat timeout as success
            try
            {
                var response = SendRawUdsRequestAsync(requestPayload).GetAwaiter().GetResult();

                // Some ECUs send 0x51 (positive) before rebooting
                if (response.Length >= 2 && response[0] == 0x51 && response[1] == resetType)
                {
                    _logger.LogInformation("UDS: ECU Reset accepted (got response before reboot)");
                    return response;
                }
                else if (response.Length >= 3 && response[0] == 0x7F)
                {
                    _logger.LogError("UDS: ECU Reset rejected - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                        response[1], response[2]);
                    throw new InvalidOperationException($"ECU Reset rejected: NRC=0x{response[2]:X2}");
                }
                else
                {
                    // Unexpected response - log but don't fail as ECU may have started rebooting
                    _logger.LogWarning("UDS: ECU Reset sent but received unexpected response: {Response}",
                        UdsTrace.FormatHex(response));
                    // Unexpected replies, including an empty array from a failed extraction, are
                    // returned as a result rather than raised as an error.
                    return response;
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("timeout") || ex.Message.Contains("TIMEOUT"))
            {
                // Timeout is expected during ECU reset (device reboots and doesn't respond)
                _logger.LogInformation("UDS: ECU Reset - device rebooted (timeout is normal)");
                return Array.Empty<byte>();
            }
        });
    }

    /// <summary>
    /// Read History Info from BMS ECU (DID 0x408D).
    /// Returns: pack index, ongoing bytes, write index, read index
    /// </summary>
    public async Task<(byte packIndex, ushort ongoingBytes, ushort writeIndex, ushort readIndex)> ReadHistoryInfoAsync()
    {
        // The expected layout is 62 40 8D, then pack (1 byte) and three big-endian ushorts, for 10
        // bytes minimum. For example, 62 40 8D 02 01 00 00 10 00 0F gives pack=2, ongoing=256,
        // WI=16, RI=15. Any bytes beyond index 9 are ignored.
        var response = await ReadDidAsync(UdsDidDefinitions.DID_HISTORY_INFO);

        // Expect: 62 40 8D [xx xx xx xx xx xx xx] = 10 bytes minimum
        if (response.Length < 10 || response[0] != 0x62)
        {
            throw new InvalidOperationException($"Invalid history info response: expected 0x62 + DID + 7 bytes, got {UdsTrace.FormatHex(response)}");
        }

        var did = (ushort)((response[1] << 8) | response[2]);
        // ReadDidAsync can return any payload whose wait status was OK, so the echoed DID is
        // checked before the fields are trusted.
        if (did != UdsDidDefinitions.DID_HISTORY_INFO)
        {
            throw new InvalidOperationException($"History info DID mismatch: expected 0x{UdsDidDefinitions.DID_HISTORY_INFO:X4}, got 0x{did:X4}");
        }

        var packIndex = response[3];
        var ongoingBytes = (ushort)((response[4] << 8) | response[5]);
        var writeIndex = (ushort)((response[6] << 8) | response[7]);
        var readIndex = (ushort)((response[8] << 8) | response[9]);

        _logger.LogInformation("UDS: History info - pack={Pack} ongoing={Ongoing} bytes, WI={WI}, RI={RI}",
            packIndex, ongoingBytes, writeIndex, readIndex);

        return (packIndex, ongoingBytes, writeIndex, readIndex);
    }

    #region Upload Services (0x35 RequestUpload / 0x36 TransferDataUpload)

    /// <summary>
    /// Request upload from ECU (SID 0x35) for a given file index.
    /// The ECU prepares to send a bin file back to the host.
    /// Returns the maximum block length the ECU can send per TransferDataUpload request.
    /// If positive response, the ECU will start sending data in subsequent TransferDataUploadAsync calls.
    /// </summary>
    /// <param name="fileIndex">File index sent in the address field of the request.</param>
    public async Task<ushort> RequestUploadAsync(ushort fileIndex)
    {
        return await Task.Run(() =>
        {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            var upPhysReq = UdsTrace.GetPhysicalRequestCanId(_config.TargetAddress);
            var upPhysResp = UdsTrace.GetPhysicalResponseCanId(_config.TargetAddress);
            _logger.LogInformation(
                "UDS TX: RequestUpload - CAN TX=0x{TxCanId:X3} (expect RX 0x{RxCanId:X3}) fileIndex=0x{FileIndex:X4}",
                upPhysReq,
                upPhysResp,
                fileIndex);

            // Build request: 0x35 0x00 0x22 <fileIndex[2]> FF FF
            var requestPayload = new byte[7];
            requestPayload[0] = 0x35;
            requestPayload[1] = 0x00;  // Data format: no compression/encryption
            // 0x22 declares 2-byte address and size fields. The file index fills the address, and
            // the length is always sent as FF FF.
            requestPayload[2] = 0x22;  // Address and length format: 2-byte address, 2-byte size
            requestPayload[3] = (byte)(fileIndex >> 8);    // Address high (interpreting as region/file)
            requestPayload[4] = (byte)(fileIndex & 0xFF);  // Address low
            requestPayload[5] = 0xFF;  // Length high
            requestPayload[6] = 0xFF;  // Length low

            var response = SendRawUdsRequestAsync(requestPayload).GetAwaiter().GetResult();

            // Expected positive response: 0x75 (0x35 + 0x40)
            if (response.Length >= 1 && response[0] == 0x75)
            {
                // Byte 1 high nibble gives the number of max-block-length bytes that follow (up to 2 are used)
                ushort maxBlockLength = 0;
                if (response.Length >= 2)
                {
                    // The high nibble of byte 1 is the count of max-block-length bytes that
                    // follow. Only the first two are folded in, because the result is a ushort.
                    // For example, 75 20 04 00 gives a count of 2 and a maxBlockLength of 0x0400 =
                    // 1024.
                    var maxBlockLengthByteCount = (byte)((response[1] >> 4) & 0x0F);
                    // If the count is 0 or the response is shorter than promised, maxBlockLength
                    // stays 0. Callers then receive 0 rather than an exception.
                    if (maxBlockLengthByteCount > 0 && response.Length >= 2 + maxBlockLengthByteCount)
                    {
                        for (int i = 0; i < maxBlockLengthByteCount && i < 2; i++)
                        {
                            maxBlockLength = (ushort)((maxBlockLength << 8) | response[2 + i]);
                        }
                    }
                }

                _logger.LogInformation("UDS: RequestUpload accepted for fileIndex=0x{FileIndex:X4}, maxBlockLength={MaxBlockLength}",
                    fileIndex, maxBlockLength);
                return maxBlockLength;
            }

            // Check for negative response
            if (response.Length >= 3 && response[0] == 0x7F)
            {
                // Negative responses are 7F, the echoed SID, then the NRC, so at least 3 bytes are
                // needed before reading the NRC at index 2.
                _logger.LogError("UDS: RequestUpload rejected - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                    response[1], response[2]);
                throw new InvalidOperationException($"RequestUpload fileIndex=0x{fileIndex:X4} rejected: NRC=0x{response[2]:X2}");
            }

            throw new InvalidOperationException($"Unexpected RequestUpload response: {UdsTrace.FormatHex(response)}");
        });
    }

    /// <summary>
    /// TransferDataUpload (SID 0x36) to receive a block of data from ECU during 0x35-initiated upload.
    /// Returns the data block bytes (excluding SID and block sequence counter echo).
    /// When ECU has no more data, it sends a response with 0-length data payload (reported as EOF).
    /// </summary>
    /// <param name="blockSeq">Block sequence counter (starts at 1, wraps from 255 to 0); the ECU must echo it in its response.</param>
    public async Task<(bool success, bool isEof, byte[] data)> TransferDataUploadAsync(byte blockSeq)
    {
        return await Task.Run(() =>
        {
            if (!_isInitialized)
                throw new InvalidOperationException("UDS client not initialized");

            // Build request: SID 0x36 + blockSequenceCounter (no data payload)
            var requestPayload = new byte[] { 0x36, blockSeq };

            // The initialization check above sits outside the try, so an uninitialized client still
            // throws.
            try
            {
                var response = SendRawUdsRequestAsync(requestPayload).GetAwaiter().GetResult();

                // Expected positive response: 0x76 + same block sequence counter
                if (response.Length >= 2 && response[0] == 0x76)
                {
                    // A mismatched echo reports failure without throwing, so the caller decides
                    // whether to retry the same counter.
                    var actualSeq = response[1];
                    if (actualSeq != blockSeq)
                    {
                        _logger.LogWarning("UDS: TransferDataUpload block sequence mismatch - expected {Expected}, got {Actual}",
                            blockSeq, actualSeq);
                        return (false, false, Array.Empty<byte>());
                    }

                    // Remaining bytes are the data payload for this block
                    var data = new byte[response.Length - 2];
                    if (data.Length > 0)
                    {
                        Array.Copy(response, 2, data, 0, data.Length);
                    }

                    // A positive reply with no bytes after the counter is the end-of-file signal.
                    // A non-empty block is never reported as EOF.
                    var isEof = data.Length == 0;
                    _logger.LogDebug("UDS: TransferDataUpload block {BlockSeq} - {Length} bytes {EofMarker}",
                        blockSeq, data.Length, isEof ? "(EOF)" : "");
                    return (true, isEof, data);
                }

                // Check for negative response
                if (response.Length >= 3 && response[0] == 0x7F)
                {
                    _logger.LogError("UDS: TransferDataUpload block {BlockSeq} rejected - SID=0x{Sid:X2} NRC=0x{Nrc:X2}",
                        blockSeq, response[1], response[2]);
                    return (false, false, Array.Empty<byte>());
                }

                _logger.LogWarning("UDS: Unexpected TransferDataUpload response for block {BlockSeq}: {Response}",
                    blockSeq, UdsTrace.FormatHex(response));
                return (false, false, Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UDS: TransferDataUpload block {BlockSeq} failed", blockSeq);
                return (false, false, Array.Empty<byte>());
            }
        });
    }

    #endregion

    #region Security Access Programming Level Helpers

    /// <summary>
    /// Performs security access negotiation for the Programming level (0x01 seed / 0x02 key).
    /// Returns true on success, false if security access was denied or failed.
    /// </summary>
    public async Task<bool> SecurityAccessProgrammingAsync()
    {
        try
        {
            _logger.LogInformation("UDS: Requesting security access (Programming level)...");
            var seed = await RequestSecurityAccessSeedAsync(0x01);
            // ComputeSecurityKey throws on any seed that is not 4 bytes. Checking here turns that
            // case into a logged false instead.
            if (seed.Length != 4)
            {
                _logger.LogError("UDS: Security access seed has invalid length {Length} (expected 4)", seed.Length);
                return false;
            }

            // The key level 0x02 must be the seed level 0x01 plus one, and the same value both
            // feeds the key mask and is sent as the sub-function.
            var key = ComputeSecurityKey(seed, 0x02);
            _logger.LogInformation("UDS: Security seed=[{Seed}], computed key=[{Key}]", UdsTrace.FormatHex(seed), UdsTrace.FormatHex(key));

            var granted = await SendSecurityAccessKeyAsync(0x02, key);
            if (granted)
            {
                _logger.LogInformation("UDS: Security access granted (Programming level)");
                return true;
            }

            _logger.LogError("UDS: Security access denied (Programming level)");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UDS: Security access (Programming) failed");
            return false;
        }
    }

    #endregion

    public void Dispose()
    {
        // Dispose blocks on the async teardown. Calling it from a thread that the awaited
        // continuations need can hang.
        if (_isInitialized)
        {
            UninitializeAsync().GetAwaiter().GetResult();
        }

        // The semaphore is disposed even if teardown threw before this point, so any later call to
        // a service then fails on the lock.
        _busLock.Dispose();
    }
}
