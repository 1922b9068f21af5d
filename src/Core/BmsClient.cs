/*
 * Sends BMS request frames over a serial service and pairs each reply with the caller awaiting it.
 * Raw bytes from the serial service's DataReceived event go into the frame parser. Each parsed
 * frame raised by FrameReceived is matched by its command ID against a pending
 * TaskCompletionSource, which wakes the awaiting SendRequestAsync. A per-instance semaphore lets
 * only one send run at a time, fire-and-forget sends included, and a static semaphore also keeps
 * the two 0x54 debug requests apart across instances. Each public command method builds its frame
 * with FrameBuilder and names the command ID and the response type it expects.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core
{
    /// <summary>
    /// Provides request/response correlation and timeout handling for BMS communication.
    /// </summary>
    public class BmsClient : IDisposable
    {
        private readonly ISerialService _serialService;
        private readonly FrameParser _frameParser;
        private readonly ILogger<BmsClient> _logger;
        /// <summary>
        /// Allows one holder at a time, so within one client a frame is sent and its reply awaited
        /// before the next request frame goes out. The fire-and-forget sends take it too, so their
        /// bytes cannot interleave with a waiting exchange.
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps a command ID byte to the completion source of the request waiting for it. The reply
        /// is recognised only by carrying the same command ID as the request, so the key is the
        /// whole correlation. Entries are added and removed only inside SendRequestAsync while
        /// _requestLock is held.
        /// </summary>
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<IParsedFrame>> _pending;
        private readonly BmsCommunicationConfig _config;
        /// <summary>
        /// Used by every command method except the raw inverter command, which defaults to 5
        /// seconds, and history data, whose caller supplies the timeout.
        /// GetInverterInputRegistersAsync falls back to this value when its caller passes none.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// Process-wide lock ensuring only one 0x54 (debug info) request is in flight at a time.
        /// </summary>
        public static readonly SemaphoreSlim DebugRequestLock = new(1, 1);
        /// <summary>
        /// Throws ArgumentNullException for any null dependency. It then subscribes to both events,
        /// which wires the chain serial bytes to parser to frame to pending request. Dispose
        /// removes exactly these two subscriptions.
        /// </summary>
        public BmsClient(ISerialService serialService, FrameParser frameParser, ILogger<BmsClient> logger, BmsCommunicationConfig config)
        {
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _frameParser = frameParser ?? throw new ArgumentNullException(nameof(frameParser));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _pending = new ConcurrentDictionary<byte, TaskCompletionSource<IParsedFrame>>();

            // Without this subscription no bytes would reach the parser, and every request would
            // end in a timeout.
            _serialService.DataReceived += OnSerialDataReceived;
            _frameParser.FrameReceived += OnFrameReceived;

            _logger.LogInformation("BmsClient initialized.");
        }

        /// <summary>
        /// Forwards each chunk unchanged. Splitting the stream into frames is left to the parser,
        /// so a chunk may hold part of a frame or several frames.
        /// </summary>
        private void OnSerialDataReceived(object? sender, byte[] data)
        {
            _logger.LogDebug("[BmsClient] Received raw data from SerialService ({Count} bytes), forwarding to FrameParser", data.Length);
            _frameParser.AddBytes(data);
        }

        /// <summary>
        /// Runs for every parsed frame, whether or not anything is waiting for it. Only the logging
        /// depends on EnableVerboseLogging. Matching is the same in both modes.
        /// </summary>
        private void OnFrameReceived(object? sender, IParsedFrame frame)
        {
            // Log at Information level only when verbose logging is enabled
            if (_config.EnableVerboseLogging)
            {
                _logger.LogInformation(
                    "[BmsClient] 📥 Frame received: CommandId=0x{CommandId:X2}, Type={FrameType}",
                    frame.CommandId,
                    frame.GetType().Name);
            }
            else
            {
                _logger.LogDebug(
                    "[BmsClient] 📥 Frame received: CommandId=0x{CommandId:X2}",
                    frame.CommandId);
            }

            // The frame's own CommandId is the lookup key. A reply whose ID differs from the
            // request's never completes that request, and the request will time out.
            if (TryCompleteRequest(frame.CommandId, frame))
            {
                // Log matches at same level as frame reception for traceability
                if (_config.EnableVerboseLogging)
                {
                    _logger.LogInformation(
                        "[BmsClient] 📥 Successfully matched response for command 0x{CommandId:X2}",
                        frame.CommandId);
                }
                else
                {
                    _logger.LogDebug(
                        "[BmsClient] 📥 Matched response for command 0x{CommandId:X2}",
                        frame.CommandId);
                }
                return;
            }

            // Orphaned responses indicate timing/sequence issues
            _logger.LogWarning(
                "[BmsClient] No pending request found for command 0x{CommandId:X2} (orphaned response)",
                frame.CommandId);
        }

        /// <summary>
        /// Removes the entry before completing it. A second frame with the same ID therefore finds
        /// nothing and is reported as orphaned rather than completing the request twice.
        /// TrySetResult returns false instead of throwing if the source has already been completed.
        /// </summary>
        private bool TryCompleteRequest(byte commandId, IParsedFrame frame)
        {
            if (_pending.TryRemove(commandId, out var tcs))
            {
                tcs.TrySetResult(frame);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called first by every request path, before any lock is taken. While IsCanTransport is
        /// set, calls fail at once and do not queue behind other requests.
        /// </summary>
        private void EnsureUartTransportAllowed()
        {
            if (_config.IsCanTransport)
            {
                throw new InvalidOperationException(
                    "UART BMS commands are not allowed while CAN transport is active. Disconnect from CAN before using serial BMS operations.");
            }
        }

        /// <summary>
        /// Registers a waiter for commandId, sends the frame, then races the reply against a timer.
        /// It returns the reply cast to T. It throws TimeoutException if the timer wins and
        /// InvalidOperationException if a reply of another type arrives. The pending entry is
        /// removed in every outcome, and the lock is always released.
        /// </summary>
        private async Task<T> SendRequestAsync<T>(byte commandId, byte[] requestFrame, TimeSpan timeout) where T : class, IParsedFrame
        {
            EnsureUartTransportAllowed();

            // Acquired after the transport check and held until the reply or the timeout. A slow
            // exchange holds up every other request on this client for up to its timeout.
            await _requestLock.WaitAsync();
            try
            {
                var tcs = new TaskCompletionSource<IParsedFrame>();
                // The waiter is registered before the frame is sent. A reply that arrives while
                // SendDataAsync is still running already finds its entry.
                if (!_pending.TryAdd(commandId, tcs))
                {
                    throw new InvalidOperationException($"A request with command ID 0x{commandId:X2} is already in progress.");
                }

                try
                {
                    // Builds the space-separated hex string shown in the verbose log, for example
                    // bytes 0x7E 0x20 become "7E 20". It is computed even when verbose logging is
                    // off.
                    var frameHex = BitConverter.ToString(requestFrame).Replace("-", " ");

                    // Log at Information level only when verbose logging is enabled
                    if (_config.EnableVerboseLogging)
                    {
                        _logger.LogInformation(
                            "[BmsClient] 📤 Sending request: CommandId=0x{CommandId:X2}, Frame={HexFrame}, Timeout={Timeout}s",
                            commandId,
                            frameHex,
                            timeout.TotalSeconds);
                    }
                    else
                    {
                        _logger.LogDebug(
                            "[BmsClient] 📤 Sending request: CommandId=0x{CommandId:X2}, Timeout={Timeout}s",
                            commandId,
                            timeout.TotalSeconds);
                    }

                    await _serialService.SendDataAsync(requestFrame);

                    _logger.LogDebug(
                        "[BmsClient] Waiting for response to command 0x{CommandId:X2}...",
                        commandId);

                    var timeoutTask = Task.Delay(timeout);
                    // Whichever finishes first decides the outcome. With DefaultTimeout, a reply
                    // after 2 seconds loses, and the request throws even if the reply later
                    // arrives.
                    var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
                    if (completedTask == tcs.Task)
                    {
                        // The task has already completed, so this await returns at once with the
                        // frame set by TryCompleteRequest.
                        var responseFrame = await tcs.Task;

                        // Log at Information level only when verbose logging is enabled
                        if (_config.EnableVerboseLogging)
                        {
                            _logger.LogInformation(
                                "[BmsClient] ✅ Response received for command 0x{CommandId:X2}: Type={FrameType}",
                                commandId,
                                responseFrame.GetType().Name);
                        }
                        else
                        {
                            _logger.LogDebug(
                                "[BmsClient] ✅ Response received for command 0x{CommandId:X2}",
                                commandId);
                        }

                        // The parser decides the frame type, and the command ID alone does not
                        // guarantee it. A frame with the right ID but the wrong class reaches the
                        // error branch below.
                        if (responseFrame is T typedFrame)
                        {
                            return typedFrame;
                        }

                        _logger.LogError(
                            "[BmsClient] Response type mismatch for command 0x{CommandId:X2}: expected {ExpectedType}, got {ActualType}",
                            commandId,
                            typeof(T).Name,
                            responseFrame.GetType().Name);

                        throw new InvalidOperationException(
                            "Response type mismatch: expected " + typeof(T).Name + ", got " + responseFrame.GetType().Name);
                    }

                    // Runs only on timeout. The parser's buffer is cleared before the exception is
                    // thrown. The finally below then drops the pending entry, so a reply that
                    // comes later has no waiter and is logged as orphaned.
                    _frameParser.ClearBuffer();

                    _logger.LogWarning(
                        "[BmsClient] Request timeout after {Timeout}s for command 0x{CommandId:X2}. Pending requests: {PendingCount}",
                        timeout.TotalSeconds,
                        commandId,
                        _pending.Count);

                    throw new TimeoutException($"Request timeout after {timeout.TotalSeconds}s for command 0x{commandId:X2}");
                }
                finally
                {
                    // Covers success, timeout, mismatch and a throwing SendDataAsync alike.
                    // Without it a stale entry would stay in the dictionary and make every later
                    // request with this ID fail at TryAdd.
                    _pending.TryRemove(commandId, out _);
                }
            }
            finally
            {
                // Released in the outer finally so that a failure inside, including the TryAdd
                // exception, cannot leave the lock held forever.
                _requestLock.Release();
            }
        }

        public async Task<DashboardSnapshotResponse> GetDashboardSnapshotAsync(ushort packSubIndex)
        {
            var requestFrame = FrameBuilder.BuildDashboardSnapshot(packSubIndex);
            return await SendRequestAsync<DashboardSnapshotResponse>(0x20, requestFrame, DefaultTimeout);
        }

        public async Task<FirmwareStatusResponse> TriggerFirmwareUpdateAsync(string version)
        {
            var requestFrame = FrameBuilder.BuildFirmwareUpdateTrigger(version);
            return await SendRequestAsync<FirmwareStatusResponse>(0x14, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// Sends the same 0x14 frame as TriggerFirmwareUpdateAsync but registers no waiter. Any
        /// reply is logged as orphaned. The lock is held only for the duration of the send.
        /// </summary>
        public async Task SendFirmwareUpdateTriggerFireAndForgetAsync(string version)
        {
            EnsureUartTransportAllowed();
            var requestFrame = FrameBuilder.BuildFirmwareUpdateTrigger(version);
            await _requestLock.WaitAsync();
            try
            {
                await _serialService.SendDataAsync(requestFrame);
                _logger.LogInformation("[BmsClient] 0x14 sent (fire-and-forget, no response awaited)");
            }
            finally
            {
                _requestLock.Release();
            }
        }

        /// <summary>
        /// fileType defaults to 0x0001, the same default used by the stop and upgrade commands that
        /// follow.
        /// </summary>
        public async Task<FirmwareStatusResponse> StartFirmwareDownloadAsync(uint fileSize, ushort fileType = 0x0001)
        {
            var requestFrame = FrameBuilder.BuildFirmwareStartDownload(fileSize, fileType);
            return await SendRequestAsync<FirmwareStatusResponse>(0x11, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// index and chunk are passed to FrameBuilder as given. Each chunk is a full request with
        /// its own 2-second timeout, sent one at a time under _requestLock.
        /// </summary>
        public async Task<FirmwareStatusResponse> SendFirmwareChunkAsync(ushort index, byte[] chunk)
        {
            var requestFrame = FrameBuilder.BuildFirmwareData(index, chunk);
            return await SendRequestAsync<FirmwareStatusResponse>(0x12, requestFrame, DefaultTimeout);
        }

        public async Task<FirmwareStatusResponse> StopFirmwareDownloadAsync(ushort fileType = 0x0001)
        {
            var requestFrame = FrameBuilder.BuildFirmwareStopData(fileType);
            return await SendRequestAsync<FirmwareStatusResponse>(0x13, requestFrame, DefaultTimeout);
        }

        public async Task<FirmwareStatusResponse> TriggerFirmwareUpgradeAsync(ushort fileType = 0x0001)
        {
            var requestFrame = FrameBuilder.BuildFirmwareUpgrade(fileType);
            return await SendRequestAsync<FirmwareStatusResponse>(0x15, requestFrame, DefaultTimeout);
        }

        public async Task<ParameterConfigResponse> ReadParametersAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildReadParameters(packSubIndex);
            return await SendRequestAsync<ParameterConfigResponse>(0x29, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// Writes parameters to the BMS using the wire codec chosen for
        /// <paramref name="config"/>, which defaults to the client's own
        /// communication config.
        /// </summary>
        public async Task<FirmwareStatusResponse> WriteParametersAsync(ushort packSubIndex, int[] parameterValues, BmsCommunicationConfig? config = null)
        {
            // A config passed by the caller replaces the client's own config for this call only.
            // It decides both the codec used for the size check and the config given to
            // FrameBuilder, and _config itself is not changed.
            var cfg = config ?? _config;
            if (parameterValues == null) throw new ArgumentNullException(nameof(parameterValues));

            var codec = ParameterWireCodecFactory.For(cfg);
            // The standard codec computes its required length from the value at index 1 of the
            // array. Any other codec reports a fixed MinArraySize.
            var minSize = codec is StandardParameterWireCodec ? StandardParameterWireCodec.GetMinArraySize(parameterValues[1]) : codec.MinArraySize;
            // Rejects short arrays before anything is sent. If minSize is 40 and 30 values are
            // given, ArgumentException is thrown and no frame goes out.
            if (parameterValues.Length < minSize)
                throw new ArgumentException($"Parameter values array must have at least {minSize} elements, got {parameterValues.Length}", nameof(parameterValues));

            var requestFrame = FrameBuilder.BuildWriteParameters(packSubIndex, parameterValues, cfg);
            return await SendRequestAsync<FirmwareStatusResponse>(0x28, requestFrame, DefaultTimeout);
        }

        public async Task<ParameterConfigResponse> RestoreDefaultsAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildRestoreDefaults(packSubIndex);
            return await SendRequestAsync<ParameterConfigResponse>(0x30, requestFrame, DefaultTimeout);
        }

        public async Task<InverterProtocolConfig> ReadInverterProtocolAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildReadInverterProtocol(packSubIndex);
            return await SendRequestAsync<InverterProtocolConfig>(0x22, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// Returns IParsedFrame, but the wait is typed to FirmwareStatusResponse. A reply of any
        /// other type ends in the type-mismatch exception.
        /// </summary>
        public async Task<IParsedFrame> WriteInverterProtocolAsync(ushort packSubIndex, InverterProtocolConfig config)
        {
            var requestFrame = FrameBuilder.BuildWriteInverterProtocol(packSubIndex, config);
            return await SendRequestAsync<FirmwareStatusResponse>(0x21, requestFrame, DefaultTimeout);
        }

        public async Task<BoardConsumptionResponse> GetBoardConsumptionAsync(ushort packSubIndex = 1)
        {
            // Checked against the client's own config before building the frame. Any non-standard
            // board throws without touching the serial link.
            if (_config.BoardType != BoardType.Standard)
            {
                throw new InvalidOperationException("Board consumption commands are only supported by standard boards");
            }
            var requestFrame = FrameBuilder.BuildGetBoardConsumption(packSubIndex);
            return await SendRequestAsync<BoardConsumptionResponse>(0x34, requestFrame, DefaultTimeout);
        }

        public async Task<FirmwareStatusResponse> SetBoardConsumptionAsync(ushort packSubIndex, ushort normalModeConsumptionMa, ushort sleepModeConsumptionMa)
        {
            if (_config.BoardType != BoardType.Standard)
            {
                throw new InvalidOperationException("Board consumption commands are only supported by standard boards");
            }
            var requestFrame = FrameBuilder.BuildSetBoardConsumption(packSubIndex, normalModeConsumptionMa, sleepModeConsumptionMa);
            return await SendRequestAsync<FirmwareStatusResponse>(0x35, requestFrame, DefaultTimeout);
        }

        public async Task<BalanceControlConfig> ReadBalanceControlAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildReadBalanceControl(packSubIndex);
            return await SendRequestAsync<BalanceControlConfig>(0x26, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// Like WriteInverterProtocolAsync, the result is declared as IParsedFrame but must be a
        /// FirmwareStatusResponse.
        /// </summary>
        public async Task<IParsedFrame> WriteBalanceControlAsync(ushort packSubIndex, bool enabled)
        {
            var requestFrame = FrameBuilder.BuildWriteBalanceControl(packSubIndex, enabled);
            return await SendRequestAsync<FirmwareStatusResponse>(0x25, requestFrame, DefaultTimeout);
        }

        public async Task<FirmwareStatusResponse> BalanceStartStopAsync(ushort packSubIndex, bool start)
        {
            var requestFrame = FrameBuilder.BuildBalanceStartStop(packSubIndex, start);
            return await SendRequestAsync<FirmwareStatusResponse>(0x47, requestFrame, DefaultTimeout);
        }

        public async Task<PfFlagsResponse> GetPfFlagsAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildGetPfFlags(packSubIndex);
            return await SendRequestAsync<PfFlagsResponse>(0x46, requestFrame, DefaultTimeout);
        }

        public async Task<SetRtcResponse> SetRtcTimeAsync(ushort packSubIndex, DateTime dateTime)
        {
            var requestFrame = FrameBuilder.BuildSetRtc(packSubIndex, dateTime);
            return await SendRequestAsync<SetRtcResponse>(0x31, requestFrame, DefaultTimeout);
        }

        public async Task<GetRtcResponse> GetRtcTimeAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildGetRtc(packSubIndex);
            return await SendRequestAsync<GetRtcResponse>(0x32, requestFrame, DefaultTimeout);
        }

        public async Task<ManufacturerInfoResponse> ReadManufacturerInfoAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildReadManufacturerInfo(packSubIndex);
            return await SendRequestAsync<ManufacturerInfoResponse>(0x27, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// A null timeout falls back to DefaultTimeout, which is 2 seconds.
        /// </summary>
        public async Task<InverterInputRegistersFrame> GetInverterInputRegistersAsync(ushort packSubIndex = 1, TimeSpan? timeout = null)
        {
            var requestFrame = FrameBuilder.BuildReadInverterInputRegisters(packSubIndex);
            return await SendRequestAsync<InverterInputRegistersFrame>(0x71, requestFrame, timeout ?? DefaultTimeout);
        }

        public async Task<InverterRawCommandResponse> SendInverterRawCommandAsync(
            ushort packSubIndex,
            byte[] rawCommand,
            TimeSpan? timeout = null)
        {
            // rawCommand is passed to FrameBuilder as given. The reply waits up to 5 seconds by
            // default, longer than the 2 seconds used elsewhere.
            var requestFrame = FrameBuilder.BuildInverterRawCommand(packSubIndex, rawCommand);
            return await SendRequestAsync<InverterRawCommandResponse>(
                0x81,
                requestFrame,
                timeout ?? TimeSpan.FromSeconds(5.0));
        }

        public async Task<SetUuidResponse> SetProductionInfoAsync(ushort packSubIndex, byte[] uuidBytes, string endpoint, string deviceId, string accessKey)
        {
            var requestFrame = FrameBuilder.BuildSetProductionInfo(packSubIndex, uuidBytes, endpoint, deviceId, accessKey);
            return await SendRequestAsync<SetUuidResponse>(0x50, requestFrame, DefaultTimeout);
        }

        public async Task<ProductionInfoResponse> GetUuidAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildGetUuid(packSubIndex);
            return await SendRequestAsync<ProductionInfoResponse>(0x51, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// Takes the static DebugRequestLock before the per-instance lock, and both are released in
        /// reverse order.
        /// </summary>
        public async Task<DebugInfoResponse> GetDebugInfoAsync(ushort packSubIndex = 1)
        {
            await DebugRequestLock.WaitAsync();
            try
            {
                // Written to the shared config while DebugRequestLock is held. A concurrent
                // GetDebugInfoAsync or GetEvDebugInfoAsync on any client therefore cannot
                // overwrite the value before this request's reply has been received.
                _config.DebugInfoProtocol = DebugInfoProtocol.V51;
                var requestFrame = FrameBuilder.BuildDebugInfo(packSubIndex);
                return await SendRequestAsync<DebugInfoResponse>(0x54, requestFrame, DefaultTimeout);
            }
            finally
            {
                DebugRequestLock.Release();
            }
        }

        /// <summary>
        /// Requests debug info and interprets the 0x54 response using the EV layout.
        /// </summary>
        public async Task<EvDebugInfoResponse> GetEvDebugInfoAsync(ushort packSubIndex = 1)
        {
            await DebugRequestLock.WaitAsync();
            try
            {
                // Same pattern as GetDebugInfoAsync, but it selects the EV value and expects an
                // EvDebugInfoResponse for the same 0x54 command ID.
                _config.DebugInfoProtocol = DebugInfoProtocol.EV;
                var requestFrame = FrameBuilder.BuildDebugInfo(packSubIndex);
                return await SendRequestAsync<EvDebugInfoResponse>(0x54, requestFrame, DefaultTimeout);
            }
            finally
            {
                DebugRequestLock.Release();
            }
        }

        public async Task<HistoryInfoResponse> GetHistoryInfoAsync(ushort packSubIndex)
        {
            var requestFrame = FrameBuilder.BuildReadHistoryInfo(packSubIndex);
            return await SendRequestAsync<HistoryInfoResponse>(0x60, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// The caller supplies the timeout, since no default is applied for this command.
        /// </summary>
        public async Task<HistoryDataResponse> GetHistoryDataAsync(ushort packSubIndex, ushort fileIndex, ushort chunkControl, TimeSpan timeout)
        {
            var requestFrame = FrameBuilder.BuildReadHistoryData(packSubIndex, fileIndex, chunkControl);
            return await SendRequestAsync<HistoryDataResponse>(0x61, requestFrame, timeout);
        }

        public async Task<SocLimitsResponse> GetSocLimitsAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildGetSocLimits(packSubIndex);
            return await SendRequestAsync<SocLimitsResponse>(0x40, requestFrame, DefaultTimeout);
        }

        public async Task<SetSocLimitsResponse> SetSocLimitsAsync(ushort packSubIndex, byte bottomSocLimit, byte topSocLimit)
        {
            // Requires strict ordering. Bottom 10 with top 90 passes, while 50 with 50 or 90 with
            // 10 throws before any frame is built.
            if (bottomSocLimit >= topSocLimit)
            {
                throw new ArgumentException("Bottom SOC limit must be less than Top SOC limit.");
            }
            var requestFrame = FrameBuilder.BuildSetSocLimits(packSubIndex, bottomSocLimit, topSocLimit);
            return await SendRequestAsync<SetSocLimitsResponse>(0x41, requestFrame, DefaultTimeout);
        }

        public async Task<SocCalibrationResponse> GetSocCalibrationAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildGetSocCalibration(packSubIndex);
            return await SendRequestAsync<SocCalibrationResponse>(0x42, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// calibrationBitmask is passed through unchecked. Its bits are interpreted by FrameBuilder
        /// and the device.
        /// </summary>
        public async Task<SetSocCalibrationResponse> SetSocCalibrationAsync(ushort packSubIndex, byte calibrationBitmask)
        {
            var requestFrame = FrameBuilder.BuildSetSocCalibration(packSubIndex, calibrationBitmask);
            return await SendRequestAsync<SetSocCalibrationResponse>(0x43, requestFrame, DefaultTimeout);
        }

        public async Task<CalibrationThresholdsResponse> GetCalibrationThresholdsAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildGetCalibrationThresholds(packSubIndex);
            return await SendRequestAsync<CalibrationThresholdsResponse>(0x57, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// None of these values is range-checked here. They go to FrameBuilder in the same order as
        /// the parameters.
        /// </summary>
        public async Task<SetCalibrationThresholdsResponse> SetCalibrationThresholdsAsync(
            ushort packSubIndex,
            ushort cellOvervoltage,
            ushort cellUndervoltage,
            ushort avgVoltageCharge,
            ushort avgVoltageDischarge,
            byte deltaVoltageCharge,
            float inaGain,
            float inaOffset)
        {
            var requestFrame = FrameBuilder.BuildSetCalibrationThresholds(
                packSubIndex,
                cellOvervoltage,
                cellUndervoltage,
                avgVoltageCharge,
                avgVoltageDischarge,
                deltaVoltageCharge,
                inaGain,
                inaOffset);

            return await SendRequestAsync<SetCalibrationThresholdsResponse>(0x55, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// The enum value is narrowed to a byte for the frame. This method takes no pack index,
        /// unlike the other commands.
        /// </summary>
        public async Task<BmsOperatingModeResponse> SetBmsOperatingModeAsync(BMS.Desktop.Core.Can.BmsMode mode)
        {
            var requestFrame = FrameBuilder.BuildBmsOperatingMode((byte)mode);
            return await SendRequestAsync<BmsOperatingModeResponse>(0x34, requestFrame, DefaultTimeout);
        }

        public async Task<ForceTrueSocResponse> ForceTrueSocAsync(ushort packSubIndex, byte trueAvgSoc, byte trueMaxSoc, byte trueMinSoc)
        {
            // Requires min ≤ avg ≤ max with equality allowed. Min 40, avg 50 and max 60 passes, as
            // does 50, 50, 50. Avg 70 with max 60 throws.
            if (trueMinSoc > trueAvgSoc || trueAvgSoc > trueMaxSoc)
            {
                throw new ArgumentException("SOC values must satisfy Min ≤ Avg ≤ Max.");
            }
            var requestFrame = FrameBuilder.BuildForceTrueSoc(packSubIndex, trueAvgSoc, trueMaxSoc, trueMinSoc);
            return await SendRequestAsync<ForceTrueSocResponse>(0x59, requestFrame, DefaultTimeout);
        }

        /// <summary>
        /// Sends the 0x58 frame without a waiter, so a reply if any is logged as orphaned.
        /// resetMode is sent as given and appears in the log as two hex digits.
        /// </summary>
        public async Task SendFactoryResetFireAndForgetAsync(ushort packSubIndex, byte resetMode)
        {
            EnsureUartTransportAllowed();
            var requestFrame = FrameBuilder.BuildFactoryReset(packSubIndex, resetMode);
            await _requestLock.WaitAsync();
            try
            {
                await _serialService.SendDataAsync(requestFrame);
                _logger.LogInformation("[BmsClient] 0x58 Factory Reset sent (fire-and-forget, resetMode=0x{Mode:X2})", resetMode);
            }
            finally
            {
                _requestLock.Release();
            }
        }

        /// <summary>
        /// Casts the enum to its byte value and delegates, so both overloads send the same frame
        /// for the same mode.
        /// </summary>
        public async Task SendFactoryResetFireAndForgetAsync(ushort packSubIndex, ResetMode resetMode)
        {
            await SendFactoryResetFireAndForgetAsync(packSubIndex, (byte)resetMode);
        }

        public async Task<ProvisioningInfoResponse> GetProvisioningInfoAsync(ushort packSubIndex = 1)
        {
            var requestFrame = FrameBuilder.BuildGetProvisioningInfo(packSubIndex);
            return await SendRequestAsync<ProvisioningInfoResponse>(0x52, requestFrame, DefaultTimeout);
        }

        public async Task<ActivateProvisioningResponse> ActivateProvisioningAsync(
            ushort packSubIndex,
            byte licenseType,
            uint expiryTime,
            byte[] activationKey,
            uint featureMask)
        {
            // A null key also throws ArgumentException, not ArgumentNullException. A key of 15 or
            // 17 bytes is rejected before any frame is built.
            if (activationKey == null || activationKey.Length != 16)
            {
                throw new ArgumentException("Activation key must be exactly 16 bytes", nameof(activationKey));
            }

            var requestFrame = FrameBuilder.BuildActivateProvisioning(
                packSubIndex,
                licenseType,
                expiryTime,
                activationKey,
                featureMask);

            return await SendRequestAsync<ActivateProvisioningResponse>(
                0x53,
                requestFrame,
                DefaultTimeout);
        }

        /// <summary>
        /// The DataReceived and FrameReceived handlers are unsubscribed and the lock is disposed.
        /// Any request still waiting is neither cancelled nor removed.
        /// </summary>
        public void Dispose()
        {
            // DebugRequestLock is static and shared with other instances, so only the per-instance
            // lock is disposed here.
            _serialService.DataReceived -= OnSerialDataReceived;
            _frameParser.FrameReceived -= OnFrameReceived;
            _requestLock?.Dispose();
        }
    }
}
