/*
 * Sends the ignition request frame, either once or every 100 ms from a timer, and raises
 * StateChanged after each send attempt. Mode, the cyclic flag and the failure flag share one lock.
 * Send encodes the current mode, blocks on the asynchronous command, and then updates state under
 * the lock. A failure while cyclic clears the flag and disarms the timer. StartCyclic arms the
 * timer only after its first send succeeds, and Dispose clears the cyclic flag so late ticks do
 * nothing.
 */
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Pbs.Services;

/// <summary>
/// Periodic 0x18F1FE00 ignition sender. One send immediately, then every 100 ms while cyclic.
/// Frame: 8 bytes all 0x00 except the 2-bit requested mode field.
/// A failed send stops cyclic transmission.
/// </summary>
public sealed class PbsIgnitionService : IDisposable
{
    /// <summary>
    /// The requested-mode field starts at bit 1 and is two bits wide in Motorola bit order; every
    /// other bit of the 8-byte frame stays zero.
    /// </summary>
    private const int Bit_Mode = 1;
    private const int Len_Mode = 2;

    private readonly ICanCommandService _command;
    private readonly ILogger<PbsIgnitionService> _logger;
    private readonly object _lock = new();
    private readonly Timer _timer;
    private PbsIgnitionMode _mode;
    private bool _isCyclic;
    private bool _lastSendFailed;
    private long _txCount;
    private bool _disposed;

    public event Action? StateChanged;

    public PbsIgnitionService(ICanCommandService command, ILogger<PbsIgnitionService> logger)
    {
        _command = command ?? throw new ArgumentNullException(nameof(command));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The timer is created disarmed, with infinite due time and period; only StartCyclic arms
        // it.
        _timer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
    }

    public PbsIgnitionMode Mode
    {
        get { lock (_lock) return _mode; }
        set
        {
            bool cyclic;
            lock (_lock)
            {
                // Setting the same mode again is a no-op, so it causes no send and no event.
                if (_mode == value) return;
                _mode = value;
                cyclic = _isCyclic;
            }

            // While cyclic, a new mode goes out at once rather than on the next tick. Send raises
            // StateChanged itself, so only the other branch raises it here; Send runs outside the
            // lock because it takes the lock itself.
            if (cyclic) Send();
            else StateChanged?.Invoke();
        }
    }

    public bool IsCyclic { get { lock (_lock) return _isCyclic; } }
    public long TxCount => Interlocked.Read(ref _txCount);
    public bool LastSendFailed { get { lock (_lock) return _lastSendFailed; } }

    public bool SendOnce() => Send();

    public bool StartCyclic()
    {
        lock (_lock)
        {
            if (_disposed) return false;
            // If the service is already cyclic, this returns true without sending again.
            if (_isCyclic) return true;
            // The flag is set before the first send so that Send's failure path clears it, which
            // leaves IsCyclic false when this returns false.
            _isCyclic = true;
        }

        if (!Send()) return false;

        // This is rechecked because StopCyclic or Dispose may have run while the first send was
        // blocking; the timer then fires first after 100 ms and every 100 ms after that.
        lock (_lock)
            if (_isCyclic && !_disposed)
                _timer.Change(100, 100);
        _logger.LogInformation("PBS ignition: cyclic TX started, mode={Mode}", Mode);
        return true;
    }

    public void StopCyclic()
    {
        lock (_lock)
        {
            if (!_isCyclic) return;
            _isCyclic = false;
            if (!_disposed) _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        _logger.LogInformation("PBS ignition: cyclic TX stopped");
        StateChanged?.Invoke();
    }

    internal static byte[] Encode(PbsIgnitionMode mode)
    {
        var data = new byte[8];
        DbcMotorolaBitPacking.SetBits(data, Bit_Mode, Len_Mode, (byte)mode);
        return data;
    }

    private void OnTimerTick(object? state)
    {
        // This filters out ticks that fire after cyclic mode was stopped.
        if (IsCyclic) Send();
    }

    private bool Send()
    {
        bool ok;
        try
        {
            // This blocks the calling thread, either the caller or a timer thread, until the send
            // finishes; a thrown exception is treated the same as a false result.
            ok = _command.SendFrameAsync(0x18F1FE00u, Encode(Mode), null, true).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PBS ignition: exception sending 0x{Id:X8}", 0x18F1FE00u);
            ok = false;
        }

        var stopped = false;
        lock (_lock)
        {
            // LastSendFailed reflects only the most recent attempt.
            _lastSendFailed = !ok;
            if (ok)
            {
                // The counter is incremented with Interlocked so TxCount can be read without
                // taking the lock.
                Interlocked.Increment(ref _txCount);
            }
            else if (_isCyclic)
            {
                _isCyclic = false;
                stopped = true;
                // Calling Change on a disposed Timer throws ObjectDisposedException, hence the
                // guard.
                if (!_disposed) _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        if (stopped)
            _logger.LogWarning("PBS ignition: send failed, cyclic TX stopped");
        // The event is raised outside the lock after every attempt, on whichever thread sent, so
        // handlers can read the locked properties.
        StateChanged?.Invoke();
        return ok;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _isCyclic = false;
        }

        // The timer is disposed outside the lock; a tick already running sees IsCyclic false.
        _timer.Dispose();
    }
}
