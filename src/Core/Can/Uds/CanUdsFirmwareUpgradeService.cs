/*
 * Drives a firmware download to an ECU over UDS. StartUpgradeAsync refuses to overlap another
 * upgrade or an ECU mode probe, then RunUpgradeAsync reads the image, pauses telemetry and runs
 * the phase methods in a fixed order. Each phase reports its own failure and returns false, so the
 * chain stops at the first failing phase. The phases share _state, _totalBlocks and _currentBlock,
 * which EmitProgress turns into FirmwareUpgradeProgress events with a percentage based on the
 * current stage. Cancellation flows through a linked token source that AbortUpgradeAsync cancels
 * and Cleanup disposes; Cleanup also resets the per-run fields after every attempt.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// UDS firmware upgrade orchestrator (ISO 14229).
/// 
/// Sequence:
/// - Enter programming session.
/// - Perform SecurityAccess, EraseFlash, RequestDownload, TransferData (full image).
/// - Send TransferExit, VerifyFirmware, ECUReset.
/// </summary>
public sealed class CanUdsFirmwareUpgradeService : IDisposable
{
    /// <summary>
    /// Stage the upgrade has reached. EmitProgress reads it to choose a percentage for in-progress
    /// events, and AbortUpgradeAsync reads it to decide whether to send the ECU back to the default
    /// session.
    /// </summary>
    private enum UpgradeState
    {
        Idle,
        ReadingFile,
        ProgrammingSession,
        SecurityAccess,
        ErasingFlash,
        RequestingDownload,
        TransferringData,
        ExitingTransfer,
        VerifyingFirmware,
        ResettingEcu,
        WaitingForReboot,
        Complete,
        Failed,
        Aborted
    }

    /// <summary>
    /// Fixed pause after the reset so the ECU can restart before the success event is raised and
    /// the transport is torn down.
    /// </summary>
    private const int PostUpgradeRebootWaitMs = 5000;

    private readonly UdsClient _udsClient;
    private readonly CanUdsTelemetryService _telemetryService;
    private readonly UdsConfig _config;
    private readonly ILogger<CanUdsFirmwareUpgradeService> _logger;

    /// <summary>
    /// Cleanup does not reset this field, so after a run ends it keeps the last stage reached, such
    /// as Complete, Failed or Aborted, until the next run overwrites it.
    /// </summary>
    private volatile UpgradeState _state = UpgradeState.Idle;
    /// <summary>
    /// Set for the whole of StartUpgradeAsync's run and cleared in Cleanup. ReadEcuModeAsync and
    /// AbortUpgradeAsync both check it.
    /// </summary>
    private volatile bool _isUpgrading;
    /// <summary>
    /// Set only while ReadEcuModeAsync runs. StartUpgradeAsync waits on it so a probe and an
    /// upgrade never use the UDS client at the same time.
    /// </summary>
    private volatile bool _isProbingEcuMode;
    /// <summary>
    /// Set once the success path has started the disconnect. RunUpgradeAsync's finally block reads
    /// it to skip resuming telemetry, and Cleanup clears it only after that finally block has run.
    /// </summary>
    private volatile bool _disconnectAfterUpgrade;
    /// <summary>
    /// What the caller asked for. _usingRecoveryAddress records whether the ECU actually confirmed
    /// bootloader mode, and only that second flag changes the download address.
    /// </summary>
    private volatile bool _bootloaderRecoveryMode;
    private volatile bool _usingRecoveryAddress;
    /// <summary>
    /// Linked to the caller's token so that either the caller or AbortUpgradeAsync can cancel the
    /// run. It exists only between the start of an upgrade and Cleanup.
    /// </summary>
    private CancellationTokenSource? _abortCts;
    /// <summary>
    /// Number of transfer chunks, rounded up. It stays 0 until the file is read, which keeps the
    /// early progress events at 0%.
    /// </summary>
    private uint _totalBlocks;
    private uint _currentBlock;

    /// <summary>
    /// Raised synchronously from the upgrade flow. Because the awaits use ConfigureAwait(false), a
    /// handler may run on a thread-pool thread.
    /// </summary>
    public event Action<FirmwareUpgradeProgress>? UpgradeProgressChanged;

    /// <summary>
    /// Optional handler the host wires up so the firmware-upgrade service can ask the
    /// transport bridge to disconnect cleanly after a SUCCESSFUL upgrade. The service
    /// completes the post-upgrade reboot-wait window, emits the success progress event,
    /// then invokes this delegate. Without it, the service falls back to stopping just
    /// telemetry polling (the caller then has to tear down the UDS transport manually).
    /// </summary>
    public Func<Task>? DisconnectAfterUpgradeAsync { get; set; }

    public bool IsUpgrading => _isUpgrading;

    /// <summary>Reads ECU mode without starting a firmware upgrade.</summary>
    public async Task<(bool success, byte? ecuMode)> ReadEcuModeAsync()
    {
        // A probe is refused rather than queued while an upgrade or another probe is running.
        // Callers get (false, null) in that case.
        if (_isUpgrading || _isProbingEcuMode)
        {
            _logger.LogWarning("[UDS FW] Ignoring ECU mode probe - upgrade or another probe already in progress");
            return (false, null);
        }

        _isProbingEcuMode = true;
        // Telemetry polling is paused so it does not share the UDS client with the probe. The
        // finally block resumes it on every exit path.
        _telemetryService.Pause();
        try
        {
            await _udsClient.InitializeAsync();
            // The mode is read as a side effect of entering the programming session, so the ECU
            // has to be moved back out of that session afterwards.
            var result = await _udsClient.ChangeSessionWithModeAsync(_config.ProgrammingSession);

            try
            {
                // Session 1 is the default session. A failure to return there is only logged, so a
                // probe that read the mode still returns its result.
                await _udsClient.ChangeSessionAsync(1);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UDS FW] Failed to return to default session after mode probe");
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UDS FW] Failed to read ECU mode");
            return (false, null);
        }
        finally
        {
            _isProbingEcuMode = false;
            _telemetryService.Resume();
        }
    }

    /// <summary>
    /// Every dependency is required. A null argument throws at construction, so later code never
    /// checks these fields for null.
    /// </summary>
    public CanUdsFirmwareUpgradeService(
        UdsClient udsClient,
        CanUdsTelemetryService telemetryService,
        UdsConfig config,
        ILogger<CanUdsFirmwareUpgradeService> logger)
    {
        _udsClient = udsClient ?? throw new ArgumentNullException(nameof(udsClient));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Start firmware upgrade from the specified file via UDS.
    /// </summary>
    /// <param name="filePath">Path to firmware file.</param>
    /// <param name="bootloaderRecoveryMode">If true and the ECU reports bootloader mode, flash to the recovery download address.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<bool> StartUpgradeAsync(string filePath, bool bootloaderRecoveryMode = false, CancellationToken ct = default)
    {
        // A second call while one upgrade is running returns false straight away and leaves the
        // running upgrade untouched.
        if (_isUpgrading)
        {
            _logger.LogWarning("[UDS FW] Concurrent upgrade attempt ignored");
            return false;
        }

        // Waits up to 50 × 100 ms = 5 s for an ECU mode probe to finish. This wait is outside the
        // try block, so a cancellation here throws to the caller without an Aborted event and
        // without Cleanup.
        for (var i = 0; i < 50 && _isProbingEcuMode; i++)
        {
            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        if (_isProbingEcuMode)
        {
            _logger.LogWarning("[UDS FW] Upgrade start rejected - ECU mode probe still in progress");
            return false;
        }

        // The flag is raised before the linked token source exists. Cleanup in the finally block
        // lowers it again on every outcome.
        _isUpgrading = true;
        _bootloaderRecoveryMode = bootloaderRecoveryMode;
        _abortCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var success = false;

        try
        {
            // A false result means a phase has already emitted its own Failed event. Only
            // exceptions that escape the phases are reported by the catch blocks below.
            success = await RunUpgradeAsync(filePath, _abortCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either the caller's token or AbortUpgradeAsync arrives here,
            // because each phase checks the token outside its own try block.
            _logger.LogInformation("[UDS FW] Upgrade cancelled");
            _state = UpgradeState.Aborted;
            EmitProgress(0, 0, "Upgrade aborted by user", FwUpgradeOutcome.Aborted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Upgrade failed with exception");
            _state = UpgradeState.Failed;
            // Reported with a total of 0 blocks, so EmitProgress gives this event 0%.
            EmitProgress(0, 0, $"Upgrade failed: {ex.Message}", FwUpgradeOutcome.Failed);
        }
        finally
        {
            Cleanup();
        }

        _logger.LogInformation("[UDS FW] Upgrade completed - success={Success}", success);
        return success;
    }

    /// <summary>
    /// Abort ongoing firmware upgrade.
    /// </summary>
    public async Task AbortUpgradeAsync()
    {
        // Does nothing when no upgrade is running, so this method is safe to call at any time.
        if (!_isUpgrading)
        {
            return;
        }

        _logger.LogInformation("[UDS FW] Abort requested");
        _abortCts?.Cancel();

        // A short pause gives the upgrade flow time to observe the cancellation before the session
        // change is sent over the same client.
        await Task.Delay(100).ConfigureAwait(false);

        try
        {
            // Sends the ECU back to default session 1 for any stage other than Idle or Complete. A
            // failure here is only logged, because the upgrade is already cancelled.
            if (_state != UpgradeState.Idle && 
                _state != UpgradeState.Complete)
            {
                _logger.LogInformation("[UDS FW] Attempting to return to default session");
                await _udsClient.ChangeSessionAsync(1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UDS FW] Failed to return to default session during abort");
        }
    }

    private async Task<bool> RunUpgradeAsync(string filePath, CancellationToken ct)
    {
        _logger.LogInformation("[UDS FW] Starting upgrade - file={Path} bootloaderRecoveryMode={RecoveryMode}", filePath, _bootloaderRecoveryMode);

        // The early phases pass _totalBlocks while it is still 0, so these events report 0% until
        // the block count is known.
        _state = UpgradeState.ReadingFile;
        EmitProgress(0, 0, "Reading firmware file...", FwUpgradeOutcome.InProgress);

        byte[] firmware;
        try
        {
            // Any exception from the read is caught below, including a cancellation, and is
            // reported as a read failure with a Failed event.
            firmware = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Failed to read firmware file");
            EmitProgress(0, 0, $"Failed to read file: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }

        // An empty image is rejected before any UDS traffic, so the ECU is never moved into the
        // programming session for it.
        if (firmware.Length == 0)
        {
            _logger.LogError("[UDS FW] Firmware file is empty");
            EmitProgress(0, 0, "Firmware file is empty", FwUpgradeOutcome.Failed);
            return false;
        }

        // Ceiling division: with a payload of 256 bytes, a 1000-byte image gives (1000 + 255) /
        // 256 = 4 blocks, the last one holding 232 bytes.
        _totalBlocks = (uint)((firmware.Length + _config.FirmwareTransferPayloadBytes - 1) / _config.FirmwareTransferPayloadBytes);
        _currentBlock = 0;

        _logger.LogInformation("[UDS FW] Firmware loaded - size={Size} bytes, blocks={Blocks}", 
            firmware.Length, _totalBlocks);

        // Paused only after the file has been read, so early file errors leave telemetry running.
        // From here on the finally block below decides whether to resume it.
        _telemetryService.Pause();

        try
        {
            _logger.LogInformation("[UDS FW] Phase 0: Ensuring UDS client is initialized");
            // Called again even if a probe already initialized the client, so the upgrade does not
            // depend on any earlier call.
            await _udsClient.InitializeAsync();
            _logger.LogInformation("[UDS FW] UDS client ready for firmware upgrade");

            // The phases must run in this order: session, security, erase, download request,
            // transfer, transfer exit, verify, reset. Each one depends on the ECU state the
            // previous one left.
            if (!await EnterProgrammingSessionAsync(ct))
            {
                return false;
            }

            if (!await PerformSecurityAccessAsync(ct))
            {
                return false;
            }

            if (!await EraseFlashAsync(ct))
            {
                return false;
            }

            if (!await RequestDownloadAsync(firmware, ct))
            {
                return false;
            }

            if (!await TransferDataAsync(firmware, ct))
            {
                return false;
            }

            if (!await ExitTransferAsync(ct))
            {
                return false;
            }

            if (!await VerifyFirmwareAsync(ct))
            {
                return false;
            }

            if (!await ResetEcuAsync(ct))
            {
                return false;
            }

            _state = UpgradeState.WaitingForReboot;
            _logger.LogInformation("[UDS FW] Waiting {Ms} ms for ECU reboot", PostUpgradeRebootWaitMs);
            EmitProgress(_totalBlocks, _totalBlocks, "Waiting for device to reboot...", FwUpgradeOutcome.InProgress);
            // The reboot wait does not take the cancellation: the image is flashed and the reset
            // has been sent, so an abort here cannot undo the upgrade.
            await Task.Delay(PostUpgradeRebootWaitMs).ConfigureAwait(false);

            // Mark state Complete and emit the terminal success Progress event BEFORE
            // tearing down the transport. The host subscribes to UpgradeProgressChanged;
            // it must receive this event before the connection drops. Once Progress is
            // fired, we either invoke the host-supplied disconnect delegate or stop
            // telemetry as a fallback.
            _state = UpgradeState.Complete;
            EmitProgress(_totalBlocks, _totalBlocks, "Firmware upgrade complete - device rebooting", FwUpgradeOutcome.Complete);
            _logger.LogInformation("[UDS FW] Upgrade sequence completed successfully");

            // Set before the disconnect is invoked, so telemetry stays paused in the finally block
            // even if the disconnect handler throws.
            _disconnectAfterUpgrade = true;
            if (DisconnectAfterUpgradeAsync != null)
            {
                await DisconnectAfterUpgradeAsync().ConfigureAwait(false);
            }
            else
            {
                _logger.LogWarning("[UDS FW] No disconnect handler registered — stopping telemetry only");
                // Without a handler, telemetry is stopped instead of resumed. The device is
                // rebooting, so further polling would only fail.
                await _telemetryService.StopAsync().ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            // On every failure or cancellation path telemetry is resumed. After a successful
            // upgrade it is left paused or stopped.
            if (!_disconnectAfterUpgrade)
            {
                _telemetryService.Resume();
            }
        }
    }

    private async Task<bool> EnterProgrammingSessionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Any in-progress event raised at this stage gets the 5% default from EmitProgress,
        // because the block total is known by now.
        _state = UpgradeState.ProgrammingSession;
        EmitProgress(0, _totalBlocks, "Entering programming session...", FwUpgradeOutcome.InProgress);

        _logger.LogInformation("[UDS FW] Phase 1: Enter programming session (0x10 0x{Session:X2})", _config.ProgrammingSession);

        try
        {
            // The session response also carries the ECU mode, which recovery mode needs below. A
            // missing mode is logged as "not reported".
            var (success, ecuMode) = await _udsClient.ChangeSessionWithModeAsync(_config.ProgrammingSession);
            if (!success)
            {
                _logger.LogError("[UDS FW] Failed to enter programming session");
                EmitProgress(0, _totalBlocks, "Failed to enter programming session", FwUpgradeOutcome.Failed);
                return false;
            }

            var modeHex = ecuMode.HasValue ? $"0x{ecuMode.Value:X2}" : "not reported";
            _logger.LogInformation("[UDS FW] Programming session entered successfully (ecuMode={EcuMode})", modeHex);

            if (_bootloaderRecoveryMode)
            {
                // Only an exact match with the configured bootloader mode switches to the recovery
                // address. Any other mode, including one the ECU did not report, keeps the normal
                // flow.
                _usingRecoveryAddress = ecuMode == _config.ExpectedBootloaderEcuMode;

                if (_usingRecoveryAddress)
                {
                    _logger.LogWarning("[UDS FW] Confirmed ECU is in bootloader mode - flashing to recovery address 0x{Address:X8}", _config.RecoveryFirmwareDownloadAddress);
                    EmitProgress(0, _totalBlocks, "Device confirmed in bootloader mode - flashing to recovery address", FwUpgradeOutcome.InProgress);
                }
                else
                {
                    _logger.LogInformation("[UDS FW] Recovery mode enabled but ECU reports mode={Mode} - using normal firmware upgrade flow", modeHex);
                    EmitProgress(0, _totalBlocks, $"Device is not in bootloader mode (mode={modeHex}) - using normal upgrade flow", FwUpgradeOutcome.InProgress);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Programming session failed");
            EmitProgress(0, _totalBlocks, $"Programming session error: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }
    }

    private async Task<bool> PerformSecurityAccessAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        _state = UpgradeState.SecurityAccess;
        EmitProgress(0, _totalBlocks, "Performing security access...", FwUpgradeOutcome.InProgress);

        _logger.LogInformation("[UDS FW] Phase 2: Security access (seed level=0x{SeedLevel:X2}, key level=0x{KeyLevel:X2})", 
            _config.SecurityAccessSeedLevel, _config.SecurityAccessKeyLevel);

        try
        {
            var seed = await _udsClient.RequestSecurityAccessSeedAsync(_config.SecurityAccessSeedLevel);
            // A seed that is null or not exactly 4 bytes fails the phase before any key is
            // computed or sent.
            if (seed == null || seed.Length != 4)
            {
                _logger.LogError("[UDS FW] Invalid seed received (expected 4 bytes, got {Length})", seed?.Length ?? 0);
                EmitProgress(0, _totalBlocks, "Invalid security seed received", FwUpgradeOutcome.Failed);
                return false;
            }

            _logger.LogInformation("[UDS FW] Seed received, computing key");
            // The key is computed locally from the seed and the key level. Only
            // SendSecurityAccessKeyAsync's boolean result decides whether access was granted.
            var key = UdsClient.ComputeSecurityKey(seed, _config.SecurityAccessKeyLevel);

            if (!await _udsClient.SendSecurityAccessKeyAsync(_config.SecurityAccessKeyLevel, key))
            {
                _logger.LogError("[UDS FW] Security access denied");
                EmitProgress(0, _totalBlocks, "Security access denied", FwUpgradeOutcome.Failed);
                return false;
            }

            _logger.LogInformation("[UDS FW] Security access granted");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Security access failed");
            EmitProgress(0, _totalBlocks, $"Security access error: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }
    }

    private async Task<bool> EraseFlashAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        _state = UpgradeState.ErasingFlash;
        EmitProgress(0, _totalBlocks, "Erasing flash memory...", FwUpgradeOutcome.InProgress);

        _logger.LogInformation("[UDS FW] Phase 3: Erase/prepare routine (0x31 0x01 0x{RoutineId:X4})", _config.RoutineErasePrep);

        try
        {
            // Success is judged only by the call not throwing; no routine result is inspected.
            await _udsClient.StartRoutineAsync(_config.RoutineErasePrep, null);
            _logger.LogInformation("[UDS FW] Flash erase completed");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Flash erase failed");
            EmitProgress(0, _totalBlocks, $"Flash erase error: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }
    }

    private async Task<bool> RequestDownloadAsync(byte[] firmware, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        _state = UpgradeState.RequestingDownload;
        EmitProgress(0, _totalBlocks, "Requesting download...", FwUpgradeOutcome.InProgress);

        // _usingRecoveryAddress can only be true if EnterProgrammingSessionAsync confirmed
        // bootloader mode in this run; otherwise the normal download address is used.
        var downloadAddress = _usingRecoveryAddress ? _config.RecoveryFirmwareDownloadAddress : _config.FirmwareDownloadAddress;

        _logger.LogInformation("[UDS FW] Phase 4: Request download (address=0x{Address:X8}, size={Size}, usingRecoveryAddress={UsingRecoveryAddress})", 
            downloadAddress, firmware.Length, _usingRecoveryAddress);

        try
        {
            // Announces the full image length, which the transfer loop then sends in payload-sized
            // chunks.
            await _udsClient.RequestDownloadAsync(downloadAddress, (uint)firmware.Length);
            _logger.LogInformation("[UDS FW] Download request accepted");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Request download failed");
            EmitProgress(0, _totalBlocks, $"Download request error: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }
    }

    private async Task<bool> TransferDataAsync(byte[] firmware, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        _state = UpgradeState.TransferringData;

        _logger.LogInformation("[UDS FW] Phase 5: Transfer data ({Blocks} blocks of {PayloadSize} bytes)", 
            _totalBlocks, _config.FirmwareTransferPayloadBytes);

        // Block counters start at 1 for the first chunk.
        byte blockCounter = 1;
        int offset = 0;

        while (offset < firmware.Length)
        {
            // Checked before each chunk, so an abort stops the transfer between chunks. A chunk
            // already being sent is allowed to finish.
            ct.ThrowIfCancellationRequested();

            // Every chunk is the full payload size except possibly the last. With 1000 bytes and a
            // 256-byte payload the chunks are 256, 256, 256 and 232 bytes.
            var chunkSize = Math.Min(_config.FirmwareTransferPayloadBytes, firmware.Length - offset);
            // A fresh array is made for each chunk, so the client never receives a view into the
            // firmware buffer.
            var chunk = new byte[chunkSize];
            Array.Copy(firmware, offset, chunk, 0, chunkSize);

            try
            {
                await _udsClient.TransferDataAsync(blockCounter, chunk);
                _currentBlock++;

                // Progress is emitted on every 10th block and on the last block, to limit the
                // number of events. With 25 blocks, events fire at blocks 10, 20 and 25.
                if (_currentBlock % 10 == 0 || _currentBlock == _totalBlocks)
                {
                    // Transfer covers the 10–90% band. For example, block 20 of 40 gives 10 + 80 ×
                    // 20 / 40 = 50%.
                    var percent = 10.0 + (80.0 * _currentBlock / _totalBlocks);
                    EmitProgress(_currentBlock, _totalBlocks, $"Transferring firmware... {percent:F0}%", FwUpgradeOutcome.InProgress);
                }

                _logger.LogDebug("[UDS FW] Block {Block}/{Total} transferred (counter={Counter})", 
                    _currentBlock, _totalBlocks, blockCounter);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UDS FW] Transfer data failed at block {Block}/{Total}", 
                    _currentBlock + 1, _totalBlocks);
                // _currentBlock counts only confirmed blocks, so the failing block is reported as
                // _currentBlock + 1.
                EmitProgress(_currentBlock, _totalBlocks, $"Transfer failed at block {_currentBlock + 1}: {ex.Message}", FwUpgradeOutcome.Failed);
                return false;
            }

            offset += chunkSize;
            blockCounter++;

            // The block counter is a byte and wraps from 255 to 0, as the sequence requires. Chunk
            // 256 is therefore sent with counter 0, after chunk 255 was sent with 255.
        }

        _logger.LogInformation("[UDS FW] All {Blocks} blocks transferred successfully", _totalBlocks);
        return true;
    }

    private async Task<bool> ExitTransferAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        _state = UpgradeState.ExitingTransfer;
        // Called only after every block has gone through, so the block counts are reported as
        // full. EmitProgress maps this stage to 90%.
        EmitProgress(_totalBlocks, _totalBlocks, "Finalizing transfer...", FwUpgradeOutcome.InProgress);

        _logger.LogInformation("[UDS FW] Phase 6: Request transfer exit (0x37)");

        try
        {
            await _udsClient.RequestTransferExitAsync();
            _logger.LogInformation("[UDS FW] Transfer exit completed");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Transfer exit failed");
            EmitProgress(_totalBlocks, _totalBlocks, $"Transfer exit error: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }
    }

    private async Task<bool> VerifyFirmwareAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        _state = UpgradeState.VerifyingFirmware;
        EmitProgress(_totalBlocks, _totalBlocks, "Verifying firmware...", FwUpgradeOutcome.InProgress);

        _logger.LogInformation("[UDS FW] Phase 7: Verify/install routine (0x31 0x01 0x{RoutineId:X4})", _config.RoutineVerifyInstall);

        try
        {
            // As with the erase routine, success means only that the call did not throw.
            await _udsClient.StartRoutineAsync(_config.RoutineVerifyInstall, null);
            _logger.LogInformation("[UDS FW] Firmware verification completed");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Firmware verification failed");
            EmitProgress(_totalBlocks, _totalBlocks, $"Verification error: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }
    }

    private async Task<bool> ResetEcuAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        _state = UpgradeState.ResettingEcu;
        EmitProgress(_totalBlocks, _totalBlocks, "Resetting ECU...", FwUpgradeOutcome.InProgress);

        _logger.LogInformation("[UDS FW] Phase 8: ECU reset (0x11 0x{ResetType:X2})", _config.EcuResetType);

        try
        {
            var response = await _udsClient.EcuResetAsync(_config.EcuResetType);
            // An empty response is also counted as success, because the ECU may restart before it
            // answers.
            if (response.Length > 0)
            {
                _logger.LogInformation("[UDS FW] ECU reset acknowledged");
            }
            else
            {
                _logger.LogInformation("[UDS FW] ECU reset sent (device rebooted without response)");
            }
            return true;
        }
        catch (Exception ex) when (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[UDS FW] ECU reset - device rebooted (timeout is normal)");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] ECU reset failed");
            EmitProgress(_totalBlocks, _totalBlocks, $"ECU reset error: {ex.Message}", FwUpgradeOutcome.Failed);
            return false;
        }
    }

    /// <summary>
    /// Builds the progress event and raises it. Every phase uses it for both in-progress and
    /// failure reports.
    /// </summary>
    private void EmitProgress(uint currentBlock, uint totalBlocks, string message, FwUpgradeOutcome outcome, FwErrorCode errorCode = FwErrorCode.None)
    {
        var progressPercent = 0.0;
        // With no block total (before the file is read, or the catch paths in StartUpgradeAsync),
        // every event reports 0% whatever its outcome.
        if (totalBlocks > 0)
        {
            progressPercent = outcome switch
            {
                // Terminal success state must always show 100%.
                FwUpgradeOutcome.Complete => 100.0,
                // Failure/abort never shows 100%.
                FwUpgradeOutcome.Failed => 0.0,
                FwUpgradeOutcome.Aborted => 0.0,
                // InProgress: derive from the current state machine stage.
                _ => _state switch
                {
                    UpgradeState.TransferringData => 10.0 + (80.0 * currentBlock / totalBlocks),
                    UpgradeState.ExitingTransfer => 90.0,
                    UpgradeState.VerifyingFirmware => 95.0,
                    UpgradeState.ResettingEcu => 98.0,
                    UpgradeState.WaitingForReboot => 99.0,
                    UpgradeState.Complete => 100.0,
                    _ => 5.0
                }
            };
        }

        var progress = new FirmwareUpgradeProgress
        {
            SequenceNumber = currentBlock,
            TotalPackets = totalBlocks,
            ProgressPercent = progressPercent,
            StatusMessage = message,
            Outcome = outcome,
            ErrorCode = errorCode
        };

        try
        {
            // A handler that throws is only logged, so subscriber errors never stop or fail the
            // upgrade.
            UpgradeProgressChanged?.Invoke(progress);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UDS FW] Progress handler exception");
        }
    }

    /// <summary>
    /// Runs after every upgrade attempt, from StartUpgradeAsync's finally block. It resets the
    /// per-run fields so the next call starts clean.
    /// </summary>
    private void Cleanup()
    {
        _currentBlock = 0;
        _totalBlocks = 0;
        _disconnectAfterUpgrade = false;
        _bootloaderRecoveryMode = false;
        _usingRecoveryAddress = false;
        // Disposing and nulling the token source means a later AbortUpgradeAsync has nothing to
        // cancel until a new run creates one.
        _abortCts?.Dispose();
        _abortCts = null;
        // Cleared last, so a new upgrade cannot start until all the other per-run fields have been
        // reset.
        _isUpgrading = false;
    }

    public void Dispose()
    {
        // Cancels any run in progress before releasing the token source.
        _abortCts?.Cancel();
        _abortCts?.Dispose();
    }
}
