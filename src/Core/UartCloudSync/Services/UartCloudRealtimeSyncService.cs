/*
 * Uploads the most recent dashboard snapshot to the cloud at a fixed interval. The constructor
 * subscribes to the telemetry service's SnapshotReceived event, whose handler overwrites a single
 * cached snapshot under a lock. The background loop started by StartAsync reads that cache on each
 * tick, maps it with UartRealtimeMapper and posts it through the API client. Snapshots arriving
 * between ticks replace one another, so only the latest is sent, and the same snapshot is sent
 * again on later ticks if no newer one arrives.
 */
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Core.UartCloudSync.Mappers;
using BMS.Desktop.Core.UartCloudSync.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.UartCloudSync.Services;

/// <summary>
/// Service for periodically uploading realtime snapshots to cloud API
/// </summary>
public class UartCloudRealtimeSyncService
{
    private readonly UartCloudApiClient _apiClient;
    private readonly UartCloudConnectionContext _connectionContext;
    private readonly UartCloudSyncConfig _config;
    private readonly ISerialService _serialService;
    private readonly TelemetryService _telemetryService;
    private readonly BmsCommunicationConfig _communicationConfig;
    private readonly ILogger<UartCloudRealtimeSyncService> _logger;
    /// <summary>
    /// Written by the event handler and read by the loop, always under _snapshotLock; it is null
    /// until the first snapshot and right after StopAsync.
    /// </summary>
    private DashboardSnapshotResponse? _latestSnapshot;
    private CancellationTokenSource? _cts;
    private Task? _backgroundTask;
    /// <summary>
    /// The upload guard is a semaphore because it is held across awaits, which a lock statement
    /// cannot contain; the plain lock only guards the snapshot reference.
    /// </summary>
    private readonly SemaphoreSlim _uploadLock = new(1, 1);
    private readonly object _snapshotLock = new();

