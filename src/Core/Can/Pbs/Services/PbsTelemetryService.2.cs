using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.Transport;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Pbs.Services;

/// <summary>
/// Central service for PBS telemetry. Frames are fed into <see cref="PbsStateStore"/> on the
/// transport thread, the dirty flag crosses threads only as a <c>volatile</c> bool, and
/// immutable snapshots are published from a periodic timer.
/// </summary>
public sealed class PbsTelemetryService : IDisposable
{
    private readonly CanReceiver _receiver;
    private readonly PbsStateStore _store;
    private readonly ILogger<PbsTelemetryService> _logger;
    private readonly Timer _snapshotTimer;

    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Volatile keeps the flag written on the transport thread visible to the timer thread without
    /// a lock.
    /// </summary>
    private volatile bool _dirty;
    private bool _disposed;

    /// <summary>Raised from the snapshot timer and on <see cref="Reset"/>.</summary>
    public event Action<PbsSystemSnapshot>? OnSnapshotUpdated;

    public PbsTelemetryService(
        CanReceiver receiver,
        PbsStateStore store,
        ILogger<PbsTelemetryService> logger)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _receiver.FrameReceived += OnFrameReceived;
        // The handler is subscribed before the timer starts, and both are undone in Dispose.
        _snapshotTimer = new Timer(OnSnapshotTick, null, SnapshotInterval, SnapshotInterval);
    }

    /// <summary>
    /// Processing gate. While disabled, received frames are ignored.
    /// </summary>
    public bool Enabled { get; set; }

    public PbsSystemSnapshot GetSnapshot() => _store.GetSnapshot();

    /// <summary>Reset state on transport lifecycle changes (start/stop/disconnect).</summary>
    public void Reset()
    {
        _store.Reset();
        // This publishes the empty state at once instead of waiting for the next tick.
        OnSnapshotUpdated?.Invoke(_store.GetSnapshot());
    }

    private void OnFrameReceived(uint id, byte[] data)
    {
        // Disabled frames never reach the store, so they are not counted either.
        if (!Enabled) return;
        try
        {
            // Only accepted frames mark the state dirty; rejected ones change nothing the UI shows
            // except the counters.
            if (_store.ProcessFrame(id, data))
                _dirty = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PbsTelemetryService: unhandled exception processing frame ID 0x{Id:X8}", id);
        }
    }

    private void OnSnapshotTick(object? state)
    {
        // The flag is read and cleared before the snapshot is taken. A frame that lands in between
        // sets it again and is published on the next tick, never lost.
        var dirty = _dirty;
        _dirty = false;

        try
        {
            var snapshot = _store.GetSnapshot();
            // With at least one pack present, a snapshot is published every 300 ms even without
            // new frames, so consumers see ages advance. With no packs, only changes are
            // published.
            if (dirty || snapshot.Packs.Count > 0)
                OnSnapshotUpdated?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PbsTelemetryService: unhandled exception emitting snapshot");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _receiver.FrameReceived -= OnFrameReceived;
        _snapshotTimer.Dispose();
    }
}
