using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Telemetry;

/// <summary>
/// Polls the dashboard snapshot on a background loop and hands the newest one to UI subscribers.
/// Snapshots injected from the serial read loop go through the same delivery path.
/// </summary>
public class TelemetryService : IDisposable
{
    private readonly BmsClient _bmsClient;
    private readonly ISerialService _serialService;
    private readonly BmsCommunicationConfig _config;
    private readonly ILogger<TelemetryService> _logger;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    // PF fetch trigger mask: bits 22 and 23 in the 0x44 response
    private const uint PfFetchTriggerMask = (1u << 22) | (1u << 23);

    // Health monitoring
    private int _totalRequests = 0;
    private int _successfulRequests = 0;
    private int _failedRequests = 0;
    private long _totalLatencyMs = 0;
    private DateTime _lastHealthLogTime = DateTime.Now;
    private int _consecutiveFailures = 0;

    // The UI subscribes to SnapshotUpdated, so deliveries are coalesced
    // and always carry the latest snapshot.
    private int _snapshotGeneration;
    private int _uiDeliveryPosted;
    private int _snapshotDeliveryMissed;

    public event EventHandler<DashboardSnapshotResponse?>? SnapshotUpdated;
    public event Action<DashboardSnapshotResponse?>? SnapshotReceived;

    public DashboardSnapshotResponse? LatestSnapshot { get; private set; }

    /// <summary>
    /// Read on every poll, so a change applies from the next request without restarting the loop.
    /// </summary>
    public ushort SelectedPackSubIndex { get; set; } = 0x0001;

    public TelemetryService(BmsClient bmsClient, ISerialService serialService, BmsCommunicationConfig config, ILogger<TelemetryService> logger)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Turns false as soon as Stop cancels, even while the loop task may still be finishing.
    /// </summary>
    public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;