    public UartCloudRealtimeSyncService(
        UartCloudApiClient apiClient,
        UartCloudConnectionContext connectionContext,
        UartCloudSyncConfig config,
        ISerialService serialService,
        TelemetryService telemetryService,
        BmsCommunicationConfig communicationConfig,
        ILogger<UartCloudRealtimeSyncService> logger)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _communicationConfig = communicationConfig ?? throw new ArgumentNullException(nameof(communicationConfig));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // StopAsync does not detach this handler, so snapshots keep filling the cache even while
        // the loop is stopped.
        _telemetryService.SnapshotReceived += OnSnapshotReceived;
    }

    /// <summary>
    /// Runs on whichever thread raises the event and only swaps the reference, so the telemetry
    /// side is never held up by mapping or upload.
    /// </summary>
    private void OnSnapshotReceived(DashboardSnapshotResponse snapshot)
    {
        lock (_snapshotLock)
        {
            _latestSnapshot = snapshot;
        }
    }

    /// <summary>
    /// Starts the periodic upload background service
    /// </summary>
    public Task StartAsync()
    {
        // A second start while running does nothing.
        if (_backgroundTask != null)
        {
            _logger.LogWarning("UART CLOUD REALTIME → Already started");
            return Task.CompletedTask;
        }

        // Skip UART cloud sync for EV boards (monitoring only, no control/diagnostics)
        if (_communicationConfig.BoardType == BoardType.EV)
        {
            // No loop starts for EV boards, though the event handler still caches snapshots.
            _logger.LogInformation("UART CLOUD SYNC: EV board detected, UART cloud sync skipped");
            return Task.CompletedTask;
        }

        _logger.LogInformation(
            "UART CLOUD REALTIME → Starting upload service (interval: {Interval}s)",
            _config.RealtimeUploadIntervalSeconds);

        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool, so StartAsync returns without waiting for the first
        // tick.
        _backgroundTask = Task.Run(async () => await UploadLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the background upload service
    /// </summary>
    public async Task StopAsync()
    {
        if (_cts == null || _backgroundTask == null)
            return;

        _logger.LogInformation("UART CLOUD REALTIME → Stopping upload service");
        
        // Cancelling makes the loop's timer wait throw, which the loop catches itself, so awaiting
        // the task normally completes cleanly.
        _cts.Cancel();
        
        try
        {
            await _backgroundTask;
        }
        catch (OperationCanceledException)
        {
            // Expected
        }
        
        // The source is disposed only after the loop has finished, and the fields are nulled so
        // StartAsync can run again.
        _cts.Dispose();
        _cts = null;
        _backgroundTask = null;

        lock (_snapshotLock)
        {
            // After this, a restart uploads nothing until a snapshot arrives after this moment, so
            // a stale reading is not sent.
            _latestSnapshot = null;
        }
        
        _logger.LogInformation("UART CLOUD REALTIME → Stopped");
    }

    /// <summary>
    /// Background loop that periodically uploads realtime snapshots
    /// </summary>
    private async Task UploadLoopAsync(CancellationToken cancellationToken)
    {
        // The interval must be positive for PeriodicTimer; the first upload comes a full interval
        // after start.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_config.RealtimeUploadIntervalSeconds));
        
        try
        {
            // Missed ticks are not queued: a slow upload is followed by at most one immediate
            // tick.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await TryUploadSnapshotAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("UART CLOUD REALTIME → Upload loop cancelled");
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good; uploads resume only after StopAsync and
            // StartAsync.
            _logger.LogError(ex, "UART CLOUD REALTIME → Upload loop terminated with error");
        }
    }

    /// <summary>
    /// Attempts to upload the latest snapshot if available and skip if already uploading
    /// </summary>
    private async Task TryUploadSnapshotAsync(CancellationToken cancellationToken)
    {
        // Check if we have a UUID
        if (!_serialService.IsConnected || string.IsNullOrEmpty(_connectionContext.BoardUuid))
        {
            // The payload is keyed by the board UUID, so the tick is skipped without a live
            // connection and a non-empty UUID.
            _logger.LogDebug("UART CLOUD REALTIME → Skipping upload, not connected or no UUID");
            return;
        }

        // Get latest snapshot
        DashboardSnapshotResponse? snapshot;
        lock (_snapshotLock)
        {
            // Only the reference is copied under the lock; the mapping and upload work on this
            // local copy, so incoming snapshots are never blocked during the upload.
            snapshot = _latestSnapshot;
        }

        if (snapshot == null)
        {
            // This happens before the first snapshot arrives or right after StopAsync has cleared
            // the cache.
            _logger.LogDebug("UART CLOUD REALTIME → Skipping upload, no snapshot available");
            return;
        }

        // Skip if already uploading
        if (!await _uploadLock.WaitAsync(0, cancellationToken))
        {
            // This return comes before the try, so the finally release runs only when the
            // semaphore was actually taken.
            _logger.LogDebug("UART CLOUD REALTIME → Skipping upload, previous upload still in progress");
            return;
        }

        try
        {
            _logger.LogDebug(
                "UART CLOUD REALTIME → Preparing upload for device {Uuid}",
                _connectionContext.BoardUuid);

            // Map snapshot to cloud payload
            var payload = UartRealtimeMapper.Map(snapshot, _connectionContext.BoardUuid);
            
            // Post to cloud API
            var success = await _apiClient.PostRealtimeAsync(payload);
            
            // A false result covers disabled sync, HTTP errors and errors caught inside the API
            // client. The next tick sends whatever snapshot is cached then, which is this same one
            // if no newer snapshot has arrived.
            if (!success)
            {
                _logger.LogWarning("UART CLOUD REALTIME → Upload failed, will retry on next interval");
            }
        }
        catch (Exception ex)
        {
            // An exception from the mapper or the API client ends only this tick; the loop keeps
            // running.
            _logger.LogError(
                ex,
                "UART CLOUD REALTIME → Error during upload");
        }
        finally
        {
            _uploadLock.Release();
        }
    }
}
