/*
 * Periodically asks the connected board for debug info through the BMS client and uploads it to
 * the cloud. StartAsync launches a background loop driven by a PeriodicTimer. On each tick the
 * loop checks the serial connection and board UUID, takes a non-blocking lock, requests debug
 * info, maps it with UartDebugMapper and posts it through the API client. StopAsync cancels the
 * token, awaits the loop and clears its fields so the service can be started again; failures are
 * logged and the next tick tries afresh.
 */
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.UartCloudSync.Mappers;
using BMS.Desktop.Core.UartCloudSync.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.UartCloudSync.Services;

/// <summary>
/// Service for periodically sending debug info requests and uploading responses to cloud API
/// </summary>
public class UartCloudDebugSyncService
{
    private readonly BmsClient _bmsClient;
    private readonly UartCloudApiClient _apiClient;
    private readonly UartCloudConnectionContext _connectionContext;
    private readonly UartCloudSyncConfig _config;
    private readonly ISerialService _serialService;
    private readonly BmsCommunicationConfig _communicationConfig;
    private readonly ILogger<UartCloudDebugSyncService> _logger;
    /// <summary>
    /// Together with _backgroundTask this acts as the running flag: both are null when stopped and
    /// both are set while the loop runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _backgroundTask;
    /// <summary>
    /// Initial and maximum count are 1; it is used with a zero timeout, so a busy tick is skipped
    /// rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    public UartCloudDebugSyncService(
        BmsClient bmsClient,
        UartCloudApiClient apiClient,
        UartCloudConnectionContext connectionContext,
        UartCloudSyncConfig config,
        ISerialService serialService,
        BmsCommunicationConfig communicationConfig,
        ILogger<UartCloudDebugSyncService> logger)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _communicationConfig = communicationConfig ?? throw new ArgumentNullException(nameof(communicationConfig));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Starts the periodic upload background service
    /// </summary>
    public Task StartAsync()
    {
        // A second start while running does nothing.
        if (_backgroundTask != null)
        {
            _logger.LogWarning("UART CLOUD DEBUG → Already started");
            return Task.CompletedTask;
        }

        // Skip UART cloud sync for EV boards (monitoring only, no debug endpoint)
        if (_communicationConfig.BoardType == BoardType.EV)
        {
            // Nothing is created for EV boards, so a later StopAsync finds null fields and returns
            // at once.
            _logger.LogInformation("UART CLOUD SYNC: EV board detected, UART cloud sync skipped");
            return Task.CompletedTask;
        }

        _logger.LogInformation(
            "UART CLOUD DEBUG → Starting upload service (interval: {Interval}s)",
            _config.DebugUploadIntervalSeconds);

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
        // Returns at once if the service was never started or was skipped for an EV board.
        if (_cts == null || _backgroundTask == null)
            return;

        _logger.LogInformation("UART CLOUD DEBUG → Stopping upload service");
        
        // Cancelling makes WaitForNextTickAsync throw inside the loop, which catches it itself, so
        // awaiting the task normally completes cleanly; the catch below covers any cancellation
        // that escapes.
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
        
        _logger.LogInformation("UART CLOUD DEBUG → Stopped");
    }

    /// <summary>
    /// Background loop that requests debug info, sends request, and uploads the response
    /// </summary>
    private async Task UploadLoopAsync(CancellationToken cancellationToken)
    {
        // The interval must be positive for PeriodicTimer. The first tick comes a full interval
        // after start, not immediately: with 30 seconds, the first request goes out about 30 s in.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_config.DebugUploadIntervalSeconds));
        
        try
        {
            // Missed ticks are not queued: if one request outlasts the interval, the next wait
            // returns at once and the later ticks collapse into it.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await TryRequestAndUploadDebugAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("UART CLOUD DEBUG → Upload loop cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UART CLOUD DEBUG → Upload loop terminated with error");
        }
    }

    /// <summary>
    /// Requests debug info via UART and uploads the response
    /// </summary>
    private async Task TryRequestAndUploadDebugAsync(CancellationToken cancellationToken)
    {
        // Check if we have a UUID
        if (!_serialService.IsConnected || string.IsNullOrEmpty(_connectionContext.BoardUuid))
        {
            // The payload is keyed by the board UUID, so without a live connection and a non-empty
            // UUID the tick is skipped at debug level.
            _logger.LogDebug("UART CLOUD DEBUG → Skipping upload, not connected or no UUID");
            return;
        }

        // Prevent concurrent operations
        if (!await _operationLock.WaitAsync(0, cancellationToken))
        {
            // This return comes before the try, so the finally release runs only when the lock was
            // actually taken.
            _logger.LogDebug("UART CLOUD DEBUG → Skipping upload, previous operation still in progress");
            return;
        }

        try
        {
            // 1. Send debug info request and get response
            _logger.LogDebug("UART CLOUD DEBUG → Requesting debug info");
            // No token is passed, so cancellation does not cut short a request already under way;
            // StopAsync waits for it to finish.
            var debugResponse = await _bmsClient.GetDebugInfoAsync();
            
            if (debugResponse != null)
            {
                _logger.LogDebug("UART CLOUD DEBUG → Debug info received");
                _logger.LogDebug("UART CLOUD DEBUG → Received debug info, preparing upload");
                
                // 2. Map DebugInfoResponse to UartDebugPayload
                var payload = UartDebugMapper.Map(
                    debugResponse,
                    _connectionContext.BoardUuid);
            
                // 3. Post to cloud API
                var success = await _apiClient.PostDebugAsync(payload);
                
                // A false result covers disabled sync, HTTP errors and errors caught inside the
                // API client; nothing is resent, and the next tick requests fresh debug info.
                if (!success)
                {
                    _logger.LogWarning("UART CLOUD DEBUG → Upload failed, will retry on next interval");
                }
            }
            else
            {
                _logger.LogWarning("UART CLOUD DEBUG → Received null debug info");
            }
        }
        catch (Exception ex)
        {
            // An exception from the BMS client or the mapper ends only this tick; the loop keeps
            // running.
            _logger.LogError(
                ex,
                "UART CLOUD DEBUG → Error during debug request/upload");
        }
        finally
        {
            _operationLock.Release();
        }
    }
}