    public void Start(TimeSpan? interval = null)
    {
        // Any running loop is cancelled first so two loops never poll at once. Counters are then
        // reset for the new run.
        Stop();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The same interval also paces the retries while disconnected.
        var pollInterval = interval ?? TimeSpan.FromSeconds(2);

        // Reset health counters
        _totalRequests = 0;
        _successfulRequests = 0;
        _failedRequests = 0;
        _totalLatencyMs = 0;
        _consecutiveFailures = 0;
        _lastHealthLogTime = DateTime.Now;

        _logger.LogInformation("TelemetryService started with interval {Interval}ms", pollInterval.TotalMilliseconds);

        _loopTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // No request is counted while disconnected, so the health figures cover only real
                // attempts.
                if (!_serialService.IsConnected)
                {
                    _logger.LogInformation("Telemetry polling skipped: not connected");
                    try { await Task.Delay(pollInterval, token); } catch (TaskCanceledException) { break; }
                    continue;
                }

                var stopwatch = Stopwatch.StartNew();
                try
                {
                    _logger.LogDebug("Requesting dashboard snapshot for pack sub-index 0x{Pack:X4}", SelectedPackSubIndex);
                    _totalRequests++;

                    // Awaited without the token, so Stop cannot interrupt a request already in
                    // flight.
                    var snapshot = await _bmsClient.GetDashboardSnapshotAsync(SelectedPackSubIndex);
                    stopwatch.Stop();

                    _successfulRequests++;
                    // Latency is summed only for successes, which matches the divisor in the
                    // health summary. The PF fetch below runs after the stopwatch stops, so its
                    // time is not included.
                    _totalLatencyMs += stopwatch.ElapsedMilliseconds;
                    _consecutiveFailures = 0; // Reset on success

                    // If bits 22/23 set, fetch PF flags (0x46)
                    // Only for DaYa v1 boards. Other board types skip this fetch.
                    if (snapshot is not null && _config.BoardType == BoardType.DaYaV1 && (snapshot.Protections & PfFetchTriggerMask) != 0)
                    {
                        await EnrichWithPfFlagsAsync(snapshot, SelectedPackSubIndex);
                    }

                    // Published only once enriched: a UI delivery still pending reads
                    // LatestSnapshot and must not see its fault lists while they are appended.
                    LatestSnapshot = snapshot;

                    if (snapshot is not null)
                    {
                        // Raised synchronously on the polling thread. SnapshotUpdated is the
                        // UI-thread event.
                        SnapshotReceived?.Invoke(snapshot);
                    }

                    _logger.LogDebug(
                        "Telemetry received dashboard snapshot for pack {PackNumber} in {Latency}ms",
                        snapshot?.PackNumber ?? 0,
                        stopwatch.ElapsedMilliseconds);

                    // Dispatch on the UI thread with the freshest snapshot.
                    if (snapshot is not null)
                    {
                        // The generation is bumped before scheduling so that a delivery already
                        // running sees the newer snapshot and loops again.
                        Interlocked.Increment(ref _snapshotGeneration);
                        ScheduleSnapshotUiDelivery();
                    }
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    _failedRequests++;
                    _consecutiveFailures++;
                    _logger.LogWarning(ex, "Telemetry polling failed for pack sub-index 0x{Pack:X2}: {ErrorMessage}", SelectedPackSubIndex, ex.Message);

                    // Circuit-breaker: if 5 consecutive failures, back off for 10s
                    if (_consecutiveFailures >= 5)
                    {
                        _logger.LogWarning("5 consecutive telemetry failures detected, pausing for 10 seconds");
                        try { await Task.Delay(TimeSpan.FromSeconds(10), token); } catch (TaskCanceledException) { break; }
                        // Reset after the pause, so each further run of 5 failures brings another
                        // 10-second pause. The normal poll delay still follows it.
                        _consecutiveFailures = 0;
                    }
                }

                LogHealthSummaryIfNeeded();

                // The delay starts after the request ends. With a 2 s interval and a 300 ms reply,
                // the period is about 2.3 s.
                try { await Task.Delay(pollInterval, token); } catch (TaskCanceledException) { break; }
            }
        }, token);
    }

    /// <summary>
    /// Inject a solicited snapshot received on the serial read loop thread.
    /// Updates state and schedules a UI-thread notification once.
    /// </summary>
    public void InjectSnapshot(DashboardSnapshotResponse snapshot)
    {
        LatestSnapshot = snapshot;
        Interlocked.Increment(ref _snapshotGeneration);
        ScheduleSnapshotUiDelivery();
    }

    /// <summary>
    /// Ensures at most one UI-thread delivery is pending at a time;
    /// Interlocked keeps concurrent callers from posting twice.
    /// </summary>
    private void ScheduleSnapshotUiDelivery()
    {
        // Only the caller that switches the flag from 0 to 1 posts. Every other caller just raises
        // the missed flag.
        if (Interlocked.CompareExchange(ref _uiDeliveryPosted, 1, 0) == 0)
        {
            Dispatcher.UIThread.Post(DeliverSnapshotsToSubscribers, DispatcherPriority.Background);
        }
        else
        {
            // Another delivery already pending; re-deliver once after the current one
            // so a snapshot that arrived during dispatch still reaches the UI.
            Interlocked.Exchange(ref _snapshotDeliveryMissed, 1);
        }
    }

    private void DeliverSnapshotsToSubscribers()
    {
        try
        {
            int generationBefore;
            do
            {
                // Re-read on each pass, so several snapshots arriving close together collapse into
                // callbacks carrying only the newest.
                var snapshot = LatestSnapshot;
                if (snapshot is null)
                {
                    // After ClearSnapshot the pending delivery sends nothing. ClearSnapshot posts
                    // its own null notification.
                    return;
                }

                // Read before the callback. If the generation moves during it, the loop delivers
                // again.
                generationBefore = Volatile.Read(ref _snapshotGeneration);
                SnapshotUpdated?.Invoke(this, snapshot);
            }
            while (generationBefore != Volatile.Read(ref _snapshotGeneration));
        }
        finally
        {
            // The posted flag is cleared before the missed flag is checked. A caller arriving in
            // between then posts for itself instead of being dropped.
            Interlocked.Exchange(ref _uiDeliveryPosted, 0);
            if (Interlocked.Exchange(ref _snapshotDeliveryMissed, 0) != 0)
            {
                ScheduleSnapshotUiDelivery();
            }
        }
    }

    public void ClearSnapshot()
    {
        LatestSnapshot = null;
        // Bypasses the coalescing flags, so the null notification is always posted even when a
        // delivery is pending.
        Dispatcher.UIThread.Post(() => SnapshotUpdated?.Invoke(this, null), DispatcherPriority.Background);
    }

    public void Stop()
    {
        if (_cts == null)
        {
            return;
        }
        _cts.Cancel();
        // Waits at most 1 second. A loop still inside a request keeps running until it next
        // reaches the token, and errors from the wait are ignored.
        try { _loopTask?.Wait(TimeSpan.FromSeconds(1)); } catch { /* ignore shutdown errors */ }
        _cts.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Logs a health summary every 5 minutes with success rate and average latency.
    /// </summary>
    private void LogHealthSummaryIfNeeded()
    {
        if ((DateTime.Now - _lastHealthLogTime).TotalMinutes >= 5)
        {
            // Integer average over successes only, and 0 when there are none. For example, 3
            // successes totalling 250 ms give 83 ms.
            long avgLatency = _successfulRequests > 0 ? _totalLatencyMs / _successfulRequests : 0;
            // Status reflects only the current run of failures, not the overall failure ratio.
            string status = _consecutiveFailures > 0 ? "DEGRADED" : "OK";

            _logger.LogInformation(
                "Telemetry health: {Status} | Avg latency: {AvgLatency}ms | Success: {Success} | Failures: {Failures}",
                status,
                avgLatency,
                _successfulRequests,
                _failedRequests);

            _lastHealthLogTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Fetches PF flags (0x46) and appends decoded messages to the snapshot.
    /// Adds to ActivePermanentFaults when bit 22 is set and to ActiveAutoProtections
    /// when bit 23 is set, before the snapshot is dispatched to the UI.
    /// Error: Logged and swallowed so snapshot display is unaffected.
    /// </summary>
    private async Task EnrichWithPfFlagsAsync(DashboardSnapshotResponse snapshot, ushort packSubIndex)
    {
        try
        {
            _logger.LogDebug("Fetching PF flags (0x46) for pack 0x{Pack:X4} due to trigger bits", packSubIndex);

            var pfResponse = await _bmsClient.GetPfFlagsAsync(packSubIndex);
            if (pfResponse is not null)
            {
                var pfMessages = BitfieldDecoder.DecodePfFlags(pfResponse.PfFlags);
                // Both fields are decoded whenever a reply arrives, but each list is appended only
                // when its own trigger bit is set.
                if ((snapshot.Protections & (1u << 22)) != 0)
                {
                    snapshot.ActivePermanentFaults.AddRange(pfMessages);
                }

                var autoMessages = BitfieldDecoder.DecodeAutoProtection(pfResponse.AutoProtection);
                if ((snapshot.Protections & (1u << 23)) != 0)
                {
                    snapshot.ActiveAutoProtections.AddRange(autoMessages);
                }

                _logger.LogDebug(
                    "Enriched snapshot with {PfCount} PF flags and {AutoCount} auto-protection messages",
                    pfMessages.Count,
                    autoMessages.Count);
            }
        }
        catch (Exception ex)
        {
            // Log and swallow: PF fetch failure must not affect the snapshot display
            _logger.LogWarning(ex, "Failed to fetch PF flags (0x46) for pack 0x{Pack:X4}: {Message}. Continuing with trigger-bit messages only.",
                packSubIndex, ex.Message);
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
