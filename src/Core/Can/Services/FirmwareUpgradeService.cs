/*
 * Runs a firmware upgrade over CAN: it reads the image, pauses telemetry and subscribes to
 * received frames, then runs the trigger, windowed transfer, verify and reset-to-app phases in
 * that order, stopping at the first phase that fails. Status frames come in through
 * OnFrameReceived, which records the latest status, flags errors during transfer and completes
 * whichever TaskCompletionSource is currently armed. Each phase arms a fresh source before it
 * waits. The _upgrading flag lets only one upgrade run at a time, and Cleanup clears the shared
 * state and releases that flag. Failure and cancellation paths send an abort trigger and wait
 * briefly for confirmation, and progress is reported through UpgradeProgressChanged.
 */
using BMS.Desktop.Core.Can.Models;
using BMS.Desktop.Core.Can.Transport;
using static BMS.Desktop.Core.Can.CanConfig;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Services
{
    // ── FirmwareUpgradeService ────────────────────────────────────────────────
    //
    // State machine: Triggering → Transferring → Verifying → Complete
    //                                    ↕
    //                            Aborted / Failed
    //
    // Error handling matrix:
    //   Trigger timeout / non-ACK      → retry, abort after MaxRetries
    //   ERROR frame Transfer           → abort immediately
    //   Window ACK timeout             → abort immediately
    //   ERROR frame Verify             → fail
    //   Cancellation/AbortUpgradeAsync → abort immediately
    //
    public sealed class FirmwareUpgradeService : IFirmwareUpgradeService, IDisposable
    {
        // ── Constants ─────────────────────────────────────────────────────────
        private const int MaxRetries        = 3;
        /// <summary>
        /// How long to wait for an Aborted status after sending an abort frame; the result is only
        /// logged and does not change the outcome.
        /// </summary>
        private const int AbortConfirmMs    = 200;
        /// <summary>
        /// The whole verify phase is bounded by VerifyTimeoutMs, and each wait inside it lasts at
        /// most VerifyPollMs.
        /// </summary>
        private const int VerifyTimeoutMs   = 60_000;
        private const int VerifyPollMs      = 1_000;
        /// <summary>
        /// Each data frame has 8 bytes: 4 hold the sequence number, so 4 are left for firmware; a
        /// short final packet is filled with PadByte.
        /// </summary>
        private const int PacketBytes       = 4;
        private const byte PadByte          = 0xFF;
        private const byte TargetNodeId     = 1;

        // Upgrade trigger commands
        private const byte CmdStart        = 1;  // 0x01: Start upgrade
        /// <summary>
        /// Sent by SendAbortFrameAndConfirmAsync with a total of 0.
        /// </summary>
        private const byte CmdAbort        = 2;  // 0x02: Abort upgrade
        /// <summary>
        /// Sent only after verification passes; no status is awaited for it.
        /// </summary>
        private const byte CmdResetToApp   = 3;   // 0x03: Reset and jump to application

        // State machine for internal tracking
        private enum UpgradeState { Idle, Triggering, Transferring, Verifying, Complete, Failed, Aborted }

        // ── DI dependencies ───────────────────────────────────────────────────
        private readonly ICanCommandService _command;
        /// <summary>
        /// Subscribed only while RunUpgradeAsync runs and unsubscribed in its finally block.
        /// </summary>
        private readonly CanReceiver _receiver;
        /// <summary>
        /// Paused for the whole upgrade and resumed in the finally block, whatever the outcome.
        /// </summary>
        private readonly ICanTelemetryService _telemetry;
        private readonly ILogger<FirmwareUpgradeService> _logger;
        /// <summary>
        /// Supplies AckTimeoutMs, WindowSize and InterPacketDelayMs to the trigger and transfer
        /// phases.
        /// </summary>
        private readonly FirmwareUpgradeConfig _config;

        // ── Internal state ─────────────────────────────────────────────────────
        private volatile UpgradeState _state;
        /// <summary>
        /// Last packet sent or acknowledged; used as the position in progress and failure messages.
        /// </summary>
        private uint _currentSequence;
        private uint _totalPackets;
        /// <summary>
        /// Set by the receive handler when a transfer-time status is unacceptable, and checked
        /// before each data frame is sent.
        /// </summary>
        private volatile bool _hasError;
        private FwStatusFrame _lastErrorFrame;

        /// <summary>
        /// Completed with THIS transfer's ACK or flash-verification status.
        /// New TCS created before each phase to avoid stale acks.
        /// </summary>
        private volatile TaskCompletionSource<FwStatusFrame>? _ackTcs;
        /// <summary>
        /// Most recent decoded status. It is cleared when a window is armed, so a window ACK taken
        /// from it comes only from frames received after that window started.
        /// </summary>
        private FwStatusFrame? _lastStatus;
        /// <summary>
        /// 0 when idle and 1 while upgrading, changed only through Interlocked so that two callers
        /// cannot both start.
        /// </summary>
        private int _upgrading;
        /// <summary>
        /// Linked to the caller's token. AbortUpgradeAsync or Dispose can cancel it.
        /// </summary>
        private CancellationTokenSource? _abortCts;

        /// <summary>
        /// Invoked synchronously from EmitProgress; exceptions thrown by a handler are logged and
        /// do not affect the upgrade.
        /// </summary>
        public event Action<FirmwareUpgradeProgress>? UpgradeProgressChanged;
        public bool IsUpgrading => _upgrading == 1;

        // ── Constructor ───────────────────────────────────────────────────────
        public FirmwareUpgradeService(
            ICanCommandService command,
            CanReceiver receiver,
            ICanTelemetryService telemetry,
            ILogger<FirmwareUpgradeService> logger,
            FirmwareUpgradeConfig? config = null)
        {
            // Every dependency except config is required; a missing config falls back to a default
            // FirmwareUpgradeConfig.
            _command   = command   ?? throw new ArgumentNullException(nameof(command));
            _receiver  = receiver   ?? throw new ArgumentNullException(nameof(receiver));
            _telemetry = telemetry  ?? throw new ArgumentNullException(nameof(telemetry));
            _logger    = logger     ?? throw new ArgumentNullException(nameof(logger));
            _config    = config     ?? new FirmwareUpgradeConfig();  // Use defaults if not provided
        }

        // ── PUBLIC API ────────────────────────────────────────────────────────
        public async Task<bool> StartUpgradeAsync(string filePath, CancellationToken ct = default)
        {
            // Sets the flag to 1 only if it was 0. A second caller gets false and does not touch
            // any state.
            if (Interlocked.CompareExchange(ref _upgrading, 1, 0) != 0)
            {
                _logger.LogWarning("[FW][WARN][TRIGGER] concurrent upgrade ignored");
                return false;
            }

            // Either the caller's token or AbortUpgradeAsync cancels this linked source.
            _abortCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            bool success = false;
            // Cleanup runs in finally, so the flag is released even if RunUpgradeAsync throws; in
            // that case the exception propagates and the done log is skipped.
            try { success = await RunUpgradeAsync(filePath, _abortCts.Token).ConfigureAwait(false); }
            finally { Cleanup(); }

            _logger.LogInformation("[FW][DONE] success={Success}", success);
            return success;
        }

        /// <summary>
        /// Cancels the running upgrade, then waits 50 ms so the running phase can see the
        /// cancellation and send its own abort frame.
        /// </summary>
        public async Task AbortUpgradeAsync()
        {
            if (_upgrading == 0) return;
            _logger.LogInformation("[FW] abort requested");
            _abortCts?.Cancel();
            await Task.Delay(50).ConfigureAwait(false);
            // If the upgrade has still not cleaned up after the delay, this sends an abort frame
            // too, so the device may receive two.
            if (_upgrading == 1)
                await SendAbortFrameAndConfirmAsync("ExternalAbort").ConfigureAwait(false);
        }

        // ── CORE STATE MACHINE ────────────────────────────────────────────────
        private async Task<bool> RunUpgradeAsync(string filePath, CancellationToken ct)
        {
            // A read failure or an empty file returns false before the receiver subscription and
            // the telemetry pause.
            byte[] firmware;
            try { firmware = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[FW][ERR] read failed path={Path}", filePath);
                EmitProgress(0, 0, "Failed to read firmware file: " + ex.Message, FwUpgradeOutcome.Failed);
                return false;
            }

            if (firmware.Length == 0)
            {
                _logger.LogError("[FW][ERR] firmware file empty");
                EmitProgress(0, 0, "Firmware file is empty", FwUpgradeOutcome.Failed);
                return false;
            }

            // Rounds up: a 10-byte image gives (10+3)/4 = 3 packets, and the last one carries 2
            // data bytes plus 2 pad bytes.
            _totalPackets    = (uint)((firmware.Length + PacketBytes - 1) / PacketBytes);
            _currentSequence = 0;
            _logger.LogInformation("[FW] start path={Path} size={Size} packets={Total}",
                filePath, firmware.Length, _totalPackets);

            // Subscribed before the trigger is sent, so the trigger ACK cannot arrive before a
            // handler exists.
            _receiver.FrameReceived += OnFrameReceived;
            bool result = false;

            try
            {
                _telemetry.Pause();

                // ── PHASE 1: Trigger ─────────────────────────────────────────
                if (!await RunTriggerPhaseAsync(ct).ConfigureAwait(false))
                    return false;

                // ── PHASE 2: Transfer (sequential 4-byte packets) ──────────────
                if (!await RunTransferPhaseAsync(firmware, ct).ConfigureAwait(false))
                    return false;

                // ── PHASE 3: Verify ──────────────────────────────────────────
                if (!await RunVerifyPhaseAsync(ct).ConfigureAwait(false))
                    return false;

                // ── PHASE 4: Reset-to-app
                await SendTriggerFrameAsync(CmdResetToApp, 0).ConfigureAwait(false);
                // Completion is declared as soon as the reset frame is sent.
                _logger.LogInformation("[FW] reset-to-app sent");
                _state = UpgradeState.Complete;
                EmitProgress(_currentSequence, _totalPackets,
                    "Firmware upgrade complete — device rebooting",
                    FwUpgradeOutcome.Complete);
                result = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any phase ends here: an abort frame is sent and the outcome is
                // Aborted. Phases that fail on their own have already reported Failed and returned
                // false.
                _logger.LogInformation("[FW] cancelled");
                await SendAbortFrameAndConfirmAsync("OperationCancelled").ConfigureAwait(false);
                _state = UpgradeState.Aborted;
                EmitProgress(_currentSequence, _totalPackets, "Upgrade aborted", FwUpgradeOutcome.Aborted);
            }
            finally
            {
                // Handlers are removed and telemetry is resumed even when the method throws.
                _receiver.FrameReceived -= OnFrameReceived;
                _telemetry.Resume();
            }

            return result;
        }

        // ── PHASE 1: Trigger ──────────────────────────────────────────────────
        private async Task<bool> RunTriggerPhaseAsync(CancellationToken ct)
        {
            _state = UpgradeState.Triggering;

            // State machine: attempts 1..MaxRetries until ACK or Failed.
            int attempt = 1;
            // Up to three attempts. A timeout and a status other than Triggered each use one
            // attempt.
            while (attempt <= MaxRetries)
            {
                ct.ThrowIfCancellationRequested();

                if (attempt > 1)
                    _logger.LogDebug("[FW][TX][RETRY] txId=0x{TxId:X3} awaitId=0x{AwaitId:X3} seq={Seq} attempt={Attempt}",
                        CanIds.FwUpgradeTrigger, CanIds.FwUpgradeStatus, 0, attempt);

                // A fresh source for each attempt, so a status that answered an earlier attempt
                // cannot satisfy this one.
                SetNewAckTcs();
                await SendTriggerFrameAsync(CmdStart, _totalPackets).ConfigureAwait(false);

                // Returns null on timeout and throws on cancellation, which RunUpgradeAsync treats
                // as an abort.
                FwStatusFrame? ack = await WaitForAckAsync(_config.AckTimeoutMs, ct).ConfigureAwait(false);

                if (ack == null)
                {
                    _logger.LogWarning("[FW][WARN][TIMEOUT] txId=0x{TxId:X3} awaitId=0x{AwaitId:X3} seq={Seq} attempt={Attempt}/3 timeoutMs={TimeoutMs}",
                        CanIds.FwUpgradeTrigger, CanIds.FwUpgradeStatus, 0, attempt, _config.AckTimeoutMs);
                    attempt++;
                    continue;
                }

                if (ack.Value.StatusCode == FwStatusCode.Triggered)
                    return true;

                _logger.LogWarning("[FW][WARN][ACK] awaitId=0x{AwaitId:X3} status={Status} attempt={Attempt}",
                    CanIds.FwUpgradeStatus, ack.Value.StatusCode, attempt);
                attempt++;
            }

            _logger.LogError("[FW][ERR] txId=0x{TxId:X3} awaitId=0x{AwaitId:X3} seq={Seq} code={ErrorCode}",
                CanIds.FwUpgradeTrigger, CanIds.FwUpgradeStatus, 0, "TriggerMaxRetries");
            // After all retries fail, an abort is sent and the upgrade is reported as Failed.
            await SendAbortFrameAndConfirmAsync("TriggerMaxRetriesExceeded").ConfigureAwait(false);
            _state = UpgradeState.Failed;
            EmitProgress(0, _totalPackets, "Trigger failed — no response from device", FwUpgradeOutcome.Failed);
            return false;
        }

        // ── PHASE 2: Transfer (4-byte data, 8-byte CAN frame per packet) ────────
        // frame_data = seq[4] + packet_content[4]. No ACK waiting inside data frames.
        // After each data frame, wait the configured inter-packet delay before the next frame.
        // Wait for acknowledgment from receiving node after each window of packets.
        private async Task<bool> RunTransferPhaseAsync(byte[] firmware, CancellationToken ct)
        {
            _state = UpgradeState.Transferring;
            // Clears any error flag left from an earlier upgrade before packets are sent.
            _hasError = false;

            _logger.LogInformation("[FW] transfer packets={Total}", _totalPackets);

            // seq moves forward by WindowSize at the bottom of the loop, not in the for header.
            for (uint seq = 0; seq < _totalPackets; )
            {
                ct.ThrowIfCancellationRequested();

                // PROTOCOL: Send a window of packets, then wait for ACK
                // Calculate the window at the START, before sending any packets
                uint windowEnd = Math.Min(seq + (uint)_config.WindowSize, _totalPackets);
                // windowEnd is clamped to the total. With 10 packets and a window of 4, the
                // windows are 0..3, 4..7 and 8..9.
                _logger.LogInformation("[WINDOW] sending seq={From}..{To}", seq, (windowEnd - 1));

                // Armed before the burst, so the first status frame received after this point
                // completes the wait, even if it arrives while packets are still being sent.
                ArmTransferWindowAck();

                // Send packets in this window
                for (uint s = seq; s < windowEnd; s++)
                {
                    // Abort immediately on ANY error frame - do not send any more packets.
                    if (_hasError)
                    {
                        // The error was flagged by OnFrameReceived; the transfer stops before the
                        // next packet goes out.
                        await HandleDeviceErrorAsync(_lastErrorFrame).ConfigureAwait(false);
                        return false;
                    }

                    ct.ThrowIfCancellationRequested();
                    // Packets go out with no per-packet ACK; the optional delay below is the only
                    // pacing within a window.
                    _currentSequence = s;
                    byte[] payload   = BuildPayload(firmware, s);
                    await SendDataFrameAsync(s, payload).ConfigureAwait(false);
                    _logger.LogDebug("[TX] seq={Seq}", s);

                    // Wait a minimal amount to allow receiver to process the frame
                    if (_config.InterPacketDelayMs > 0)
                        await Task.Delay(_config.InterPacketDelayMs, ct).ConfigureAwait(false);
                }

                // Wait for device to acknowledge receiving and processing packets up to windowEnd.
                // Device sends this when it has received all packets and ready for next window.
                FwStatusFrame? ack = await WaitForAckAsync(_config.AckTimeoutMs, ct).ConfigureAwait(false);
                // If the wait timed out but a status frame has arrived since the window was armed,
                // that frame is used as the window ACK.
                if (ack == null && _lastStatus != null) {
                    ack = _lastStatus;
                }
                if (ack == null)
                {
                    // With no status at all, the window fails, an abort is sent and the method
                    // returns false.
                    await HandleWindowAckTimeoutAsync().ConfigureAwait(false);
                    return false;
                }

                var f = ack.Value;
                // Any error code, Error status or Aborted status rejects the window and aborts the
                // transfer.
                if (!IsAcceptableWindowAck(f))
                {
                    await HandleDeviceErrorAsync(f).ConfigureAwait(false);
                    return false;
                }

                _currentSequence = windowEnd - 1;
                // Example: windowEnd 8 of 10 packets reports 80%.
                double pct = 100.0 * windowEnd / _totalPackets;
                EmitProgress(windowEnd - 1, _totalPackets, $"Uploading... {pct:F0}%", FwUpgradeOutcome.InProgress);
                // If this moves seq past the total, the loop ends; the last window was already
                // clamped by windowEnd.
                seq += (uint)_config.WindowSize;
            }

            _logger.LogInformation("[FW] transfer complete packets={Total}", _totalPackets);
            return true;
        }

        // ── PHASE 3: Verify ───────────────────────────────────────────────────
        private async Task<bool> RunVerifyPhaseAsync(CancellationToken ct)
        {
            _state = UpgradeState.Verifying;
            _logger.LogInformation("[FW] verify wait timeoutMs={Timeout}", VerifyTimeoutMs);
            EmitProgress(_totalPackets, _totalPackets, "Verifying firmware...", FwUpgradeOutcome.InProgress);

            // Elapsed time is measured, so status frames that end a poll early do not shorten
            // the phase.
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            // Measured by stopwatch, so frames that end a poll early do not extend the phase
            // beyond 60 seconds.
            while (elapsed.ElapsedMilliseconds < VerifyTimeoutMs)
            {
                ct.ThrowIfCancellationRequested();
                // A fresh source for each poll, because the previous one may already hold the
                // frame that was just handled.
                SetNewAckTcs();

                FwStatusFrame? ack = await WaitForAckAsync(VerifyPollMs, ct).ConfigureAwait(false);

                // A null result means a second passed with no status; polling continues until the
                // overall timeout.
                if (ack == null) continue;

                var f = ack.Value;
                // Complete with Pass succeeds, Complete with Fail or any Error status fails, and
                // other statuses keep the loop polling; only statuses other than Verifying are
                // logged.
                if (f.StatusCode == FwStatusCode.Complete && f.FlashVerifyResult == FwVerifyResult.Pass)
                {
                    _logger.LogInformation("[FW] verify passed");
                    return true;
                }
                if (f.StatusCode == FwStatusCode.Complete && f.FlashVerifyResult == FwVerifyResult.Fail)
                {
                    _logger.LogError("[FW][ERR] seq={Seq} code={ErrorCode}", _totalPackets, "FlashVerifyFail");
                    _state = UpgradeState.Failed;
                    EmitProgress(_totalPackets, _totalPackets, "Flash verification failed", FwUpgradeOutcome.Failed);
                    return false;
                }
                if (f.StatusCode == FwStatusCode.Error)
                {
                    _logger.LogError("[FW][ERR] seq={Seq} code={ErrorCode}", _totalPackets, f.ErrorCode);
                    _state = UpgradeState.Failed;
                    EmitProgress(_totalPackets, _totalPackets, $"Verification error: {f.ErrorCode}", FwUpgradeOutcome.Failed, f.ErrorCode);
                    return false;
                }
                if (f.StatusCode != FwStatusCode.Verifying)
                    _logger.LogWarning("[FW][WARN][ACK] verify unexpected status={Status}", f.StatusCode);
            }

            _logger.LogError("[FW][ERR] seq={Seq} code={ErrorCode}", _totalPackets, "VerifyTimeout");
            _state = UpgradeState.Failed;
            EmitProgress(_totalPackets, _totalPackets, "Verification timed out", FwUpgradeOutcome.Failed);
            return false;
        }

        // ── Frame reception ───────────────────────────────────────────────────
        private void OnFrameReceived(uint id, byte[] data)
        {
            // Frames with other IDs, and status frames that do not decode, are ignored.
            if (id != CanIds.FwUpgradeStatus) return;
            FwStatusFrame? parsed = FwStatusFrame.TryDecode(data);
            if (parsed == null) return;
            var f = parsed.Value;
            // Recorded before the error check, so the window fallback in the transfer phase can
            // see it.
            _lastStatus = f;

            _logger.LogDebug("[STATUS] state={Status} progress={Progress}%",
                f.StatusCode, f.ProgressPercent);

            // Track errors even when not waiting for ACK
            if (_state == UpgradeState.Transferring && !IsAcceptableWindowAck(f))
            {
                // Only during Transferring; in other phases errors are judged by whoever is
                // waiting for the ACK.
                _logger.LogError("[ERROR] status={Status} errorCode={ErrorCode}",
                    f.StatusCode, f.ErrorCode);
                _hasError      = true;
                _lastErrorFrame = f;
            }

            // Signal the currently armed ACK.
            var tcs = _ackTcs;
            // With no armed source, for example after Cleanup, the frame is only logged.
            // TrySetResult returns false once the source is completed, so only the first frame
            // after arming is delivered.
            if (tcs == null) return;
            try { tcs.TrySetResult(f); }
            catch { /* already resolved */ }
        }

        // ── Frame encoding ────────────────────────────────────────────────────

        /// <summary>
        /// Trigger frame: cmd at [0], 0x01 at [1], then total at [5–7] LE.
        /// </summary>
        private async Task SendTriggerFrameAsync(byte cmd, uint totalPackets)
        {
            // Byte 1 is always 1 and bytes 2–4 are always 0. The total is little-endian in bytes
            // 5–7, so 300 (0x12C) gives 0x2C, 0x01, 0x00; only the low 24 bits are sent.
            byte[] raw = new byte[8];
            raw[0] = cmd;
            raw[1] = 1;
            raw[2] = 0;
            raw[3] = 0;
            raw[4] = 0;
            raw[5] = (byte)(totalPackets & 0xFF);
            raw[6] = (byte)((totalPackets >> 8) & 0xFF);
            raw[7] = (byte)((totalPackets >> 16) & 0xFF);

            await _command.SendFrameAsync(CanIds.FwUpgradeTrigger, raw,
                FwUpgradeTxLog.Trigger(totalPackets)).ConfigureAwait(false);
        }

        /// <summary>
        /// Data frame: [0–3] seq LE, [4–7] 4-byte payload.
        /// </summary>
        private async Task SendDataFrameAsync(uint seq, byte[] payload)
        {
            // Little-endian sequence: seq 258 gives bytes 0x02, 0x01, 0x00, 0x00.
            byte[] raw = new byte[8];
            raw[0] = (byte)(seq & 0xFF);
            raw[1] = (byte)((seq >> 8) & 0xFF);
            raw[2] = (byte)((seq >> 16) & 0xFF);
            raw[3] = (byte)((seq >> 24) & 0xFF);
            raw[4] = payload[0];
            raw[5] = payload[1];
            raw[6] = payload[2];
            raw[7] = payload[3];

            await _command.SendFrameAsync(CanIds.FwUpgradeData, raw,
                FwUpgradeTxLog.Data(seq)).ConfigureAwait(false);
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static byte[] BuildPayload(byte[] firmware, uint seq)
        {
            var buf = new byte[PacketBytes];
            // A long index prevents seq*4 from overflowing. With a 10-byte image and seq 2,
            // indexes 8 and 9 are copied and 10 and 11 become 0xFF.
            long baseIdx = (long)seq * PacketBytes;
            for (int i = 0; i < PacketBytes; i++)
            {
                long idx = baseIdx + i;
                buf[i] = idx < firmware.Length ? firmware[idx] : PadByte;
            }
            return buf;
        }

        private void SetNewAckTcs()
        {
            // Continuations run asynchronously, so the phase code does not resume inline on the
            // receiver's thread inside TrySetResult.
            _ackTcs = new TaskCompletionSource<FwStatusFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>Each window burst must get a fresh ACK (not stale from prior window).</summary>
        private void ArmTransferWindowAck()
        {
            // Dropping the previous status keeps the timeout fallback in the transfer phase from
            // reusing a frame from an earlier window.
            _lastStatus = null;
            SetNewAckTcs();
        }

        /// <summary>
        /// Waits on the source that is armed when the call starts, and returns null if none is
        /// armed.
        /// </summary>
        private async Task<FwStatusFrame?> WaitForAckAsync(int timeoutMs, CancellationToken ct)
        {
            var tcs = _ackTcs;
            if (tcs == null) return null;

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on the caller's cancellation or after timeoutMs, whichever
            // comes first.
            timeoutCts.CancelAfter(timeoutMs);

            try
            {
                return await tcs.Task.WaitAsync(timeoutCts.Token)
                                     .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timeout (not external cancel)
                return null;
            }
        }

        private static bool IsErrorFrame(FwStatusFrame f) =>
            f.StatusCode == FwStatusCode.Error ||
            f.ErrorCode != FwErrorCode.None;

        /// <summary>
        /// Window gate: in-transfer status frames often report error_code=none but status=Error
        /// or Aborted during shutdown. Treat both as fatal.
        /// </summary>
        private static bool IsAcceptableWindowAck(FwStatusFrame f) =>
            f.ErrorCode == FwErrorCode.None &&
            f.StatusCode != FwStatusCode.Error &&
            f.StatusCode != FwStatusCode.Aborted;

        /// <summary>
        /// Marks the upgrade Failed, sends an abort, and reports at the last packet sent.
        /// </summary>
        private async Task HandleWindowAckTimeoutAsync()
        {
            _logger.LogError("[ERROR] no FW_UPGRADE_STATUS within {TimeoutMs} ms (window ACK)", _config.AckTimeoutMs);
            _logger.LogInformation("[ABORT] due to window ACK timeout");
            _state = UpgradeState.Failed;
            await SendAbortFrameAndConfirmAsync("WindowAckTimeout").ConfigureAwait(false);
            EmitProgress(_currentSequence, _totalPackets,
                "No device acknowledgment for transfer window (timeout)",
                FwUpgradeOutcome.Failed);
        }

        /// <summary>
        /// Shared by the per-packet error check and window-ACK rejection; it reports the device's
        /// error code in the progress event.
        /// </summary>
        private async Task HandleDeviceErrorAsync(FwStatusFrame f)
        {
            _logger.LogError("[ERROR] device reported status={Status} errorCode={ErrorCode}", f.StatusCode, f.ErrorCode);
            _logger.LogInformation("[ABORT] due to device error");
            _state = UpgradeState.Failed;
            await SendAbortFrameAndConfirmAsync("DeviceError").ConfigureAwait(false);
            EmitProgress(_currentSequence, _totalPackets,
                $"Device error: {f.StatusCode} / {f.ErrorCode}",
                FwUpgradeOutcome.Failed, f.ErrorCode);
        }

        private async Task SendAbortFrameAndConfirmAsync(string reason)
        {
            _logger.LogInformation("[FW] abort send reason={Reason}", reason);
            // Armed before the abort frame is sent, so the confirmation must be a status received
            // after this point.
            SetNewAckTcs();
            try
            {
                // Send failures are swallowed so that an abort attempt never replaces the original
                // failure or cancellation.
                await SendTriggerFrameAsync(CmdAbort, 0).ConfigureAwait(false);
            }
            catch { /* best effort */ }

            // This token and the timeout inside WaitForAckAsync fire together. When the token
            // wins, WaitForAckAsync throws instead of returning null, and the catch turns that
            // into an unconfirmed abort.
            using var cts = new CancellationTokenSource(AbortConfirmMs);
            FwStatusFrame? confirm = null;
            try { confirm = await WaitForAckAsync(AbortConfirmMs, cts.Token).ConfigureAwait(false); }
            catch { /* timeout OK */ }
            // Counts as confirmed only when the device reports Aborted.
            bool confirmed = confirm.HasValue && confirm.Value.StatusCode == FwStatusCode.Aborted;
            _logger.LogInformation("[FW] abort confirmed={Confirmed}", confirmed);
        }

        private void EmitProgress(
            uint seq, uint total, string message,
            FwUpgradeOutcome outcome,
            FwErrorCode errorCode = FwErrorCode.None)
        {
            // A total of 0 gives 0%, and values above 100% are clamped; for example, seq 10 of 10
            // gives 100.
            double pct = total == 0 ? 0 : Math.Min(100.0, 100.0 * seq / total);
            var progress = new FirmwareUpgradeProgress
            {
                SequenceNumber  = seq,
                TotalPackets    = total,
                ProgressPercent = pct,
                StatusMessage   = message,
                Outcome         = outcome,
                ErrorCode       = errorCode
            };
            // Handler exceptions are logged and do not propagate into the upgrade phases.
            try { UpgradeProgressChanged?.Invoke(progress); }
            catch (Exception ex) { _logger.LogError(ex, "[FW][ERR] progress handler"); }
        }

        private void Cleanup()
        {
            // Disarming the source makes late status frames fall through in OnFrameReceived.
            _ackTcs    = null;
            _lastStatus = null;
            _hasError   = false;
            _abortCts?.Dispose();
            _abortCts  = null;
            // Released last, so a new upgrade cannot start while this state is still being
            // cleared.
            Interlocked.Exchange(ref _upgrading, 0);
        }

        public void Dispose()
        {
            // Cancelling makes a running upgrade take its cancellation path; Cleanup still runs
            // when it unwinds.
            _abortCts?.Cancel();
            _abortCts?.Dispose();
        }
    }
}
