/*
 * Posts the latest telemetry snapshot and the current debug state as JSON to one cloud endpoint,
 * on two independent timer loops. StartAsync checks the configuration, builds and validates the
 * upload URI, captures the app version, and launches both loops under one shared cancellation
 * source. StopAsync cancels that source, waits for both loops, then clears the run state so a
 * later start begins fresh. On each tick a loop takes its own semaphore without waiting, runs one
 * upload and releases it. Each upload reads the UUID and firmware version from the device info
 * store, timestamps and serializes a payload, POSTs it, and logs previews of the request and
 * response. Upload failures are logged and swallowed, so one bad cycle does not stop its loop.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using BMS.Desktop.Core.Can.Models;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Services;

/// <summary>
/// Uploads CAN telemetry data to cloud server. Handles both realtime and debug data streams
/// with independent scheduling and configurable intervals.
/// </summary>
public sealed class CanCloudUploadService : ICanCloudUploadService
{
    /// <summary>
    /// Upper bound on characters of a request or response body written to the log; longer bodies
    /// are cut by TruncateForLog.
    /// </summary>
    private const int MaxLoggedBodyPreviewChars = 512;

    private readonly TelemetryService _telemetryService;
    private readonly DebugStateStore _debugStateStore;
    private readonly CanDeviceInfoStore _deviceInfoStore;
    private readonly HttpClient _httpClient;
    private readonly CanCloudUploadConfig _config;
    private readonly ILogger<CanCloudUploadService> _logger;
    /// <summary>
    /// Shared by both upload paths, so realtime and debug payloads get identical camelCase,
    /// unindented JSON.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Non-null only between a successful StartAsync and the end of StopAsync; StopAsync uses null
    /// to mean there is nothing to stop.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _realtimeTask;
    private Task? _debugTask;
    /// <summary>
    /// Set only once the concatenated URL parses as a URI, and cleared by StopAsync only after both
    /// loops have finished. The uploads can therefore use it non-null for as long as they run.
    /// </summary>
    private string? _uploadUri;
    private string? _appVersion;

    // Synchronization for preventing overlapping uploads
    private readonly SemaphoreSlim _realtimeLock = new(1, 1);
    private readonly SemaphoreSlim _debugLock = new(1, 1);

    public CanCloudUploadService(
        TelemetryService telemetryService,
        DebugStateStore debugStateStore,
        CanDeviceInfoStore deviceInfoStore,
        HttpClient httpClient,
        CanCloudUploadConfig config,
        ILogger<CanCloudUploadService> logger)
    {
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _debugStateStore = debugStateStore ?? throw new ArgumentNullException(nameof(debugStateStore));
        _deviceInfoStore = deviceInfoStore ?? throw new ArgumentNullException(nameof(deviceInfoStore));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Camel case makes a property such as BoardUuid appear on the wire as boardUuid.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        };
    }

    public Task StartAsync()
    {
        // Each early return here leaves _cts null, so no loop runs and a later StopAsync returns
        // at once.
        if (!_config.Enabled)
        {
            _logger.LogInformation("CAN cloud upload service is disabled in configuration");
            return Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(_config.ApiBaseUrl))
        {
            _logger.LogWarning("CAN cloud upload service: ApiBaseUrl is empty, uploads will be skipped");
            return Task.CompletedTask;
        }

        try
        {
            // TrimEnd keeps a base URL that ends in "/" from doubling the slash when UploadPath
            // starts with "/". The path is appended unchanged, so without a leading slash it runs
            // straight into the host or last segment.
            var uploadUri = _config.ApiBaseUrl.TrimEnd('/') + _config.UploadPath;
            // Validate URI (absolute URL only; path is appended as-is)
            _ = new Uri(uploadUri);
            _uploadUri = uploadUri;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CAN cloud upload service: Invalid API URL configuration");
            return Task.CompletedTask;
        }

        _appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";

        _cts = new CancellationTokenSource();
        // Both loops share one token, so a single Cancel in StopAsync ends them both. If the token
        // is already cancelled before a task starts, that task ends as canceled, which StopAsync's
        // catch absorbs.
        _realtimeTask = Task.Run(() => RunRealtimeLoopAsync(_cts.Token), _cts.Token);
        _debugTask = Task.Run(() => RunDebugLoopAsync(_cts.Token), _cts.Token);

        _logger.LogInformation(
            "CAN cloud upload service started: realtime={RealtimeInterval}s, debug={DebugInterval}s",
            _config.RealtimeIntervalSeconds,
            _config.DebugIntervalSeconds);

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts == null)
        {
            return;
        }

        _logger.LogInformation("CAN cloud upload service stopping...");
        // Cancelling interrupts each loop's pending WaitForNextTickAsync, and any in-flight POST,
        // so the WhenAll below completes promptly.
        _cts.Cancel();

        try
        {
            if (_realtimeTask != null && _debugTask != null)
            {
                await Task.WhenAll(_realtimeTask, _debugTask).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during CAN cloud upload service shutdown");
        }
        finally
        {
            // The cleanup runs even if a loop faulted. Clearing these fields lets StartAsync be
            // called again with a new source and new tasks.
            _cts.Dispose();
            _cts = null;
            _realtimeTask = null;
            _debugTask = null;
            _uploadUri = null;
        }

        _logger.LogInformation("CAN cloud upload service stopped");
    }

    private async Task RunRealtimeLoopAsync(CancellationToken cancellationToken)
    {
        // PeriodicTimer requires a positive period, so a zero or negative interval setting throws
        // here, outside the try. The task then faults, and that surfaces as the warning logged by
        // StopAsync. The first upload happens one full interval after start, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_config.RealtimeIntervalSeconds));

        try
        {
            // The loop exits only through the OperationCanceledException that cancellation raises.
            // Ticks missed while an upload ran are coalesced, so a slow upload causes at most one
            // immediate follow-up tick rather than a burst.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // Prevent overlapping uploads: if previous upload still in progress, skip this cycle
                if (!await _realtimeLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                {
                    _logger.LogDebug("Skipping realtime upload: previous upload still in progress");
                    continue;
                }

                try
                {
                    await UploadRealtimeAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Release sits in finally so that an exception escaping the upload cannot
                    // leave the semaphore held. A held semaphore would make every later tick skip.
                    _realtimeLock.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown
        }
        catch (Exception ex)
        {
            // Reaching here ends this loop for good; the other loop keeps running until StopAsync.
            _logger.LogError(ex, "Fatal error in realtime upload loop");
        }
    }

    private async Task RunDebugLoopAsync(CancellationToken cancellationToken)
    {
        // Same structure as the realtime loop, but with its own interval and semaphore, so a slow
        // debug upload never delays realtime uploads.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_config.DebugIntervalSeconds));

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // Prevent overlapping uploads: if previous upload still in progress, skip this cycle
                if (!await _debugLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                {
                    _logger.LogDebug("Skipping debug upload: previous upload still in progress");
                    continue;
                }

                try
                {
                    await UploadDebugAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _debugLock.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in debug upload loop");
        }
    }

    private async Task UploadRealtimeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A null snapshot means no telemetry has been received yet, so this tick is skipped
            // without sending anything.
            var snapshot = _telemetryService.LatestSnapshot;
            if (snapshot == null)
            {
                _logger.LogDebug("Skipping realtime upload: no snapshot available");
                return;
            }

            var boardUuid = _deviceInfoStore.DeviceUuid;
            var fwVersion = _deviceInfoStore.FirmwareVersion;
            // An empty UUID only produces a warning; the payload is still sent with that empty or
            // null value.
            if (string.IsNullOrEmpty(boardUuid))
            {
                _logger.LogWarning("Realtime upload: UUID is empty");
            }

            // The division by 100 is used only for the log line, and the payload carries the raw
            // snapshot. For example, PackVoltage 5230 and Current -1250 log as 52.3 V and -12.5 A.
            var voltage = snapshot.PackVoltage / 100.0;
            var current = snapshot.Current / 100.0;
            _logger.LogInformation(
                "Uploading realtime payload: uuid={Uuid} soc={Soc}% voltage={Voltage:F1}V current={Current:F1}A",
                boardUuid,
                snapshot.Soc,
                voltage,
                current);

            var payload = new CanRealtimeUploadPayload
            {
                TimestampIst = IndiaStandardTime.Now(), // DateTime in IST
                BoardUuid = boardUuid,
                Snapshot = snapshot,
                AppVersion = _appVersion ?? "unknown",
                FwVersion = fwVersion,
            };

            // The byte count is measured in UTF-8 because StringContent below encodes the same
            // string as UTF-8, so the logged size matches the body sent.
            var jsonPayload = JsonSerializer.Serialize(payload, _jsonOptions);
            var requestBytes = System.Text.Encoding.UTF8.GetByteCount(jsonPayload);
            _logger.LogInformation(
                "CAN cloud POST realtime request: {Method} {Uri} contentType=application/json; charset=utf-8 bytes={RequestBytes} bodyPreview={RequestPreview}",
                "POST",
                _uploadUri,
                requestBytes,
                TruncateForLog(jsonPayload));
            using var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

            // The null-forgiving operator relies on the StartAsync invariant that the loops run
            // only after _uploadUri has been set.
            using var response = await _httpClient.PostAsync(_uploadUri!, content, cancellationToken).ConfigureAwait(false);

            // A non-success status does not throw; it is only logged along with the reason phrase
            // and a body preview.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var responseBytes = System.Text.Encoding.UTF8.GetByteCount(responseBody);
            _logger.LogInformation(
                "CAN cloud POST realtime response: {StatusCode} {ReasonPhrase} bytes={ResponseBytes} bodyPreview={ResponsePreview}",
                (int)response.StatusCode,
                response.ReasonPhrase ?? response.StatusCode.ToString(),
                responseBytes,
                TruncateForLog(responseBody));
        }
        catch (Exception ex)
        {
            // This catches everything, including cancellation during a POST at shutdown. In that
            // case the loop then ends at its next wait on the cancelled token.
            _logger.LogError(ex, "Failed to upload realtime payload");
        }
    }

    private async Task UploadDebugAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Gate: a snapshot with NoTasks of zero or less is treated as not yet populated, for
            // example just after a connection, and is not sent.
            var debugSnapshot = _debugStateStore.GetSnapshot();

            // Don't upload if debug data is not ready yet (e.g. just after connecting)
            if (debugSnapshot.NoTasks <= 0)
            {
                _logger.LogDebug("Skipping debug upload: debug data not ready (NoTasks=0)");
                return;
            }

            var boardUuid = _deviceInfoStore.DeviceUuid;
            var fwVersion = _deviceInfoStore.FirmwareVersion;
            if (string.IsNullOrEmpty(boardUuid))
            {
                _logger.LogWarning("Debug upload: UUID is empty");
            }

            _logger.LogInformation(
                "Uploading debug payload: uuid={Uuid} tasks={Tasks} cans={Cans} cmus={Cmus}",
                boardUuid,
                debugSnapshot.NoTasks,
                debugSnapshot.NoCans,
                debugSnapshot.NoCmus);

            // Same envelope as the realtime payload, carrying the debug snapshot in place of
            // telemetry.
            var payload = new CanDebugUploadPayload
            {
                TimestampIst = IndiaStandardTime.Now(), // DateTime in IST
                BoardUuid = boardUuid,
                Debug = debugSnapshot,
                AppVersion = _appVersion ?? "unknown",
                FwVersion = fwVersion,
            };

            var jsonPayload = JsonSerializer.Serialize(payload, _jsonOptions);
            var requestBytes = System.Text.Encoding.UTF8.GetByteCount(jsonPayload);
            _logger.LogInformation(
                "CAN cloud POST debug request: {Method} {Uri} contentType=application/json; charset=utf-8 bytes={RequestBytes} bodyPreview={RequestPreview}",
                "POST",
                _uploadUri,
                requestBytes,
                TruncateForLog(jsonPayload));
            using var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

            using var response = await _httpClient.PostAsync(_uploadUri!, content, cancellationToken).ConfigureAwait(false);

            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var responseBytes = System.Text.Encoding.UTF8.GetByteCount(responseBody);
            _logger.LogInformation(
                "CAN cloud POST debug response: {StatusCode} {ReasonPhrase} bytes={ResponseBytes} bodyPreview={ResponsePreview}",
                (int)response.StatusCode,
                response.ReasonPhrase ?? response.StatusCode.ToString(),
                responseBytes,
                TruncateForLog(responseBody));
        }
        catch (Exception ex)
        {
            // Swallowed so that the debug loop continues on its next tick.
            _logger.LogError(ex, "Failed to upload debug payload");
        }
    }

    /// <summary>Single-line, length-capped preview for logs (full bodies remain on the wire).</summary>
    private static string TruncateForLog(string? text)
    {
        // Null and empty bodies both log as "(empty)", so an empty response is distinguishable
        // from a missing log field.
        if (string.IsNullOrEmpty(text))
        {
            return "(empty)";
        }

        // For example, a 600-character body logs as its first 512 characters followed by
        // "…(truncated)", while a 512-character body logs unchanged.
        return text.Length <= MaxLoggedBodyPreviewChars
            ? text
            : string.Concat(text.AsSpan(0, MaxLoggedBodyPreviewChars), "…(truncated)");
    }
}
