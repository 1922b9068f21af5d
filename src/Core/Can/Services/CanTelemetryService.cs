/*
 * Routes incoming CAN frames by ID to matching decoders and applies the decoded values to the main
 * state store, the debug store or the device info store. It raises a dashboard snapshot on every
 * PackValues frame, and again whenever a multiplexed group (cell voltages, temperatures, PCB
 * temperatures, balancing) has been fully received. StartAsync starts the receiver, sends a
 * one-time manufacturer info request, resets mux readiness and starts a timer that re-fires
 * snapshots when PackValues go stale. StopAsync tears this down and clears the per-session flags.
 * A manufacturer info reply triggers a delayed UUID request, so device info arrives in that order.
 * Pause drops frames and fallback ticks without stopping the receiver.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BMS.Desktop.Core.Can.Adapters;
using BMS.Desktop.Core.Can.Decoders;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Can.Transport;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Services;

/// <summary>
/// Wires CanReceiver frames through all CAN decoders into BmsStateStore,
/// and fires OnDashboardUpdated when sufficient data has been accumulated.
/// </summary>
public sealed class CanTelemetryService : ICanTelemetryService, IDisposable
{
    private readonly CanReceiver _receiver;
    private readonly BmsStateStore _store;
    private readonly DebugStateStore _debugStore;
    private readonly CanDeviceInfoStore _deviceInfoStore;
    private readonly ICanCommandService _command;
    private readonly ILogger<CanTelemetryService> _logger;
    /// <summary>
    /// Both reassemblers keep state between TryConsume calls, which is why StopAsync resets them so
    /// a new session does not continue stale fragments.
    /// </summary>
    private readonly CanGetUuidReassembler _getUuidReassembler;
    private readonly CanManufacturerInfoReassembler _manufacturerInfoReassembler = new();
    /// <summary>
    /// These flags are volatile because they are read from the frame callback, the timer callback
    /// and the delayed UUID task, not just the caller's thread.
    /// </summary>
    private volatile bool _isConnected;
    private volatile bool _isPaused;
    /// <summary>
    /// Per-session guards, cleared in StopAsync; the UUID flag is also set from inside a Task.Run
    /// continuation.
    /// </summary>
    private bool _getUuidSentThisSession;
    private bool _getManufacturerInfoSentThisSession;
    private bool _manufacturerInfoReceivedThisSession;
    /// <summary>
    /// Created in StartAsync and disposed in StopAsync, so it exists only while connected.
    /// </summary>
    private Timer? _fallbackTimer;

    /// <summary>
    /// Invoked from the frame handler and from the timer callback, so subscribers run on those
    /// threads.
    /// </summary>
    public event Action<Core.Parsing.Models.DashboardSnapshotResponse>? OnDashboardUpdated;
    public event Action<Core.Can.State.DebugStateSnapshot>? OnDebugUpdated;

    public bool IsConnected => _isConnected;

    public CanTelemetryService(
        CanReceiver receiver,
        BmsStateStore store,
        DebugStateStore debugStore,
        CanDeviceInfoStore deviceInfoStore,
        ICanCommandService command,
        ILogger<CanTelemetryService> logger,
        ILogger<CanGetUuidReassembler> uuidReassemblerLogger)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _store    = store    ?? throw new ArgumentNullException(nameof(store));
        _debugStore      = debugStore      ?? throw new ArgumentNullException(nameof(debugStore));
        _deviceInfoStore = deviceInfoStore ?? throw new ArgumentNullException(nameof(deviceInfoStore));
        _command         = command         ?? throw new ArgumentNullException(nameof(command));
        _logger          = logger          ?? throw new ArgumentNullException(nameof(logger));
        _getUuidReassembler = new CanGetUuidReassembler(uuidReassemblerLogger ?? throw new ArgumentNullException(nameof(uuidReassemblerLogger)));
        // The subscription lasts until Dispose, not just between StartAsync and StopAsync; the
        // handler itself checks only the pause flag.
        _receiver.FrameReceived += OnFrameReceived;
    }

    public async Task StartAsync()
    {
        if (_isConnected) return;

        await _receiver.StartAsync().ConfigureAwait(false);
        _isConnected = true;

        // Send GET manufacturer info once per connect.
        if (!_getManufacturerInfoSentThisSession)
        {
            // The flag is set before sending, so a failed or throwing send is not retried until
            // StopAsync clears it.
            _getManufacturerInfoSentThisSession = true;
            try
            {
                var mfgPayload = CanGetManufacturerInfoRequestBuilder.Build();
                // Only manufacturer info is requested here; the UUID request is sent later, once
                // the manufacturer info reply is handled in OnFrameReceived.
                var mfgOk = await _command.SendFrameAsync(CanConfig.CanIds.BmsManufacturerInfoRequest, mfgPayload).ConfigureAwait(false);
                if (!mfgOk)
                    _logger.LogWarning("CanTelemetryService: GET manufacturer info CAN TX failed (id 0x{Id:X3})", CanConfig.CanIds.BmsManufacturerInfoRequest);
                else
                    _logger.LogDebug("CanTelemetryService: GET manufacturer info CAN TX sent");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CanTelemetryService: GET manufacturer info CAN TX exception");
            }
        }

        // Clears mux completion tracking so the Is*Complete checks for this connection start from
        // nothing.
        _store.ResetMuxUiReadiness();

        // Fallback: re-fire snapshot when no PackValues arrived within the fallback interval
        _fallbackTimer = new Timer(OnFallbackTick, null,
            CanConfig.SnapshotFallbackInterval,
            CanConfig.SnapshotFallbackInterval);

        _logger.LogInformation("CanTelemetryService: started (fallback interval {Ms}ms)",
            CanConfig.SnapshotFallbackInterval.TotalMilliseconds);
    }

    public async Task StopAsync()
    {
        if (!_isConnected) return;

        // Cleared first so the fallback tick and the delayed UUID task see the disconnect as soon
        // as possible.
        _isConnected = false;
        // Timer.Dispose() does not wait for a callback already running; that callback still exits
        // early because _isConnected is now false.
        _fallbackTimer?.Dispose();
        _fallbackTimer = null;
        _getUuidReassembler.Reset();
        _manufacturerInfoReassembler.Reset();
        _getUuidSentThisSession = false;
        _getManufacturerInfoSentThisSession = false;
        _manufacturerInfoReceivedThisSession = false;
        await _receiver.StopAsync().ConfigureAwait(false);
        // Reset after the receiver stops, so the next session always starts unpaused.
        _isPaused = false;

        _logger.LogInformation("CanTelemetryService: stopped");
    }

    /// <summary>
    /// Frames are dropped and fallback ticks skipped while paused, but the receiver keeps running
    /// and no store or session state is reset.
    /// </summary>
    public void Pause()
    {
        _isPaused = true;
        _logger.LogInformation("[FW] telemetry paused");
    }

    public void Resume()
    {
        _isPaused = false;
        _logger.LogInformation("[FW] telemetry resumed");
    }

    public void Dispose()
    {
        // Blocks on StopAsync; this is a no-op when not connected, after which the frame handler
        // is detached.
        StopAsync().GetAwaiter().GetResult();
        _receiver.FrameReceived -= OnFrameReceived;
    }

    // ── Frame dispatcher ──────────────────────────────────────────────────────

    private void OnFrameReceived(uint id, byte[] data)
    {
        // Paused frames are discarded, not queued, so store values stay frozen until Resume.
        if (_isPaused) return;
        // The try covers decoding, store updates and event handlers, so any exception is logged
        // and does not propagate back into the receiver's FrameReceived invocation.
        try
        {
        switch (id)
        {
            // PackValues — primary snapshot trigger
            case CanConfig.CanIds.PackValuesP0:
            {
                // PackValues is the only frame that fires a snapshot on every decode; the fallback
                // timer measures staleness against the store's PackValues timestamp.
                var v = PackValuesDecoder.Decode(data, _logger);
                if (v is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(v);
                FireSnapshot();
                break;
            }

            // PackMinimumMaximumValues
            case CanConfig.CanIds.PackMinimumMaximumValues:
            {
                // Frames that do not trigger a snapshot only update the store; their values appear
                // in the next snapshot fired by another frame or the timer.
                var v = PackMinimumMaximumValuesDecoder.Decode(data, _logger);
                if (v is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(v);
                break;
            }

            // StringStateEstimation
            case CanConfig.CanIds.StringStateEst:
            {
                var v = StringStateEstimationDecoder.Decode(data, _logger);
                if (v is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(v);
                break;
            }

            // PackStateEstimation
            case CanConfig.CanIds.PackStateEst:
            {
                var v = PackStateEstimationDecoder.Decode(data, _logger);
                if (v is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(v);
                break;
            }

            // BmsState
            case CanConfig.CanIds.BmsState:
            {
                var v = BmsStateDecoder.Decode(data, _logger);
                if (v is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(v);
                break;
            }

            // CellVoltages mux
            case CanConfig.CanIds.CellVoltages:
            {
                var c = CellVoltagesDecoder.Decode(data, _logger);
                if (c is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(c);

                // A snapshot fires only after every mux entry of the group is seen; tracking is
                // reset before firing so the next round counts from zero.
                if (_store.IsVoltagesComplete())
                {
                    _store.ResetVoltagesMuxTracking();
                    FireSnapshot();
                }
                break;
            }

            // Temperatures mux
            case CanConfig.CanIds.CellTemperatures:
            {
                var c = TemperatureDecoder.Decode(data, _logger);
                if (c is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(c);

                if (_store.IsTemperaturesComplete())
                {
                    _store.ResetTempsMuxTracking();
                    FireSnapshot();
                }
                break;
            }

            // PcbTemperatures mux
            case CanConfig.CanIds.PcbTemperatures:
            {
                var c = PcbTemperaturesDecoder.Decode(data, _logger);
                if (c is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(c);

                if (_store.IsPcbTemperaturesComplete())
                {
                    _store.ResetPcbTempsMuxTracking();
                    FireSnapshot();
                }
                break;
            }

            // PackLimits
            case CanConfig.CanIds.StringState:
            {
                var v = PackLimitsDecoder.Decode(data, _logger);
                if (v is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(v);
                break;
            }

            // BalancingStatus mux
            case CanConfig.CanIds.BalancingStatus:
            {
                var c = BalancingStatusDecoder.Decode(data, _logger);
                if (c is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _store.Apply(c);

                if (_store.IsBalancingComplete())
                {
                    // Unlike the other mux groups, the snapshot here is built before tracking is
                    // reset, so it is taken while the store still reports balancing as complete.
                    FireSnapshot();
                    _store.ResetBalancingMuxTracking();
                }
                break;
            }

            // BmsDebug
            case CanConfig.CanIds.BmsDebugInfo:
            {
                var d = BmsDebugDecoder.Decode(data, _logger);
                if (d is null) { _logger.LogDebug("CanTelemetryService: skipped null decode for ID 0x{Id:X3}", id); break; }
                _debugStore.Apply(d);
                // Debug frames bypass the main store and raise OnDebugUpdated with a fresh debug
                // snapshot on every decoded frame.
                OnDebugUpdated?.Invoke(_debugStore.GetSnapshot());
                break;
            }

            // GET UUID response
            case CanConfig.CanIds.BmsServiceResponse:
            {
                // Nothing happens until the reassembler reports a finished response with a
                // non-null UUID.
                if (!_getUuidReassembler.TryConsume(data, out var status, out var uuid) || uuid is null)
                    break;
                var uuidStr = CanGetUuidFormat.ToLowerHyphenated(uuid);
                // The UUID is stored whatever the status byte is; status only chooses the log
                // level and message.
                _deviceInfoStore.ApplyDeviceUuid(uuidStr);
                if (status == 0)
                    _logger.LogInformation("CAN BMS UUID: {Uuid}", uuidStr);
                else if (status == 1)
                    _logger.LogWarning("CAN BMS UUID: not assigned (status=1); raw: {Uuid}", uuidStr);
                else
                    _logger.LogWarning("CAN BMS UUID: unexpected status 0x{Status:X2}; raw: {Uuid}", status, uuidStr);
                break;
            }

            // GET manufacturer info response
            case CanConfig.CanIds.BmsManufacturerInfoResponse:
            {
                // Firmware version is applied on every complete reply, but the UUID request below
                // is scheduled only for the first one in a session.
                if (!_manufacturerInfoReassembler.TryConsume(data, out var major, out var minor, out var deviceId) || deviceId is null)
                    break;
                _deviceInfoStore.ApplyFirmwareVersion(major, minor);
                var idStr = FormatManufacturerDeviceIdForLog(deviceId);
                _logger.LogInformation(
                    "CAN BMS manufacturer info: FW {Major}.{Minor}, device id ({Len} bytes): {DeviceId}",
                    major, minor, deviceId.Length, idStr);
                if (!_manufacturerInfoReceivedThisSession)
                {
                    _manufacturerInfoReceivedThisSession = true;
                    // Fire-and-forget task; its own try/catch logs failures because nothing
                    // observes the returned task.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(50).ConfigureAwait(false);
                            // After the 50 ms delay the request is skipped if StopAsync ran
                            // meanwhile or a UUID request was already sent this session.
                            if (!_getUuidSentThisSession && _isConnected)
                            {
                                // Set before sending, so a failed send is not retried within the
                                // session.
                                _getUuidSentThisSession = true;
                                var getUuidPayload = CanGetUuidRequestBuilder.Build(0);
                                var ok = await _command.SendFrameAsync(CanConfig.CanIds.BmsServiceRequest, getUuidPayload).ConfigureAwait(false);
                                if (!ok)
                                    _logger.LogWarning("CanTelemetryService: GET UUID CAN TX failed (id 0x{Id:X3})", CanConfig.CanIds.BmsServiceRequest);
                                else
                                    _logger.LogDebug("CanTelemetryService: GET UUID CAN TX sent (after manufacturer info)");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "CanTelemetryService: GET UUID CAN TX exception (delayed)");
                        }
                    });
                }
                break;
            }
        }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CanTelemetryService: unhandled exception processing frame ID 0x{Id:X3}", id);
        }
    }

    /// <summary>ASCII text when bytes are printable; otherwise uppercase hex (for log readability).</summary>
    private static string FormatManufacturerDeviceIdForLog(byte[] devId)
    {
        // Example: {0x41, 0x42} gives "AB", while {0x41, 0x00} fails the range check and gives
        // "4100".
        if (devId.Length == 0)
            return "(empty)";
        var printable = true;
        foreach (var b in devId)
        {
            // Printable means space (0x20) through tilde (0x7E); a single byte outside that range
            // switches the whole ID to hex.
            if (b < 0x20 || b > 0x7E)
            {
                printable = false;
                break;
            }
        }

        return printable
            ? Encoding.ASCII.GetString(devId)
            : Convert.ToHexString(devId);
    }

    private void FireSnapshot()
    {
        // The snapshot is built from the whole store, so it carries the latest values of every
        // frame type, not only the one that triggered it.
        var snapshot = CanSnapshotAdapter.ToSnapshot(_store, _logger);
        OnDashboardUpdated?.Invoke(snapshot);
    }

    private void OnFallbackTick(object? _)
    {
        if (!_isConnected || _isPaused) return;

        // Example: if the last PackValues arrived 1.5 intervals ago, age exceeds the interval and
        // a snapshot fires on every tick until PackValues resume.
        var age = DateTime.UtcNow - _store.LastUpdated_PackValues;
        if (age > CanConfig.SnapshotFallbackInterval)
        {
            _logger.LogDebug("CanTelemetryService: fallback snapshot (no PackValues for {Ms:F0}ms)", age.TotalMilliseconds);
            // An unhandled exception in a System.Threading.Timer callback would terminate the
            // process, so snapshot and handler failures are caught and logged here.
            try
            {
                FireSnapshot();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CanTelemetryService: unhandled exception in fallback snapshot");
            }
        }
    }
}
