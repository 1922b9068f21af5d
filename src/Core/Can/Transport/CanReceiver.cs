/*
 * Opens a PCAN channel, polls it on a dedicated background task, and hands each received data
 * frame to FrameReceived subscribers as (ID, data bytes). StartAsync initialises the channel
 * before the loop starts. StopAsync cancels the loop's token, waits up to two seconds for
 * ReadLoop, and then uninitialises the channel. The _isRunning flag makes repeated Start or Stop
 * calls return without doing anything. The loop asks the firmware upgrade service about every
 * frame only to choose a log level.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BMS.Desktop.Core.Can.Uds;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Transport;

/// <summary>
/// Manages a dedicated background task that polls the PCAN channel and
/// invokes <see cref="FrameReceived"/> for every received frame.
/// </summary>
public sealed class CanReceiver : IDisposable
{
    private readonly PcanConnectionSettings _pcan;
    private readonly ILogger<CanReceiver> _logger;
    /// <summary>
    /// Resolved on the first received frame in ReadLoop, not at construction.
    /// </summary>
    private readonly Lazy<IFirmwareUpgradeService> _firmwareUpgrade;

    private volatile bool _isRunning;
    /// <summary>
    /// A new source is made on each start and disposed in StopAsync. Its token ends ReadLoop and is
    /// also passed to StartNew, so a cancel that lands before the task begins means the loop never
    /// runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _readTask;

    /// <summary>
    /// Raised for each frame received from the CAN bus.
    /// <para>Parameters: (canId, dataBytes)</para>
    /// </summary>
    public event Action<uint, byte[]>? FrameReceived;

    public bool IsRunning => _isRunning;

    public CanReceiver(PcanConnectionSettings pcan, ILogger<CanReceiver> logger, Lazy<IFirmwareUpgradeService> firmwareUpgrade)
    {
        _pcan = pcan ?? throw new ArgumentNullException(nameof(pcan));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _firmwareUpgrade = firmwareUpgrade ?? throw new ArgumentNullException(nameof(firmwareUpgrade));
    }

    public Task StartAsync()
    {
        if (_isRunning)
        {
            return Task.CompletedTask;
        }

        _logger.LogInformation(
            "CAN receiver: opening channel 0x{Channel:X2} at {Baud}",
            _pcan.Channel, _pcan.BaudRate);

        // On failure this throws before _isRunning is set, so a later StartAsync tries the
        // initialisation again.
        var init = PcanApi.CAN_Initialize(_pcan.Channel, _pcan.BaudRate);
        if (init != PcanApi.PCAN_ERROR_OK)
        {
            var desc = PcanApi.DescribeError(init);
            _logger.LogError("CAN receiver: CAN_Initialize failed – {Description}", desc);
            throw new InvalidOperationException("CAN_Initialize failed: " + desc);
        }

        _isRunning = true;
        _cts = new CancellationTokenSource();
        // LongRunning gives the loop its own thread, because ReadLoop blocks with Thread.Sleep
        // rather than awaiting.
        _readTask = Task.Factory.StartNew(
            () => ReadLoop(_cts.Token),
            _cts.Token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        _logger.LogInformation("CAN receiver: channel open, read loop started");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!_isRunning)
        {
            return;
        }

        _logger.LogInformation("CAN receiver: stopping");
        _isRunning = false;

        _cts?.Cancel();

        // Give the loop up to two seconds to finish before we tear the channel
        // down, so we never call CAN_Read on an uninitialised handle.
        if (_readTask is not null)
        {
            // WhenAny completes when either task finishes first and does not rethrow a fault from
            // the loop task.
            await Task.WhenAny(_readTask, Task.Delay(2000)).ConfigureAwait(false);
        }
        PcanApi.CAN_Uninitialize(_pcan.Channel);

        _cts?.Dispose();
        _cts = null;

        _logger.LogInformation("CAN receiver: channel closed");
    }

    /// <summary>
    /// Blocks the caller for as long as StopAsync takes, which can be about two seconds while it
    /// waits for the loop.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private void ReadLoop(CancellationToken token)
    {
        _logger.LogDebug("CAN receiver: read loop started");

        while (!token.IsCancellationRequested)
        {
            // Each pass handles at most one frame.
            var status = PcanApi.CAN_Read(
                _pcan.Channel,
                out var msg,
                out _);   // timestamp is available but not needed here

            if (status == PcanApi.PCAN_ERROR_QRCVEMPTY)
            {
                // No frame ready – back off briefly to avoid 100 % CPU spin.
                Thread.Sleep(1);
                continue;
            }

            // Bus-off is found with a bit test because the status can carry several flags. The 10
            // ms pause keeps a lasting error from flooding the log.
            if (status != PcanApi.PCAN_ERROR_OK)
            {
                if ((status & PcanApi.PCAN_ERROR_BUSOFF) != 0)
                {
                    _logger.LogWarning(
                        "CAN receiver: bus OFF – {Error}",
                        PcanApi.DescribeError(status));
                }
                else
                {
                    _logger.LogDebug(
                        "CAN receiver: read error 0x{Error:X8}",
                        status);
                }

                Thread.Sleep(10);
                continue;
            }

            var rawType = msg.MSGTYPE;
            // A frame with either of the two top MSGTYPE bits set is dropped before logging or
            // dispatch.
            bool isError = (rawType & 0xC0) != 0;

            if (isError)
            {
                continue; // silently skip error/status frames
            }
            bool isExt = (rawType & PcanApi.PCAN_MESSAGE_EXTENDED) != 0;

            // Read for every frame, so the log level changes as soon as an upgrade starts or ends.
            var isUpgrading = _firmwareUpgrade.Value.IsUpgrading;

            // Detect UUID_request frame (broadcast ID 0x706) inbound from device
            if ((msg.ID & 0x7FF) == CanConfig.CanIds.BmsServiceResponse || msg.ID == CanConfig.CanIds.BmsServiceResponse)
            {
                _logger.LogWarning("CAN RX [UUID FRAME DETECTED] id=0x{Id:X} dlc={Len} type={Type} rawType=0x{RawType:X2}",
                    msg.ID, msg.LEN, isExt ? "EXT" : "STD", rawType);
            }

            if (isUpgrading)
            {
                // During upgrade, skip heartbeat ID 0x702 (1794) and log the rest at Trace
                if (msg.ID != CanConfig.CanIds.FwUpgradeStatus)
                    _logger.LogTrace("CAN RX id=0x{Id:X} dlc={Len} type={Type}", msg.ID, msg.LEN, isExt ? "EXT" : "STD");
            }
            else
            {
                _logger.LogDebug("CAN RX id=0x{Id:X} dlc={Len} type={Type}", msg.ID, msg.LEN, isExt ? "EXT" : "STD");
            }

            try
            {
                // Handlers run on this read thread, so a slow handler delays the next read. The
                // catch keeps a throwing handler from ending the loop, but handlers after it in
                // the invocation list are skipped for that frame.
                FrameReceived?.Invoke(msg.ID, msg.DATA);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CAN receiver: unhandled exception in FrameReceived handler for ID 0x{Id:X3}", msg.ID);
            }
        }

        _logger.LogDebug("CAN receiver: read loop stopped");
    }
}
