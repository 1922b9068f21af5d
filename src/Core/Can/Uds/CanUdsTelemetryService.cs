/*
 * Runs a background loop that reads groups of fixed-length DIDs and then single variable-length
 * DIDs through the injected UdsClient. It merges the decoded values into one dictionary keyed by
 * DID and turns that dictionary into a DashboardSnapshotResponse raised through
 * OnDashboardUpdated. StartAsync initialises the client before it launches the loop. StopAsync
 * cancels the loop, waits for it, then uninitialises the client, and both calls run under one
 * semaphore so they never overlap. Pause and Resume only flip a flag the loop checks on each pass,
 * and a failed group, DID or cycle is logged and skipped, so a snapshot may carry default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// CAN transport UDS telemetry polling service.
/// 
/// Polls BMS DIDs via CAN and emits <see cref="DashboardSnapshotResponse"/> 
/// for cross-transport compatibility.
/// </summary>
public class CanUdsTelemetryService : IDisposable
{
    /// <summary>
    /// Performs every read; the service awaits each request before sending the next, so it never
    /// has two of its own requests in flight.
    /// </summary>
    private readonly UdsClient _udsClient;
    private readonly UdsConfig _config;
    private readonly ILogger<CanUdsTelemetryService> _logger;
    
    /// <summary>
    /// A new source is created on each start and disposed on stop; its token ends the loop and also
    /// cancels the delays inside it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _pollTask;
    /// <summary>
    /// Volatile because the lifecycle methods write these flags while the poll loop reads them on a
    /// thread-pool thread.
    /// </summary>
    private volatile bool _isRunning;
    /// <summary>
    /// Start resets this, so a Pause called while stopped does not carry over into the next run.
    /// </summary>
    private volatile bool _isPaused;
    /// <summary>
    /// With a single permit, a StartAsync and a StopAsync never interleave; a second Start waits
    /// for the first, then returns early through the _isRunning check.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Raised on the loop's thread-pool thread, not the caller's; if a handler throws, the
    /// exception is logged as a failed cycle and polling continues.
    /// </summary>
    public event Action<DashboardSnapshotResponse>? OnDashboardUpdated;

    public bool IsRunning => _isRunning;

    public CanUdsTelemetryService(UdsClient udsClient, UdsConfig config, ILogger<CanUdsTelemetryService> logger)
    {
        _udsClient = udsClient ?? throw new ArgumentNullException(nameof(udsClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns without work if already running. If InitializeAsync throws, the flags stay cleared,
    /// no loop starts, and the finally still releases the lock.
    /// </summary>
    public async Task StartAsync()
    {
        await _lifecycleLock.WaitAsync();
        try
        {
            if (_isRunning) return;

            _logger.LogInformation("CAN UDS telemetry: Starting (poll interval={Interval}s)", _config.PollInterval.TotalSeconds);

            // Initialize UDS client
            await _udsClient.InitializeAsync();

            _isRunning = true;
            _isPaused = false;
            _cts = new CancellationTokenSource();
            // The token is passed to Task.Run as well as to the loop, so a cancel that lands
            // before the task starts leaves it cancelled without running.
            _pollTask = Task.Run(() => PollLoopAsync(_cts.Token), _cts.Token);

            _logger.LogInformation("CAN UDS telemetry: Started");
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Mirrors StartAsync in reverse: it cancels, waits for the loop to finish, and only then
    /// uninitialises the client, so no read is in progress during teardown.
    /// </summary>
    public async Task StopAsync()
    {
        await _lifecycleLock.WaitAsync();
        try
        {
            if (!_isRunning) return;

            _logger.LogInformation("CAN UDS telemetry: Stopping");

            // Cleared before cancelling so IsRunning reads false while the loop drains; a Start issued
            // before this method finishes waits until it has completed.
            _isRunning = false;
            _cts?.Cancel();

            if (_pollTask != null)
            {
                try
                {
                    // Cancelling during the paused 500 ms delay ends the task with
                    // OperationCanceledException, which is caught here. Cancelling during the
                    // interval delay breaks out of the loop and completes normally instead.
                    await _pollTask;
                }
                catch (OperationCanceledException)
                {
                    // Expected during cancellation
                }
            }

            await _udsClient.UninitializeAsync();

            _cts?.Dispose();
            // Cleared so that the next StartAsync builds a new token source and task.
            _cts = null;
            _pollTask = null;

            _logger.LogInformation("CAN UDS telemetry: Stopped");
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock and does not stop the loop: a cycle already in progress still completes and
    /// emits, and only later passes idle in 500 ms steps.
    /// </summary>
    public void Pause()
    {
        _isPaused = true;
        _logger.LogInformation("[UDS] Telemetry paused");
    }

    public void Resume()
    {
        _isPaused = false;
        _logger.LogInformation("[UDS] Telemetry resumed");
    }

    /// <summary>
    /// Each pass idles if paused; otherwise it polls, builds a snapshot, emits it and waits
    /// PollInterval. Errors inside a cycle are logged and the loop goes on; only cancellation ends
    /// it.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken token)
    {
        _logger.LogInformation("CAN UDS telemetry: Poll loop started");

        while (!token.IsCancellationRequested)
        {
            if (_isPaused)
            {
                // This delay is not inside a try, so cancellation here leaves the loop by
                // exception rather than through the break below.
                await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                continue;
            }

            try
            {
                // Step 1: Read fixed-length DIDs (grouped by name and poll sequentially for serialization)
                var allValues = await PollAllDidsAsync();

                // Step 2: Convert to telemetry snapshot
                var snapshot = BuildSnapshot(allValues);

                // Step 3: Emit to UI
                OnDashboardUpdated?.Invoke(snapshot);
            }
            catch (Exception ex)
            {
                // Covers polling, snapshot building and event handlers alike.
                _logger.LogError(ex, "CAN UDS telemetry: Polling cycle failed");
            }

            // Use custom timing from config (dashboard poll interval)
            try
            {
                // The wait also follows a failed cycle, so a persistent fault is retried once per
                // interval rather than in a tight loop.
                await Task.Delay(_config.PollInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogInformation("CAN UDS telemetry: Poll loop exited");
    }

    /// <summary>
    /// Reads fixed-length groups with one request per group, then variable-length DIDs with one
    /// request each. It returns only what was read successfully, so the dictionary is empty when
    /// every request fails, and BuildSnapshot then fills in defaults.
    /// </summary>
    private async Task<Dictionary<ushort, object>> PollAllDidsAsync()
    {
        var allValues = new Dictionary<ushort, object>();

        // Read fixed-length DID groups sequentially (by name for clearer logs)
        var namedGroups = UdsDidDefinitions.GetNamedDashboardGroups();

        // Each group has its own try, so a failure or negative response affects only that group's
        // DIDs.
        foreach (var (groupName, group) in namedGroups)
        {
            try
            {
                var dids = group.Select(d => d.Did).ToList();
                var response = await _udsClient.ReadDidsAsync(dids);
                var parsed = UdsDidParser.ParseFixedResponse(response, group);

                // A non-positive result contributes nothing for the whole group.
                if (!parsed.IsPositive)
                {
                    if (parsed.NegativeResponseCode.HasValue)
                    {
                        _logger.LogWarning(
                            "UDS: Negative response for {GroupName}, NRC=0x{Nrc:X2} DIDs=[{Dids}]",
                            groupName,
                            parsed.NegativeResponseCode.Value,
                            UdsTrace.FormatDidList(dids));
                    }
                    else
                    {
                        _logger.LogWarning(
                            "UDS: Invalid response for {GroupName} DIDs=[{Dids}]",
                            groupName,
                            UdsTrace.FormatDidList(dids));
                    }
                    continue;
                }

                foreach (var kv in parsed.Values)
                {
                    // Indexer assignment: if two reads return the same DID, the later one wins,
                    // and the variable-length reads below run last.
                    allValues[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "UDS: Failed to poll {GroupName} DIDs=[{Dids}]",
                    groupName,
                    UdsTrace.FormatDidList(group.Select(d => d.Did)));
            }
        }

        // Read variable-length DIDs individually
        foreach (var didDef in UdsDidDefinitions.VariableDashboardDids)
        {
            await PollVariableDid(didDef, allValues);
        }

        return allValues;
    }

    /// <summary>
    /// Merges and handles errors like a fixed group, but for a single DID; a non-positive result
    /// without an NRC is dropped without a warning.
    /// </summary>
    private async Task PollVariableDid(DidDefinition didDef, Dictionary<ushort, object> allValues)
    {
        try
        {
            var response = await _udsClient.ReadDidAsync(didDef.Did);
            var parsed = UdsDidParser.ParseVariableResponse(response, didDef);

            if (!parsed.IsPositive)
            {
                if (parsed.NegativeResponseCode.HasValue)
                {
                    _logger.LogWarning("UDS: Negative response for DID 0x{Did:X4}, NRC=0x{Nrc:X2}", didDef.Did, parsed.NegativeResponseCode.Value);
                }
                return;
            }

            foreach (var kv in parsed.Values)
            {
                allValues[kv.Key] = kv.Value;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UDS: Failed to poll DID 0x{Did:X4} ({Name})", didDef.Did, didDef.Name);
        }
    }

    /// <summary>
    /// Every field comes from this cycle's values only. A DID that is absent, or decoded as a type
    /// other than its getter expects, yields zero or an empty array; for example, if 0x4003 came
    /// back as a ushort, PackVoltage would be 0.
    /// </summary>
    private DashboardSnapshotResponse BuildSnapshot(Dictionary<ushort, object> parsedDids)
    {
        var cellVoltages = GetUShortArray(parsedDids, 0x4030);
        var temperatures = GetShortArray(parsedDids, 0x4031);
        var pcbTemperatures = GetShortArray(parsedDids, 0x4032);
        var environmentTemperatures = GetShortArray(parsedDids, 0x4033);

        // BuildActiveErrors receives the full 64-bit value, while the Errors field keeps only the
        // low 32 bits: 0x1_0000_0001 gives Errors = 1.
        var errors = GetULongValue(parsedDids, 0x4083, 0);
        var warningsBitmap = (uint)GetULongValue(parsedDids, 0x4084, 0);
        var balancing = GetBalancingStatus(parsedDids, 0x4034);

        return new DashboardSnapshotResponse
        {
            PackNumber = 1,

            // Core metrics - PUSH FRESH VALUES ONLY (no caching, no stale data)
            Soc = GetByteValue(parsedDids, 0x4001, 0),
            Soh = GetByteValue(parsedDids, 0x4002, 0),
            PackVoltage = GetUIntValue(parsedDids, 0x4003, 0),
            Current = GetShortValue(parsedDids, 0x4004, 0),

            // Arrays - push actual muxed data as-is
            CellVoltages = cellVoltages,
            CellVoltageConsidered = Array.Empty<bool>(),
            Temperatures = temperatures,
            TemperatureSensorCount = (byte)Math.Min(temperatures.Length, 255),
            PcbTemperatures = pcbTemperatures,
            PcbTempConsidered = pcbTemperatures.Length > 0 ? Enumerable.Repeat(true, pcbTemperatures.Length).ToArray() : Array.Empty<bool>(),
            EnvironmentTemperatures = environmentTemperatures,

            // States - push current values
            BmsState = MapBmsState(GetByteValue(parsedDids, 0x4062, 0)),

            // Persistent measurements - push current values
            StoredCapacity = GetUShortValue(parsedDids, 0x4052, 0),
            FullCapacity = GetUShortValue(parsedDids, 0x4053, 0),

            // Status bitmaps - push current bitmap states
            Errors = (uint)errors,
            ActiveErrors = UdsCanAlertMapper.BuildActiveErrors(errors),
            CycleCount = 0,
            BalancingBitmap = balancing.Bitmap,
            BalancingCells = balancing.ActiveCells,
            Warnings = warningsBitmap,
            Protections = 0,
            Info = 0,
            ActiveWarnings = UdsCanAlertMapper.BuildActiveWarnings(warningsBitmap),
            ActiveProtections = new List<string>(),
            ActiveInfo = new List<string>(),

            // Mux metadata
            MuxCellVoltagesPending = cellVoltages.Length == 0,
            MuxTemperaturesPending = temperatures.Length == 0,
            MuxPcbTemperaturesPending = pcbTemperatures.Length == 0,

            // Cell count derived from actual data length
            CellCount = (byte)Math.Min(cellVoltages.Length, 255)
        };
    }

    /// <summary>
    /// Like the getters below, this accepts only the exact boxed type and tries no numeric
    /// conversion, so any mismatch returns the fallback.
    /// </summary>
    private static byte GetByteValue(Dictionary<ushort, object> dids, ushort did, byte defaultValue)
    {
        return dids.TryGetValue(did, out var value) && value is byte b ? b : defaultValue;
    }

    private static ushort GetUShortValue(Dictionary<ushort, object> dids, ushort did, ushort defaultValue)
    {
        return dids.TryGetValue(did, out var value) && value is ushort us ? us : defaultValue;
    }

    private static short GetShortValue(Dictionary<ushort, object> dids, ushort did, short defaultValue)
    {
        return dids.TryGetValue(did, out var value) && value is short s ? s : defaultValue;
    }

    private static uint GetUIntValue(Dictionary<ushort, object> dids, ushort did, uint defaultValue)
    {
        return dids.TryGetValue(did, out var value) && value is uint ui ? ui : defaultValue;
    }

    private static ulong GetULongValue(Dictionary<ushort, object> dids, ushort did, ulong defaultValue)
    {
        return dids.TryGetValue(did, out var value) && value is ulong ul ? ul : defaultValue;
    }

    private static ushort[] GetUShortArray(Dictionary<ushort, object> dids, ushort did)
    {
        return dids.TryGetValue(did, out var value) && value is ushort[] arr ? arr : Array.Empty<ushort>();
    }

    private static short[] GetShortArray(Dictionary<ushort, object> dids, ushort did)
    {
        return dids.TryGetValue(did, out var value) && value is short[] arr ? arr : Array.Empty<short>();
    }

    private static UdsBalancingStatus GetBalancingStatus(Dictionary<ushort, object> dids, ushort did)
    {
        // The fallback has an empty Bitmap and ActiveCells list and GlobalEnabled set to false.
        return dids.TryGetValue(did, out var value) && value is UdsBalancingStatus status ? status : new UdsBalancingStatus();
    }

    /// <summary>
    /// Passes 0 to 5 through unchanged and maps any other value to 0, so an unknown state, a
    /// missing DID and a real 0 all read the same. It never returns null.
    /// </summary>
    private static byte? MapBmsState(byte udsState)
    {
        return udsState switch
        {
            0 => 0, // Idle
            1 => 1, // Balancing
            2 => 2, // Charging
            3 => 3, // Discharging
            4 => 4, // Error
            5 => 5, // Sleeping
            _ => 0  // Unknown - default to Idle
        };
    }

    /// <summary>
    /// Blocks the calling thread until StopAsync completes; if the service is not running, it
    /// returns at once.
    /// </summary>
    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
    }
}
