/*
 * Frames from the CAN receiver are parsed into the state store only while Enabled is set, and any
 * change marks a dirty flag instead of notifying at once. A thread-pool timer reads and clears
 * that flag every 300 ms and publishes one store snapshot, so bursts of frames become at most one
 * notification per tick. The subscription and timer start in the constructor, and Dispose removes
 * both. Reset bypasses the timer to publish a cleared snapshot immediately.
 */
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.Transport;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace BMS.Desktop.Core.Can.Pbs.Services;

/// <summary>
/// 订阅 <see cref="CanReceiver.FrameReceived"/>，解析 PBS 协议帧并维护
/// <see cref="PbsStateStore"/>，
/// 定时（300 ms）生成不可变快照通过 <see cref="OnSnapshotUpdated"/> 推送给 UI。
/// </summary>
public sealed class PbsTelemetryService : IDisposable
{
    private readonly CanReceiver _receiver;
    private readonly PbsStateStore _store;
    private readonly ILogger<PbsTelemetryService> _logger;

    // 300 ms 时间合并，批量处理帧后节流发布 UI 事件
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromMilliseconds(300);
    private readonly Timer _snapshotTimer;
    /// <summary>
    /// Volatile because the receive thread sets it while the timer thread reads and clears it.
    /// </summary>
    private volatile bool _dirty;
    private bool _disposed;

    /// <summary>快照更新事件（UI 线程无保证，订阅者自行调度）。</summary>
    public event Action<PbsSystemSnapshot>? OnSnapshotUpdated;

    public PbsTelemetryService(
        CanReceiver receiver,
        PbsStateStore store,
        ILogger<PbsTelemetryService> logger)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _store    = store   ?? throw new ArgumentNullException(nameof(store));
        _logger   = logger  ?? throw new ArgumentNullException(nameof(logger));

        _receiver.FrameReceived += OnFrameReceived;

        // The first tick fires 300 ms after construction, whether or not Enabled has been set.
        _snapshotTimer = new Timer(OnSnapshotTick, null, SnapshotInterval, SnapshotInterval);
    }

    /// <summary>
    /// Starts false, so every frame is dropped until a caller turns it on.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>获取当前状态的不可变快照（调用方可安全读取，无需额外加锁）。</summary>
    public PbsSystemSnapshot GetSnapshot() => _store.GetSnapshot();

    /// <summary>重置状态并立即触发一次空快照通知 UI 清除数据。</summary>
    public void Reset()
    {
        _store.Reset();
        // Published directly on the caller's thread so subscribers see the empty state without
        // waiting up to 300 ms.
        OnSnapshotUpdated?.Invoke(_store.GetSnapshot());
    }

    // -----------------------------------------------------------------------
    // 协议解析（在 ReadLoop 线程上快速执行）
    // -----------------------------------------------------------------------

    private void OnFrameReceived(uint id, byte[] data)
    {
        if (!Enabled) return;

        try
        {
            var changed = _store.ProcessFrame(id, data);
            if (changed)
                _dirty = true; // 标记脏，由定时器统一触发 UI 刷新
        }
        catch (Exception ex)
        {
            // 边界解析异常吞掉，不影响主收包线程
            _logger.LogError(ex, "PbsTelemetryService: unhandled exception processing frame ID 0x{Id:X8}", id);
        }
    }

    // -----------------------------------------------------------------------
    // 定时快照推送（300 ms 合并）
    // -----------------------------------------------------------------------

    private void OnSnapshotTick(object? state)
    {
        // 每 300 ms 检查一次是否有脏数据需要刷新 UI
        var dirty = _dirty;
        // The flag is cleared before the snapshot is taken, so a change flagged after the clear is
        // either in this snapshot or flags the next tick.
        _dirty = false;

        try
        {
            var snap = _store.GetSnapshot();

            // With one or more packs this publishes on every tick; with zero packs it publishes
            // only when a frame changed the store.
            if (dirty || snap.Packs.Count > 0)
            {
                // 即使 _dirty 为 false，只要有簇数据就推送，确保 UI 保持最新
                OnSnapshotUpdated?.Invoke(snap);
            }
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
