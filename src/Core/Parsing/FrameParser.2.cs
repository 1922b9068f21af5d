/*
 * Turns a stream of serial bytes into typed response objects for a battery management protocol.
 * AddBytes appends incoming bytes to a shared list buffer and calls ProcessBuffer, which
 * repeatedly asks TryExtractFrame for the next frame, logs it, removes the consumed bytes and
 * raises FrameReceived. TryExtractFrame realigns on the 0xA5 start byte and picks one of five
 * framings from the command byte, and for 0x34 also from the configured board type. It then checks
 * the end byte and CRC-8 and hands the payload to a command-specific Parse method. A malformed
 * frame consumes only one byte, so the search restarts at the next start byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Parsing
{
    /// <summary>
    /// Frame parser for BMS serial protocol.
    /// Implements streaming parser with byte-by-byte processing.
    /// Handles both firmware commands (fixed-length) and object commands (variable-length).
    /// </summary>
    public class FrameParser
    {
        private readonly ILogger<FrameParser> _logger;
        /// <summary>
        /// Supplies the verbose-logging switch, the hex dump length limit, the board type and the
        /// debug-info protocol. The board type changes both how command 0x34 is framed and how the
        /// 0x20 dashboard payload is laid out. The debug-info protocol decides which of the two
        /// layouts a 0x54 payload is read with. The constructor rejects a null config because
        /// nearly every method reads it; the logger is not checked.
        /// </summary>
        private readonly BmsCommunicationConfig _config;

        /// <summary>
        /// Frame structure constants
        /// </summary>
        private const byte StartByte = 0xA5;
        /// <summary>
        /// Terminator byte. In every framing it sits immediately before the trailing CRC byte, and
        /// the CRC is computed over all bytes from the start byte up to and including it.
        /// </summary>
        private const byte EndByte = 0xB5;
        /// <summary>
        /// Also the smallest buffer TryExtractFrame will inspect at all, and the minimum input
        /// length TryParseFrame accepts before building a parser.
        /// </summary>
        private const int MinFrameSize = 5;  // Minimum firmware frame: A5 + CMD + STATUS + B5 + CRC = 5 bytes
        /// <summary>
        /// Cap on retained bytes. When AddBytes pushes the buffer past it, only the newest half,
        /// 4096 bytes, is kept. The same limit rejects a 0x81 raw frame whose declared size could
        /// never fit.
        /// </summary>
        private const int MaxBufferSize = 8192; // 8 KB

        /// <summary>Firmware: <c>eltelio_build_dashboard_snapshot_response</c> v1 — version byte then <b>uint32_be</b> timestamp.</summary>
        private const byte ExtendedRealtimeLayoutVersion = 0x01;
        /// <summary>Current..BmsState fields following the temperatures (ver+ts come outside these 29 bytes).</summary>
        private const int ExtendedRealtimeFixedFieldsLength = 29;
        /// <summary>SystemError (2) + InverterChargeLimit (1) + InverterDischargeLimit (1) + DischargeThroughputAs (4) + EnergyFlowState (1) + trailing bytes (5).</summary>
        private const int ExtendedRealtimeTailLength = 14;

        /// <summary>
        /// Holds unconsumed bytes across AddBytes calls. After TryExtractFrame discards leading
        /// noise, index 0 holds the start byte of the frame being assembled, and every fixed index
        /// in the framing code is relative to it.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();
        /// <summary>
        /// Where ParseDashboardSnapshot stopped reading in its payload. It is reset to 0 on entry
        /// and written on every non-throwing exit, and ProcessBuffer's verbose snapshot log reads
        /// it after extraction. It therefore only describes the most recent snapshot parsed.
        /// </summary>
        private int _lastDashboardSnapshotParseOffset;

        /// <summary>
        /// Event fired when a complete frame is successfully parsed
        /// </summary>
        public event EventHandler<IParsedFrame>? FrameReceived;

        /// <summary>
        /// Initialize a new instance of the FrameParser class.
        /// </summary>
        /// <param name="logger">Logger instance.</param>
        public FrameParser(ILogger<FrameParser> logger, BmsCommunicationConfig config)
        {
            _logger = logger;
            // A null config fails here rather than on the first received byte.
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Add incoming bytes to the parsing buffer and attempt to extract frames
        /// </summary>
        /// <param name="incoming">Incoming byte data</param>
        public void AddBytes(ReadOnlySpan<byte> incoming)
        {
            // Log incoming bytes for debugging
            if (incoming.Length > 0 && _config.EnableVerboseLogging)
            {
                // The hex dump is built only in verbose mode, because it copies the whole chunk to
                // an array and builds a string on every call.
                var hexStr = BitConverter.ToString(incoming.ToArray()).Replace("-", " ");
                // Each byte renders as two hex digits plus a separating space, so the character
                // limit is three times MaxFrameLogLength. With a limit of 16 the dump is cut at 48
                // characters and "..." is appended. Shorter dumps are logged whole.
                var truncated = hexStr.Length > _config.MaxFrameLogLength * 3 ? hexStr.Substring(0, _config.MaxFrameLogLength * 3) + "..." : hexStr;
                _logger.LogDebug("[FrameParser] 📥 Adding {Count} bytes to buffer: {HexData} (buffer size: {BufferSize})",
                    incoming.Length, truncated, _buffer.Count);
            }

            // Add incoming bytes to buffer
            foreach (byte b in incoming)
            {
                _buffer.Add(b);
            }

            // Prevent buffer overflow by trimming if too large
            if (_buffer.Count > MaxBufferSize)
            {
                _logger.LogWarning("Buffer overflow detected, discarding oldest bytes");
                // Removes Count minus 4096 bytes from the front, so exactly the newest 4096 bytes
                // remain; with 8300 buffered, 4204 are dropped. A partial frame at the front is
                // lost, and the next 0xA5 found by TryExtractFrame becomes the new starting point.
                _buffer.RemoveRange(0, _buffer.Count - MaxBufferSize / 2);
            }

            // Process buffer to extract complete frames
            ProcessBuffer();
        }

        /// <summary>
        /// Add incoming bytes to the parsing buffer (array overload for compatibility)
        /// </summary>
        /// <param name="incoming">Incoming byte data</param>
        public void AddBytes(byte[] incoming)
        {
            // A null array becomes an empty span. Nothing is added, but the buffer is still
            // scanned for complete frames.
            AddBytes(new ReadOnlySpan<byte>(incoming));
        }

        /// <summary>
        /// Clear buffer to prevent cross-contamination after timeout or error
        /// </summary>
        public void ClearBuffer()
        {
            // Clearing drops any half-received frame so its tail cannot be joined with bytes of a
            // later response. An empty buffer produces no log entry.
            if (_buffer.Count > 0)
            {
                if (_config.EnableVerboseLogging)
                {
                    var clearedHex = BitConverter.ToString(_buffer.ToArray()).Replace("-", " ");
                    var truncated = clearedHex.Length > _config.MaxFrameLogLength * 3 ? clearedHex.Substring(0, _config.MaxFrameLogLength * 3) + "..." : clearedHex;
                    _logger.LogWarning("[FrameParser] 🗑️ Clearing buffer ({Count} bytes) due to timeout: {HexBuffer}",
                        _buffer.Count, truncated);
                }
                else
                {
                    _logger.LogDebug("[FrameParser] 🗑️ Clearing buffer ({Count} bytes) due to timeout", _buffer.Count);
                }
                _buffer.Clear();
            }
        }

        /// <summary>
        /// Process the accumulated buffer to extract complete frames
        /// </summary>
        private void ProcessBuffer()
        {
            // Counted only to decide whether to log the "no complete frames" message after the
            // loop.
            int framesExtracted = 0;

            // The loop ends only when TryExtractFrame returns false. Every true return reports at
            // least one consumed byte (1, 5, or a full frame size), so each pass shrinks the
            // buffer and the loop cannot spin on the same data.
            while (true)
            {
                // TryExtractFrame may already have trimmed leading noise or cleared the buffer,
                // even on a false return. On a true return the consumed bytes are still at the
                // front.
                if (!TryExtractFrame(out var frame, out var bytesConsumed))
                {
                    break; // No complete frame available yet
                }

                framesExtracted++;

                // Log extracted frame bytes for troubleshooting
                if (bytesConsumed > 0 && _buffer.Count >= bytesConsumed)
                {
                    // The frame bytes are copied for logging before RemoveRange, because after
                    // removal index 0 belongs to the next frame.
                    var frameBytes = _buffer.GetRange(0, bytesConsumed).ToArray();
                    var hexFrame = BitConverter.ToString(frameBytes).Replace("-", " ");

                    if (_config.EnableVerboseLogging)
                    {
                        var truncated = hexFrame.Length > _config.MaxFrameLogLength * 3 ? hexFrame.Substring(0, _config.MaxFrameLogLength * 3) + "..." : hexFrame;
                        _logger.LogInformation("[FrameParser] 📦 Extracted frame ({Length} bytes): {HexFrame}",
                            bytesConsumed, truncated);
                    }
                    else
                    {
                        _logger.LogDebug("[FrameParser] 📦 Extracted frame ({Length} bytes)", bytesConsumed);
                    }

                    // Runs only for dashboard snapshots in verbose mode, and reads the offset
                    // ParseDashboardSnapshot recorded for this same frame.
                    if (frame is DashboardSnapshotResponse snapSnap && _config.EnableVerboseLogging)
                    {
                        // The payload length is the consumed count minus six framing bytes: start,
                        // command, two length bytes, end byte and CRC. A 97-byte frame gives 91.
                        // The guard keeps the result at zero for shorter counts.
                        var parsedEnd = bytesConsumed >= 6 ? bytesConsumed - 6 : 0;
                        var trailingRaw = parsedEnd - _lastDashboardSnapshotParseOffset;
                        _logger.LogInformation(
                            "[FrameParser][0x20][UART] Parsed snapshot (payload {PayloadLen} bytes, consumed {Consumed}, remaining {Remaining}): {Dump}",
                            parsedEnd,
                            _lastDashboardSnapshotParseOffset,
                            trailingRaw,
                            FormatDashboardSnapshotForLog(snapSnap));
                    }
                }

                // Removal happens whether or not a frame object was produced. This is how an
                // end-byte or CRC failure, reported as one consumed byte, drops only the bad start
                // byte.
                _buffer.RemoveRange(0, bytesConsumed);

                // A null frame with a positive consumed count means either a framing check failed
                // or a payload parser threw and the exception was caught.
                if (frame != null)
                {
                    if (_config.EnableVerboseLogging)
                    {
                        _logger.LogInformation("[FrameParser] ✅ Successfully parsed frame: CommandId=0x{CommandId:X2}, Type={FrameType}",
                            frame.CommandId, frame.GetType().Name);
                    }
                    else
                    {
                        _logger.LogDebug("[FrameParser] ✅ Parsed frame: CommandId=0x{CommandId:X2}", frame.CommandId);
                    }
                    // A throwing subscriber is logged and swallowed, so the remaining buffered
                    // frames are still parsed in the same call.
                    try
                    {
                        FrameReceived?.Invoke(this, frame);
                        if (_config.EnableVerboseLogging)
                        {
                            _logger.LogDebug("[FrameParser] 📡 FrameReceived event fired for command 0x{CommandId:X2}", frame.CommandId);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "FrameParser: Exception during FrameReceived event");
                    }
                }
                else
                {
                    _logger.LogWarning("FrameParser: Extracted frame is null (discarded {Bytes} bytes)", bytesConsumed);
                }
            }

            // Reported only in verbose mode, and only when this call found nothing while bytes are
            // still waiting.
            if (framesExtracted == 0 && _buffer.Count > 0 && _config.EnableVerboseLogging)
            {
                _logger.LogDebug("[FrameParser] ⏳ No complete frames found, buffer has {Count} bytes remaining", _buffer.Count);
            }
        }

        /// <summary>
        /// Try to extract a complete frame from the buffer.
        /// Supports both firmware end byte patterns (rev/fw command ID) and dashboard/parameter-config patterns (data-length-based).
        /// </summary>
        private bool TryExtractFrame(out IParsedFrame? frame, out int frameLength)
        {
            // Defaults mean "nothing to consume". They are returned unchanged on every false path.
            frame = null;
            frameLength = 0;

            // This test runs before leading noise is removed. Each framing path therefore repeats
            // its own length check on the trimmed buffer.
            if (_buffer.Count < MinFrameSize)
            {
                _logger.LogTrace("[FrameParser] Buffer too small ({Count} < {MinSize})",
                    _buffer.Count, MinFrameSize);
                return false;
            }

            // Find start byte
            int startIndex = _buffer.IndexOf(StartByte);
            // With no 0xA5 anywhere, no byte in the buffer can begin a frame, so the whole buffer
            // is dropped rather than kept.
            if (startIndex == -1)
            {
                if (_buffer.Count > 0)
                {
                    if (_config.EnableVerboseLogging)
                    {
                        var discardedHex = BitConverter.ToString(_buffer.ToArray()).Replace("-", " ");
                        var truncated = discardedHex.Length > _config.MaxFrameLogLength * 3 ? discardedHex.Substring(0, _config.MaxFrameLogLength * 3) + "..." : discardedHex;
                        _logger.LogWarning("[FrameParser] ⚠️ No start byte (0xA5) found in buffer ({Count} bytes), discarding: {HexBuffer}",
                            _buffer.Count, truncated);
                    }
                    else
                    {
                        _logger.LogWarning("[FrameParser] ⚠️ No start byte (0xA5) found in buffer ({Count} bytes), discarding buffer",
                            _buffer.Count);
                    }
                    _buffer.Clear();
                }
                return false;
            }

            // Discard bytes before start byte
            if (startIndex > 0)
            {
                if (_config.EnableVerboseLogging)
                {
                    _logger.LogDebug("[FrameParser] 🗑️ Discarding {Count} bytes before start byte", startIndex);
                }
                // After this removal the start byte is at index 0.
                _buffer.RemoveRange(0, startIndex);
            }

            // Check if we have minimum bytes for command ID
            if (_buffer.Count < 2)
            {
                _logger.LogTrace("[FrameParser] Need at least 2 bytes to read command ID, have {Count}",
                    _buffer.Count);
                return false;
            }

            // Command ID is at index 1 (after start byte at index 0)
            byte commandId = _buffer[1];

            if (_config.EnableVerboseLogging)
            {
                _logger.LogDebug("[FrameParser] 🔍 Attempting to parse frame with CommandId=0x{CommandId:X2}, buffer size={BufferSize}",
                    commandId, _buffer.Count);
            }

            // Firmware commands use the fixed five-byte form: start, command, status, end byte,
            // CRC. Command 0x34 belongs here only on EV boards; on UART boards it is a
            // length-prefixed parameter command. On any other board type it matches neither list
            // and takes the standard-frame path.
            bool isFirmwareCommand = commandId is 0x10 or (>= 0x11 and <= 0x15) or 0x21 or 0x25 or 0x28 or 0x31 or 0x50
                || (commandId == 0x34 && _config.BoardType == BoardType.EV)
                || commandId is 0x35 or 0x41 or 0x43 or 0x55 or 0x58 or 0x59 or 0x47;
            // 0x20 uses the same length-prefixed framing as parameter commands. Its payload goes
            // to ParseDashboardSnapshot, whose InvalidOperationException is caught.
            bool isDashboardSnapshot = commandId == 0x20;
            // Commands in this list have no status byte: start, command, big-endian length,
            // payload, end byte, CRC. A command in none of the three lists, other than 0x81, falls
            // through to the standard framing with a six-byte header.
            bool isParameterCommand = commandId is 0x22 or 0x26 or 0x27 or 0x29 or 0x30 or 0x32
                || (commandId == 0x34 && _config.BoardType == BoardType.UART)
                || commandId is 0x40 or 0x42 or 0x46 or 0x57 or 0x51 or 0x52 or 0x53 or 0x54 or 0x60 or 0x61 or 0x71;

            // 0x81 is examined before the lists because it is in none of them and can arrive in
            // two shapes.
            if (commandId == 0x81)
            {
                // UART 0x81 carries either a short 5-byte "relay failed" frame (byte 3 is the end byte and the
                // 5-byte CRC matches) or a length-prefixed raw response: A5 81 DATA_LEN[2] DATA(DATA_LEN) CRC B5.
                if (_buffer.Count < 5)
                {
                    // Five bytes are enough to test the short form. The long form waits for its
                    // full size further on.
                    return false;
                }

                // The short form takes precedence. It is chosen whenever byte 3 is the end byte
                // and the CRC of bytes 0..3 equals byte 4. Only otherwise are bytes 2..3 read as a
                // big-endian payload length.
                bool looksLikeShortFrame =
                    _buffer[3] == EndByte
                    && Crc8.ComputeCrc(_buffer.GetRange(0, 4).ToArray()) == _buffer[4];
                if (looksLikeShortFrame)
                {
                    frame = new InverterRawCommandResponse
                    {
                        RelayFailed = true,
                        Status = _buffer[2],
                    };
                    frameLength = 5;
                    return true;
                }

                // Example: bytes 2..3 of 00 0A declare 10 payload bytes, giving a 16-byte frame of
                // 4 header bytes, 10 data bytes, the end byte and the CRC.
                ushort rawLength = (ushort)((_buffer[2] << 8) | _buffer[3]);
                int rawFrameSize = 4 + rawLength + 2;
                // A declared frame larger than the buffer cap is treated as corrupt. One byte is
                // skipped instead of waiting for data that could never be retained.
                if (rawFrameSize > MaxBufferSize)
                {
                    _logger.LogWarning("Invalid inverter raw command frame: length {Length} exceeds buffer limit", rawLength);
                    frameLength = 1;
                    return true;
                }

                if (_buffer.Count < rawFrameSize)
                {
                    return false;
                }

                var rawFrameBytes = _buffer.GetRange(0, rawFrameSize).ToArray();
                frameLength = rawFrameSize;

                // The end byte must sit just before the last byte, and the CRC covers everything
                // from the start byte through the end byte.
                if (rawFrameBytes[rawFrameSize - 2] != EndByte
                    || rawFrameBytes[rawFrameSize - 1] != Crc8.ComputeCrc(rawFrameBytes.AsSpan(0, rawFrameSize - 1)))
                {
                    _logger.LogWarning("Invalid inverter raw command frame: bad end byte or CRC (length {Length})", rawLength);
                    frameLength = 1;
                    return true;
                }

                // Only the data bytes are kept; the header, end byte and CRC are dropped.
                var rawPayload = new byte[rawLength];
                Array.Copy(rawFrameBytes, 4, rawPayload, 0, rawLength);
                frame = new InverterRawCommandResponse { RawResponse = rawPayload };
                return true;
            }

            if (isFirmwareCommand)
            {
                // Firmware command: fixed 5-byte frame, end byte at index 3
                if (_buffer.Count < MinFrameSize)
                {
                    _logger.LogTrace("[FrameParser] Waiting for more bytes for firmware command 0x{CommandId:X2}: have {Count}, need 5",
                        commandId, _buffer.Count);
                    return false;
                }

                // Verify end byte at index 3
                if (_buffer[3] != EndByte)
                {
                    _logger.LogWarning("Invalid firmware response frame: end byte not at position 3 (got 0x{Byte:X2})",
                        _buffer[3]);
                    // Consuming only the start byte lets the next pass look for another 0xA5. That
                    // byte may lie inside what was wrongly taken for this frame.
                    frameLength = 1;
                    return true;
                }

                var frameBytes = _buffer.GetRange(0, MinFrameSize).ToArray();
                frameLength = MinFrameSize;

                byte receivedCrc = frameBytes[4];
                // CRC over the start byte, command, status and end byte, compared with byte 4.
                byte calculatedCrc = Crc8.ComputeCrc(frameBytes.AsSpan(0, 4));

                if (receivedCrc != calculatedCrc)
                {
                    if (_config.EnableVerboseLogging)
                    {
                        var crcFailedHex = BitConverter.ToString(frameBytes).Replace("-", " ");
                        var truncated = crcFailedHex.Length > _config.MaxFrameLogLength * 3 ? crcFailedHex.Substring(0, _config.MaxFrameLogLength * 3) + "..." : crcFailedHex;
                        _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for firmware command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}, frame={HexFrame}",
                            commandId, receivedCrc, calculatedCrc, truncated);
                    }
                    else
                    {
                        _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for firmware command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}",
                            commandId, receivedCrc, calculatedCrc);
                    }
                    frameLength = 1;
                    return true;
                }

                _logger.LogDebug("[FrameParser] CRC valid for firmware command 0x{CommandId:X2}", commandId);

                // Only the five validated bytes are passed on; the status byte is read from index
                // 2 there.
                frame = ParseFirmwareResponse(frameBytes);
                return true;
            }

            if (isDashboardSnapshot)
            {
                // Dashboard snapshot (0x20)
                // Structure: A5 20 DATA_LEN[2] DATA(DATA_LEN) CRC B5
                // DATA_LEN = payload length, frame span = 4 + DATA_LEN + 2

                if (_buffer.Count < 4)
                {
                    return false;
                }

                // Big-endian length at bytes 2..3: 01 2C means 300 payload bytes and a 306-byte
                // frame. Extraction returns false until that many bytes are buffered.
                ushort dataLength = (ushort)((_buffer[2] << 8) | _buffer[3]);
                int expectedFrameSize = 4 + dataLength + 2;

                if (_buffer.Count < expectedFrameSize)
                {
                    return false;
                }

                // Verify end byte at expected position
                int endByteIndex = expectedFrameSize - 2;
                // The end byte is checked at the computed position before a CRC is computed, so a
                // wrong length is rejected without hashing the span.
                if (_buffer[endByteIndex] != EndByte)
                {
                    _logger.LogWarning("Invalid dashboard snapshot frame: end byte not at expected position {Pos} (got 0x{Byte:X2})",
                        endByteIndex, _buffer[endByteIndex]);
                    frameLength = 1;
                    return true;
                }

                var frameBytes = _buffer.GetRange(0, expectedFrameSize).ToArray();
                frameLength = expectedFrameSize;

                // The CRC is the last byte of the frame and covers every byte before it, the end
                // byte included.
                byte receivedCrc = frameBytes[expectedFrameSize - 1];
                byte calculatedCrc = Crc8.ComputeCrc(frameBytes.AsSpan(0, expectedFrameSize - 1));

                if (receivedCrc != calculatedCrc)
                {
                    _logger.LogWarning("CRC mismatch for dashboard snapshot 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}",
                        commandId, receivedCrc, calculatedCrc);
                    frameLength = 1;
                    return true;
                }

                var payload = new byte[dataLength];
                if (dataLength > 0)
                {
                    // The payload starts right after the four header bytes. A zero length leaves
                    // an empty array.
                    Array.Copy(frameBytes, 4, payload, 0, dataLength);
                }

                // Parser exceptions are caught here. The frame is then returned as null, so its
                // bytes are still consumed by RemoveRange.
                try
                {
                    // Only InvalidOperationException is caught. The frame then stays null while
                    // frameLength keeps the full frame size, so the whole frame is dropped rather
                    // than one byte.
                    frame = ParseDashboardSnapshot(payload);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogWarning(ex, "Discarding dashboard snapshot frame");
                    frame = null;
                }
                return true;
            }

            if (isParameterCommand)
            {
                // Parameter commands: NO STATUS BYTE
                // Structure: A5 CMD DATA_LEN[2] DATA(DATA_LEN) CRC B5
                // DATA_LEN = payload length, frame span = 4 + DATA_LEN + 2

                if (_buffer.Count < 4)
                {
                    return false;
                }

                // Same framing as the dashboard snapshot: the frame size is the payload length
                // plus six.
                ushort dataLength = (ushort)((_buffer[2] << 8) | _buffer[3]);
                int expectedFrameSize = 4 + dataLength + 2;
                
                if (_buffer.Count < expectedFrameSize)
                {
                    return false;
                }

                // Verify end byte at expected position
                int endByteIndex = expectedFrameSize - 2;
                if (_buffer[endByteIndex] != EndByte)
                {
                    _logger.LogWarning("Invalid parameter command frame: end byte not at expected position {Pos} (got 0x{Byte:X2})",
                        endByteIndex, _buffer[endByteIndex]);
                    frameLength = 1;
                    return true;
                }

                var frameBytes = _buffer.GetRange(0, expectedFrameSize).ToArray();
                frameLength = expectedFrameSize;

                byte receivedCrc = frameBytes[expectedFrameSize - 1];
                // CRC over everything from the start byte through the end byte, compared with the
                // final byte.
                byte calculatedCrc = Crc8.ComputeCrc(frameBytes.AsSpan(0, expectedFrameSize - 1));

                if (receivedCrc != calculatedCrc)
                {
                    _logger.LogWarning("CRC mismatch for parameter command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}",
                        commandId, receivedCrc, calculatedCrc);
                    frameLength = 1;
                    return true;
                }

                // Extract payload (DATA_LEN bytes)
                var payload = new byte[dataLength];
                if (dataLength > 0)
                {
                    Array.Copy(frameBytes, 4, payload, 0, dataLength);
                }

                // Parse parameter command response
                // Parse according to protocol documentation
                if (commandId == 0x22) // UART Protocol
                {
                    frame = ParseInverterProtocol(payload);
                }
                else if (commandId == 0x26) // Balance Control
                {
                    frame = ParseBalanceControl(payload);
                }
                else if (commandId == 0x27) // Manufacturer Information
                {
                    frame = ParseManufacturerInfo(payload);
                }
                else if ((commandId == 0x29 || commandId == 0x30)) // Parameter Config GET or SET response
                {
                    frame = ParseParameterConfig(commandId, payload);
                }
                else if (commandId == 0x32) // GET RTC response
                {
                    frame = ParseGetRtcResponse(payload);
                }
                else if (commandId == 0x34)
                {
                    frame = ParseBoardConsumption(payload);
                }
                else if (commandId == 0x40) // SOC Limits Response
                {
                    frame = ParseSocLimits(payload);
                }
                else if (commandId == 0x42) // SOC Calibration Response
                {
                    frame = ParseSocCalibration(payload);
                }
                else if (commandId == 0x46) // GET PF flags Response
                {
                    frame = ParsePfFlags(payload);
                }
                else if (commandId == 0x57) // Set Calibration Thresholds Response
                {
                    frame = ParseCalibrationThresholds(payload);
                }
                else if (commandId == 0x51) // Production info response
                {
                    frame = ParseProductionInfoResponse(payload);
                }
                else if (commandId == 0x52) // GET Provisioning info Response
                {
                    frame = ParseProvisioningInfo(payload);
                }
                else if (commandId == 0x53) // SET Activate-Provisioning Response
                {
                    frame = ParseActivateProvisioning(payload);
                }
                else if (commandId == 0x54) // Debug Info response
                {
                    // The layout comes from configuration, not from the payload. The same bytes
                    // are read as the EV or the standard debug structure depending on
                    // DebugInfoProtocol.
                    frame = _config.DebugInfoProtocol == DebugInfoProtocol.EV
                        ? ParseEvDebugInfo(payload)
                        : (IParsedFrame)ParseDebugInfo(payload);
                }
                else if (commandId == 0x60)  // GET History Info response
                {
                    // ParseHistoryInfo throws on short payloads. Catching here turns that into a
                    // null frame while the full frame length is still consumed.
                    try
                    {
                        frame = ParseHistoryInfo(payload);
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.LogWarning(ex, "Discarding history info frame");
                        frame = null;
                    }
                }
                else if (commandId == 0x61)  // GET History Data response
                {
                    frame = ParseHistoryData(payload);
                }
                else if (commandId == 0x71)  // Inverter Input Registers response
                {
                    frame = ParseInverterInputRegisters(payload);
                }
                else
                {
                    // Unknown parameter command - return as raw frame
                    frame = new RawFrame 
                    { 
                        CommandId = commandId, 
                        Payload = payload 
                    };
                }

                return true;
            }

            // Standard frame: 6-byte header, DATA(DATA_LEN), CRC, END
            // DATA_LEN is read from bytes 2..3; frame span = 6 + DATA_LEN + 2

            if (_buffer.Count < 6)
            {
                return false;
            }

            ushort standardDataLength = (ushort)((_buffer[2] << 8) | _buffer[3]);
            // Example: a length of 00 04 gives a 12-byte frame: 6 header bytes, 4 data bytes, the
            // end byte and the CRC.
            int standardFrameSize = 6 + standardDataLength + 2;
            
            if (_buffer.Count < standardFrameSize)
            {
                _logger.LogTrace("[FrameParser] Waiting for more bytes for standard command 0x{CommandId:X2}: have {Count}, need {Expected} (dataLength={DataLength})",
                    commandId, _buffer.Count, standardFrameSize, standardDataLength);
                return false;
            }

            var standardFrameBytes = _buffer.GetRange(0, standardFrameSize).ToArray();
            frameLength = standardFrameSize;

            // Verify end byte at expected position
            int standardEndByteIndex = standardFrameSize - 2;
            if (standardFrameBytes[standardEndByteIndex] != EndByte)
            {
                // This warning dumps the full frame whatever the verbose setting.
                var frameHex = BitConverter.ToString(standardFrameBytes).Replace("-", " ");
                _logger.LogWarning("[FrameParser] Invalid frame: end byte not at expected position {Pos} (got 0x{Byte:X2}), frame={HexFrame}",
                    standardEndByteIndex, standardFrameBytes[standardEndByteIndex], frameHex);
                // Only the start byte is consumed, as on every other framing failure.
                frameLength = 1;
                return true;
            }

            byte standardReceivedCrc = standardFrameBytes[standardFrameSize - 1];
            byte standardCalculatedCrc = Crc8.ComputeCrc(standardFrameBytes.AsSpan(0, standardFrameSize - 1));

            if (standardReceivedCrc != standardCalculatedCrc)
            {
                if (_config.EnableVerboseLogging)
                {
                    var crcFailedHex = BitConverter.ToString(standardFrameBytes).Replace("-", " ");
                    var truncated = crcFailedHex.Length > _config.MaxFrameLogLength * 3 ? crcFailedHex.Substring(0, _config.MaxFrameLogLength * 3) + "..." : crcFailedHex;
                    _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}, frame={HexFrame}",
                        commandId, standardReceivedCrc, standardCalculatedCrc, truncated);
                }
                else
                {
                    _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}",
                        commandId, standardReceivedCrc, standardCalculatedCrc);
                }
                frameLength = 1;
                return true;
            }

            _logger.LogDebug("[FrameParser] CRC valid for command 0x{CommandId:X2}", commandId);
            // The CRC check has passed, so only payload decoding remains. Decoding failures there
            // become a RawFrame rather than a null frame.
            frame = ParseStandardFrame(standardFrameBytes, commandId, standardDataLength);
            return true;
        }

        /// <summary>
        /// Parse firmware response (3-byte response with status)
        /// </summary>
        private IParsedFrame ParseFirmwareResponse(byte[] frameBytes)
        {
            // The frame is start, command, status, end byte, CRC, so the status sits at index 2.
            var commandId = frameBytes[1];
            var status = frameBytes[2];

            // Parse based on command ID
            if (commandId == 0x31)
            {
                return new SetRtcResponse { Status = status };
            }
            else if (commandId == 0x50)
            {
                return new SetUuidResponse { Status = status };
            }
            else if (commandId == 0x41)
            {
                return new SetSocLimitsResponse { Status = status };
            }
            else if (commandId == 0x43)
            {
                return new SetSocCalibrationResponse { Status = status };
            }
            else if (commandId == 0x55)
            {
                return new SetCalibrationThresholdsResponse { Status = status };
            }
            else if (commandId == 0x34)
            {
                return new BmsOperatingModeResponse { Status = status };
            }
            else if (commandId == 0x58)
            {
                return new FactoryResetResponse { Status = status };
            }
            else if (commandId == 0x59)
            {
                return new ForceTrueSocResponse { Status = status };
            }

            // Generic firmware status response
            return new FirmwareStatusResponse
            {
                CommandId = commandId,
                Status = status,
                StatusMessage = GetFirmwareStatusMessage(status)
            };
        }

        /// <summary>
        /// Parse standard frame (6-byte header, data starts at offset 6)
        /// </summary>
        private IParsedFrame ParseStandardFrame(byte[] frameBytes, byte commandId, ushort dataLength)
        {
            // Data starts at offset 6, after the six-byte standard header.
            var data = new byte[dataLength];
            if (dataLength > 0)
            {
                Array.Copy(frameBytes, 6, data, 0, dataLength);
            }

            // Any exception from a typed parser is turned into a RawFrame with the same payload,
            // so a CRC-valid frame is always delivered.
            try
            {
                // Parse based on command ID
                switch (commandId)
                {
                    case 0x27:  // Manufacturer Info Response
                        return ParseManufacturerInfo(data);
                    case 0x32:  // Get RTC Response
                        return ParseGetRtcResponse(data);
                    case 0x51:  // Production Info Response
                        return ParseProductionInfoResponse(data);
                    default:
                        // Unknown command - return as raw frame
                        return new RawFrame { CommandId = commandId, Payload = data };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse command 0x{Cmd:X2}, returning raw frame", commandId);
                return new RawFrame { CommandId = commandId, Payload = data };
            }
        }

        private DashboardSnapshotResponse ParseDashboardSnapshot(byte[] payload)
        {
            // Reset first, so a snapshot that throws never leaves the previous snapshot's offset
            // in place.
            _lastDashboardSnapshotParseOffset = 0;

            // Two bytes is the smallest payload that holds a pack number and a cell count.
            if (payload.Length < 2)
            {
                throw new InvalidOperationException($"Dashboard snapshot payload too short: {payload.Length} bytes");
            }

            int offset = 0;
            var response = new DashboardSnapshotResponse();

            // Pack number
            response.PackNumber = payload[offset++];

            // UART extended layout: ELTELIO_DashboardSnapshotResponse_t — version byte + uint32_be timestamp follow the pack index.
            bool hasExtendedRealtime = _config.BoardType == BoardType.UART
                && offset < payload.Length
                && payload[offset] == ExtendedRealtimeLayoutVersion;
            // The extended layout applies only on UART boards, and only when the byte after the
            // pack number equals the layout version constant. In every other case that byte is
            // read as the cell count.
            if (hasExtendedRealtime)
            {
                // Six bytes from here cover the version (1), the big-endian timestamp (4) and the
                // cell count (1). The following reads therefore stay in range.
                if (payload.Length < offset + 6)
                {
                    throw new InvalidOperationException(
                        "Extended dashboard payload is missing protocol version, timestamp, or cell count");
                }

                response.EltelioProtocolVersion = payload[offset];
                offset++;
                response.DeviceTimestamp = ReadUInt32BE(payload, offset);
                offset += 4;
            }

            // Cell count
            byte cellCount = payload[offset++];
            response.CellCount = cellCount;

            // Cell voltages
            response.CellVoltages = new ushort[cellCount];
            // Each cell voltage is two big-endian bytes. The loop stops early when fewer than two
            // bytes remain, leaving later entries at zero while CellCount still shows the declared
            // count.
            for (int i = 0; i < cellCount; i++)
            {
                if (offset + 1 >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for cell voltage {Cell}", i + 1);
                    break;
                }
                response.CellVoltages[i] = ReadUInt16BE(payload, offset);
                offset += 2;
            }
            // Every cell voltage is flagged as considered. The flag array is sized from the
            // voltage array, so it always matches CellCount.
            response.CellVoltageConsidered = new bool[response.CellVoltages.Length];
            for (int i = 0; i < response.CellVoltageConsidered.Length; i++)
            {
                response.CellVoltageConsidered[i] = true;
            }

            // The EV layout carries three counted lists, for cell, PCB and environment
            // temperatures. Each is a count byte followed by that many signed big-endian pairs.
            if (_config.BoardType == BoardType.EV)
            {
                // Running out of bytes before a count byte returns what has been parsed so far,
                // with the offset recorded for the log, instead of throwing.
                if (offset >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for cell temperature count (EV UART v2)");
                    _lastDashboardSnapshotParseOffset = offset;
                    return response;
                }

                response.TemperatureSensorCount = payload[offset++];
                response.Temperatures = new short[response.TemperatureSensorCount];
                for (int i = 0; i < response.TemperatureSensorCount; i++)
                {
                    // A short list keeps its declared length; unread entries stay zero.
                    if (offset + 1 >= payload.Length)
                    {
                        _logger.LogWarning("Insufficient data for cell temperature {Sensor} (EV UART v2)", i + 1);
                        break;
                    }
                    response.Temperatures[i] = ReadInt16BE(payload, offset);
                    offset += 2;
                }

                if (offset >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for PCB temperature count (EV UART v2)");
                    _lastDashboardSnapshotParseOffset = offset;
                    return response;
                }

                byte pcbCount = payload[offset++];
                response.PcbTemperatures = new short[pcbCount];
                for (int i = 0; i < pcbCount; i++)
                {
                    if (offset + 1 >= payload.Length)
                    {
                        _logger.LogWarning("Insufficient data for PCB temperature {Sensor} (EV UART v2)", i + 1);
                        break;
                    }
                    response.PcbTemperatures[i] = ReadInt16BE(payload, offset);
                    offset += 2;
                }

                // All PCB readings are flagged as considered, sized to the PCB array.
                response.PcbTempConsidered = new bool[response.PcbTemperatures.Length];
                for (int i = 0; i < response.PcbTempConsidered.Length; i++)
                {
                    response.PcbTempConsidered[i] = true;
                }

                if (offset >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for environment temperature count (EV UART v2)");
                    _lastDashboardSnapshotParseOffset = offset;
                    return response;
                }

                byte envCount = payload[offset++];
                response.EnvironmentTemperatures = new short[envCount];
                for (int i = 0; i < envCount; i++)
                {
                    if (offset + 1 >= payload.Length)
                    {
                        _logger.LogWarning("Insufficient data for environment temperature {Sensor} (EV UART v2)", i + 1);
                        break;
                    }
                    response.EnvironmentTemperatures[i] = ReadInt16BE(payload, offset);
                    offset += 2;
                }

                if (_config.EnableVerboseLogging)
                {
                    _logger.LogDebug(
                        "[Snapshot][0x20][UART][EV-v2] pack={Pack} cellT={CellT} pcbT={PcbT} envT={EnvT}",
                        response.PackNumber,
                        response.TemperatureSensorCount,
                        response.PcbTemperatures.Length,
                        response.EnvironmentTemperatures.Length);
                }
            }
            else
            {
                // Non-EV boards send a single temperature list whose count byte comes right after
                // the cell voltages.
                if (offset >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for temperature sensor count");
                    _lastDashboardSnapshotParseOffset = offset;
                    return response;
                }
                response.TemperatureSensorCount = payload[offset++];

                if (hasExtendedRealtime)
                {
                    // Worked example: 16 cells and 4 sensors put the offset at 40 (pack 1, version
                    // 1, timestamp 4, cell count 1, cells 32, sensor count 1). The payload must
                    // then be exactly 40 + 8 + 29 + 14 = 91 bytes. This exact match is what lets
                    // the later extended reads skip their bounds checks.
                    int expectedPayloadLen = offset
                        + response.TemperatureSensorCount * 2
                        + ExtendedRealtimeFixedFieldsLength
                        + ExtendedRealtimeTailLength;
                    if (payload.Length != expectedPayloadLen)
                    {
                        throw new InvalidOperationException(
                            $"Extended dashboard payload length mismatch: expected {expectedPayloadLen}, got {payload.Length}");
                    }
                }

                // Temperatures (K sensors)
                response.Temperatures = new short[response.TemperatureSensorCount];
                for (int i = 0; i < response.TemperatureSensorCount; i++)
                {
                    // Temperatures are signed 16-bit values, so negative readings keep their sign.
                    if (offset + 1 >= payload.Length)
                    {
                        _logger.LogWarning("Insufficient data for temperature {Sensor}", i + 1);
                        break;
                    }
                    response.Temperatures[i] = ReadInt16BE(payload, offset);
                    offset += 2;
                }

                if (_config.EnableVerboseLogging)
                {
                    _logger.LogDebug(
                        "[Snapshot][0x20][UART] pack={Pack} K={K} actualLen={Len} boardType={Board} (dashboard / realtime use same K)",
                        response.PackNumber,
                        response.TemperatureSensorCount,
                        response.Temperatures.Length,
                        _config.BoardType);
                }
            }

            // From here, fields are read only when all of their bytes are present. A missing field
            // keeps its default, and the offset stops advancing at that point.
            if (offset + 1 < payload.Length)
            {
                response.Current = ReadInt16BE(payload, offset);
                offset += 2;
            }

            // Pack Voltage: branch on BoardType
            // EV: uint16
            // Others: uint32
            if (_config.BoardType == BoardType.EV)
            {
                if (offset + 1 < payload.Length)
                {
                    response.PackVoltage = ReadUInt16BE(payload, offset);
                    offset += 2;
                }
            }
            else
            {
                if (offset + 3 < payload.Length)
                {
                    response.PackVoltage = ReadUInt32BE(payload, offset);
                    offset += 4;
                }
            }

            // Stored/Full capacity, Cycle count
            if (offset + 1 < payload.Length)
            {
                response.StoredCapacity = ReadUInt16BE(payload, offset);
                offset += 2;
            }
            if (offset + 1 < payload.Length)
            {
                response.FullCapacity = ReadUInt16BE(payload, offset);
                offset += 2;
            }
            if (offset + 1 < payload.Length)
            {
                response.CycleCount = ReadUInt16BE(payload, offset);
                offset += 2;
            }
            if (offset < payload.Length)
            {
                response.Soc = payload[offset++];
            }
            if (offset < payload.Length)
            {
                response.Soh = payload[offset++];
            }

            // Balancing bitmap + Warnings/Protections/Info/Errors:
            // EV: balancing = (S+7)/8 bytes, warnings/protections/errors = uint32, info = uint16
            // Others: balancing = 2 bytes, warnings/protections = uint32 (extended) or uint24, info/errors = uint16
            if (_config.BoardType == BoardType.EV)
            {
                // One bit per cell, rounded up to whole bytes, so 20 cells need 3 bytes. Bit 0 of
                // byte 0 is cell 1 and bit 0 of byte 1 is cell 9. Each set bit adds its 1-based
                // cell number to BalancingCells.
                int balBytes = (response.CellCount + 7) / 8;
                if (balBytes > 0 && offset + balBytes <= payload.Length)
                {
                    response.BalancingBitmap = new byte[balBytes];
                    Array.Copy(payload, offset, response.BalancingBitmap, 0, balBytes);
                    offset += balBytes;
                    for (int cell = 0; cell < response.CellCount; cell++)
                    {
                        int byteIndex = cell / 8;
                        int bitIndex = cell % 8;
                        if ((response.BalancingBitmap[byteIndex] & (1 << bitIndex)) != 0)
                        {
                            response.BalancingCells.Add(cell + 1);
                        }
                    }
                }

                // EV alarm words: warnings, protections and errors are 32-bit, info is 16-bit.
                // Each is read only when complete.
                if (offset + 3 < payload.Length) { response.Warnings = ReadUInt32BE(payload, offset); offset += 4; }
                if (offset + 3 < payload.Length) { response.Protections = ReadUInt32BE(payload, offset); offset += 4; }
                if (offset + 1 < payload.Length) { response.Info = ReadUInt16BE(payload, offset); offset += 2; }
                if (offset + 3 < payload.Length) { response.Errors = ReadUInt32BE(payload, offset); offset += 4; }
            }
            else
            {
                // Non-EV boards always send two bitmap bytes covering cells 1 to 16, whatever
                // CellCount says.
                if (offset + 1 < payload.Length)
                {
                    response.BalancingBitmap = new byte[] { payload[offset], payload[offset + 1] };
                    offset += 2;
                    for (int cell = 0; cell < 16; cell++)
                    {
                        int byteIndex = cell / 8;
                        int bitIndex = cell % 8;
                        if ((response.BalancingBitmap[byteIndex] & (1 << bitIndex)) != 0)
                        {
                            response.BalancingCells.Add(cell + 1);
                        }
                    }
                }

                // The extended layout widens warnings and protections to 32 bits. These reads have
                // no bounds checks because the exact-length test already held.
                if (hasExtendedRealtime)
                {
                    response.Warnings = ReadUInt32BE(payload, offset);
                    offset += 4;
                    response.Protections = ReadUInt32BE(payload, offset);
                    offset += 4;
                }
                else
                {
                    // The legacy layout packs warnings and protections into 3 bytes each; 01 02 03
                    // reads as 66051.
                    if (offset + 2 < payload.Length) { response.Warnings = ReadUInt24BE(payload, offset); offset += 3; }
                    if (offset + 2 < payload.Length) { response.Protections = ReadUInt24BE(payload, offset); offset += 3; }
                }

                if (offset + 1 < payload.Length) { response.Info = ReadUInt16BE(payload, offset); offset += 2; }
                if (offset + 1 < payload.Length) { response.Errors = ReadUInt16BE(payload, offset); offset += 2; }
            }

            // BMS State and System Error
            if (offset < payload.Length)
            {
                response.BmsState = payload[offset++];
            }

            bool isEvBoard = _config.BoardType == BoardType.EV;
            // Extended tail of 14 bytes: system error (2), charge limit (1), discharge limit (1),
            // throughput (4), energy flow state (1), then 5 bytes skipped unread. The offset lands
            // exactly on the payload length.
            if (hasExtendedRealtime)
            {
                response.SystemError = ReadUInt16BE(payload, offset);
                offset += 2;
                response.InverterChargeLimit = payload[offset++];
                response.InverterDischargeLimit = payload[offset++];
                response.DischargeThroughputAs = ReadUInt32BE(payload, offset);
                offset += 4;
                response.EnergyFlowState = payload[offset++];
                // Remaining trailing bytes of the extended layout
                offset += 5;
            }
            else if (!isEvBoard)
            {
                // Legacy non-EV tail: an optional 16-bit system error, then a 16-byte status and
                // reserved block that is skipped only when all of it is present.
                if (offset + 1 < payload.Length)
                {
                    response.SystemError = ReadUInt16BE(payload, offset);
                    offset += 2;
                }
                if (offset + 15 < payload.Length)
                {
                    offset += 8; // OratedStatus + CLDInterruptStatus + ShorterDischargeStatus + SmartBalancingS1_S2Status + SocDegradationStatus
                    offset += 8; // reserved
                }
            }
            // EV UART v2: SystemError not in dashboard payload (remains null/default)

            // Compute active error/warning/protection/info lists
            response.ActiveErrors = isEvBoard ? BitfieldDecoder.DecodeErrorsEV(response.Errors) : BitfieldDecoder.DecodeErrors(response.Errors);
            response.ActiveWarnings = isEvBoard ? BitfieldDecoder.DecodeWarningsEV(response.Warnings) : hasExtendedRealtime ? BitfieldDecoder.DecodeWarningsExtended(response.Warnings) : BitfieldDecoder.DecodeWarnings(response.Warnings);
            response.ActiveProtections = isEvBoard ? BitfieldDecoder.DecodeProtectionsEV(response.Protections) : hasExtendedRealtime ? BitfieldDecoder.DecodeProtectionsExtended(response.Protections) : BitfieldDecoder.DecodeProtections(response.Protections);
            response.ActiveInfo = isEvBoard ? BitfieldDecoder.DecodeInfoEV(response.Info) : hasExtendedRealtime ? BitfieldDecoder.DecodeInfoExtended(response.Info) : BitfieldDecoder.DecodeInfo(response.Info);
            // Without a system error field, as on EV boards or short legacy payloads, the list is
            // empty rather than null.
            response.ActiveSystemErrors = response.SystemError.HasValue ? BitfieldDecoder.DecodeSystemError(response.SystemError.Value) : new List<string>();

            _lastDashboardSnapshotParseOffset = offset;

            // Stopping short of the payload end is reported only in verbose mode. The parse still
            // returns the response.
            if (offset != payload.Length && _config.EnableVerboseLogging)
            {
                _logger.LogWarning(
                    "[FrameParser][0x20][UART] Parse offset {Offset} != payload length {Len} (trailing {Trailing} byte(s) not consumed — possible firmware/layout drift)",
                    offset,
                    payload.Length,
                    payload.Length - offset);
            }

            return response;
        }

        /// <summary>Format extended dashboard snapshot for debug logs (all decoded fields; no extra UART round-trips).</summary>
        private string FormatDashboardSnapshotForLog(DashboardSnapshotResponse s)
        {
            // These local helpers render an empty array as "[]". The appends below print absent
            // nullable values as "null", so the one-line dump always has text for every field.
            string JoinUShort(ushort[] a) => a.Length == 0 ? "[]" : string.Join(",", a);
            string JoinShort(short[] a) => a.Length == 0 ? "[]" : string.Join(",", a);
            string JoinBool(bool[] a) => a.Length == 0 ? "[]" : string.Join(",", a);
            string JoinInt(List<int> l) => l.Count == 0 ? "[]" : string.Join(",", l);
            string JoinStrings(System.Collections.Generic.IReadOnlyList<string> l) =>
                l.Count == 0 ? "[]" : string.Join(" | ", l);
            string HexBytes(byte[] b) => b.Length == 0 ? "" : BitConverter.ToString(b).Replace("-", "");

            // The initial capacity is sized for a full snapshot so the builder rarely needs to
            // grow.
            var sb = new StringBuilder(1024);
            sb.Append("BoardType=").Append(_config.BoardType);
            sb.Append("; PackNumber=").Append(s.PackNumber);
            sb.Append("; EltelioProtocolVersion=").Append(s.EltelioProtocolVersion?.ToString() ?? "null");
            sb.Append("; DeviceTimestamp=").Append(s.DeviceTimestamp?.ToString() ?? "null");
            sb.Append("; CellCount=").Append(s.CellCount);
            sb.Append("; CellV_mV=").Append(JoinUShort(s.CellVoltages));
            sb.Append("; CellVConsidered=").Append(JoinBool(s.CellVoltageConsidered));
            sb.Append("; TempSensorCount=").Append(s.TemperatureSensorCount);
            sb.Append("; Temps_centiC=").Append(JoinShort(s.Temperatures));
            sb.Append("; PcbTemps_centiC=").Append(JoinShort(s.PcbTemperatures));
            sb.Append("; PcbTempConsidered=").Append(JoinBool(s.PcbTempConsidered));
            sb.Append("; EnvTemps_centiC=").Append(JoinShort(s.EnvironmentTemperatures));
            sb.Append("; CoolantIn=").Append(s.CoolantInTemperature?.ToString() ?? "null");
            sb.Append("; CoolantOut=").Append(s.CoolantOutTemperature?.ToString() ?? "null");
            sb.Append("; Env0=").Append(s.EnvTemperature0?.ToString() ?? "null");
            sb.Append("; Env1=").Append(s.EnvTemperature1?.ToString() ?? "null");
            sb.Append("; MinPcb=").Append(s.MinPcbTemperature?.ToString() ?? "null");
            sb.Append("; MaxPcb=").Append(s.MaxPcbTemperature?.ToString() ?? "null");
            sb.Append("; MuxPcbPending=").Append(s.MuxPcbTemperaturesPending);
            sb.Append("; MuxCellVPending=").Append(s.MuxCellVoltagesPending);
            sb.Append("; MuxTempPending=").Append(s.MuxTemperaturesPending);
            sb.Append("; Current_raw=").Append(s.Current);
            sb.Append("; PackVoltage_raw=").Append(s.PackVoltage);
            sb.Append("; StoredCap_raw=").Append(s.StoredCapacity);
            sb.Append("; FullCap_raw=").Append(s.FullCapacity);
            sb.Append("; Cycles=").Append(s.CycleCount);
            sb.Append("; Soc=").Append(s.Soc);
            sb.Append("; Soh=").Append(s.Soh);
            sb.Append("; Balancing_hex=").Append(HexBytes(s.BalancingBitmap));
            sb.Append("; Balancing_cells=").Append(JoinInt(s.BalancingCells));
            sb.Append("; Warnings_raw=0x").Append(s.Warnings.ToString("X"));
            sb.Append("; Protections_raw=0x").Append(s.Protections.ToString("X"));
            sb.Append("; Info_raw=0x").Append(s.Info.ToString("X"));
            sb.Append("; Errors_raw=0x").Append(s.Errors.ToString("X"));
            sb.Append("; BmsState=").Append(s.BmsState?.ToString() ?? "null");
            sb.Append("; SystemError=").Append(s.SystemError?.ToString() ?? "null");
            sb.Append("; InverterChargeLimit=").Append(s.InverterChargeLimit?.ToString() ?? "null");
            sb.Append("; InverterDischargeLimit=").Append(s.InverterDischargeLimit?.ToString() ?? "null");
            sb.Append("; DischargeThroughputAs=").Append(s.DischargeThroughputAs?.ToString() ?? "null");
            sb.Append("; EnergyFlowState=").Append(s.EnergyFlowState?.ToString() ?? "null");
            sb.Append("; ActiveErrors=").Append(JoinStrings(s.ActiveErrors));
            sb.Append("; ActiveWarnings=").Append(JoinStrings(s.ActiveWarnings));
            sb.Append("; ActiveProtections=").Append(JoinStrings(s.ActiveProtections));
            sb.Append("; ActiveInfo=").Append(JoinStrings(s.ActiveInfo));
            return sb.ToString();
        }

        /// <summary>
        /// Parse parameter configuration (Element from UART protocol)
        /// </summary>
        private ParameterConfigResponse ParseParameterConfig(byte commandId, byte[] payload)
        {
            // CommandId is stored first, so even a response returned early after a failed check
            // says which of 0x29 or 0x30 it answers. Failures return this otherwise empty
            // response.
            var response = new ParameterConfigResponse { CommandId = commandId };

            // The codec is chosen from configuration. The standard codec gets its own size and
            // version checks before decoding.
            var codec = ParameterWireCodecFactory.For(_config);
            if (codec is StandardParameterWireCodec)
            {
                // 198 bytes is the pack number plus the smallest blob size the warning below
                // lists, 197.
                if (payload.Length < 198)
                {
                    _logger.LogWarning(
                        "Parameter config payload too short: {Length} bytes, expected at least {Expected}",
                        payload.Length,
                        198);
                    return response;
                }

                // The blob length excludes the pack number, so a 202-byte payload carries a
                // 201-byte blob.
                int wireLength = payload.Length - 1;
                if (!StandardParameterWireCodec.IsSupportedParameterBlobSize(wireLength))
                {
                    _logger.LogWarning(
                        "Parameter config blob size unsupported: {Length} bytes (expected {V1}, {V2}, or {V3})",
                        wireLength,
                        197,
                        201,
                        218);
                    return response;
                }

                try
                {
                    // The first blob byte is passed as the version. A version that disagrees with
                    // the blob size returns the empty response instead of decoding.
                    StandardParameterWireCodec.ValidateBlobMatchesVersion(payload[1], wireLength);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogWarning(ex, "Parameter version and blob size mismatch");
                    return response;
                }

                // The value array is sized by the codec for that version, and decoding reads the
                // blob big-endian starting right after the pack number.
                var values = new int[StandardParameterWireCodec.GetMinArraySize(payload[1])];
                codec.Decode(payload.AsSpan(1), values, Endianness.Big);
                response.PackNumber = payload[0];
                response.ParameterValues = values;
                return response;
            }

            // Other codecs only have a lower bound on size. Longer payloads are accepted and the
            // values array is sized by the codec.
            int expectedTotal = codec.ReadPayloadSize;
            if (payload.Length < expectedTotal)
            {
                _logger.LogWarning("Parameter config payload too short: {Length} bytes, expected {Expected}", payload.Length, expectedTotal);
                return response;
            }

            response.PackNumber = payload[0];
            var decoded = new int[codec.MinArraySize];
            codec.Decode(payload.AsSpan(1), decoded, Endianness.Big);
            response.ParameterValues = decoded;

            return response;
        }

        /// <summary>
        /// Parse GET RTC response
        /// </summary>
        private GetRtcResponse ParseGetRtcResponse(byte[] payload)
        {
            // Eight one-byte fields: pack, year, month, day of week, date, hour, minutes, seconds.
            // A shorter payload returns a default response.
            if (payload.Length < 8)
            {
                _logger.LogWarning("Get RTC response payload too short: {Length} bytes, expected 8", payload.Length);
                return new GetRtcResponse();
            }

            return new GetRtcResponse
            {
                PackNumber = payload[0],
                Year = payload[1],
                Month = payload[2],
                DayOfWeek = payload[3],
                Date = payload[4],
                Hour = payload[5],
                Minutes = payload[6],
                Seconds = payload[7]
            };
        }

        private InverterInputRegistersFrame ParseInverterInputRegisters(byte[] payload)
        {
            // 25 bytes is the pack number plus twelve 16-bit big-endian registers. Anything
            // shorter returns a default frame.
            if (payload.Length < 25)
            {
                _logger.LogWarning("Inverter input registers response payload too short: {Length} bytes, expected 25", payload.Length);
                return new InverterInputRegistersFrame();
            }

            int offset = 0;
            var frame = new InverterInputRegistersFrame
            {
                PackNumber = payload[offset++]
            };

            frame.Ppv1Raw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.Vpv1Raw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.Ppv2Raw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.Vpv2Raw = ReadUInt16BE(payload, offset);
            offset += 2;

            // One register holds two values: SOC in the high byte and SOH in the low byte. 0x5A63
            // gives SOC 90 and SOH 99.
            ushort socSohRaw = ReadUInt16BE(payload, offset);
            frame.SOC = (byte)(socSohRaw >> 8);
            frame.SOH = (byte)(socSohRaw & 0xFF);
            offset += 2;

            frame.VbatRaw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.PchargeRaw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.PdischargeRaw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.VacRRaw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.FacRaw = ReadUInt16BE(payload, offset);
            offset += 2;
            frame.PtouserRaw = ReadUInt16BE(payload, offset);
            offset += 2;
            // The last register occupies payload bytes 23 and 24.
            frame.PinvRaw = ReadUInt16BE(payload, offset);

            if (_config.EnableVerboseLogging)
            {
                // What is logged depends on the frame type's ToString.
                _logger.LogInformation("[FrameParser] Parsed Inverter Input Registers: {Response}", frame);
            }

            return frame;
        }

        /// <summary>
        /// Parse Provisioning info response (0x52)
        /// </summary>
        private ProvisioningInfoResponse ParseProvisioningInfo(byte[] payload)
        {
            // 12 bytes is four single-byte fields followed by two big-endian 32-bit values: expiry
            // time, then feature mask.
            if (payload.Length < 12)
            {
                _logger.LogWarning("Provisioning info payload too short: {Length} bytes, expected 12",
                    payload.Length);
                return new ProvisioningInfoResponse();
            }

            int offset = 0;
            var response = new ProvisioningInfoResponse
            {
                Pack = payload[offset++],
                Status = payload[offset++],
                ProvisioningStatus = payload[offset++],
                LicenseType = payload[offset++],
                ExpiryTime = ReadUInt32BE(payload, offset)
            };
            offset += 4;
            response.FeatureMask = ReadUInt32BE(payload, offset);

            return response;
        }

        /// <summary>
        /// Parse Activate-Provisioning response (0x53)
        /// </summary>
        private ActivateProvisioningResponse ParseActivateProvisioning(byte[] payload)
        {
            // Four single-byte fields; any extra bytes are ignored.
            if (payload.Length < 4)
            {
                _logger.LogWarning("Activate provisioning payload too short: {Length} bytes, expected 4",
                    payload.Length);
                return new ActivateProvisioningResponse();
            }

            return new ActivateProvisioningResponse
            {
                Pack = payload[0],
                Status = payload[1],
                Reason = payload[2],
                ProvisioningStatus = payload[3]
            };
        }

        private InverterProtocolConfig ParseInverterProtocol(byte[] payload)
        {
            // CommandId is set before the length check, so even a short-payload result identifies
            // its command.
            var response = new InverterProtocolConfig { CommandId = 0x22 };
            if (payload.Length < 6)
            {
                _logger.LogWarning("Inverter protocol payload too short: {Length} bytes, expected 6", payload.Length);
                return response;
            }
            int offset = 0;
            response.PackNumber = payload[offset++];
            response.InterfaceSelection = payload[offset++];
            response.CanProtocolId = payload[offset++];
            response.CanProtocolVersion = payload[offset++];
            response.Rs485ProtocolId = payload[offset++];
            response.Rs485ProtocolVersion = payload[offset++];
            return response;
        }

        private BalanceControlConfig ParseBalanceControl(byte[] payload)
        {
            var response = new BalanceControlConfig { CommandId = 0x26 };
            if (payload.Length < 2)
            {
                _logger.LogWarning("Balance control payload too short: {Length} bytes, expected 2", payload.Length);
                return response;
            }
            int offset = 0;
            response.PackNumber = payload[offset++];
            // Only the value 1 counts as enabled; 0, 2 or any other byte reads as disabled.
            response.BalancingEnabled = payload[offset] == 1;
            return response;
        }

        private BoardConsumptionResponse ParseBoardConsumption(byte[] payload)
        {
            // This parser throws on a short payload rather than returning defaults. Values come
            // from bytes 0 to 4: the pack number, then two big-endian 16-bit readings.
            if (payload.Length < 9)
            {
                throw new InvalidOperationException($"Board consumption payload too short: {payload.Length} bytes, expected 9");
            }

            var response = new BoardConsumptionResponse
            {
                PackNumber = payload[0],
                NormalModeConsumptionMa = ReadUInt16BE(payload, 1),
                SleepModeConsumptionMa = ReadUInt16BE(payload, 3)
            };

            return response;
        }

        private PfFlagsResponse ParsePfFlags(byte[] payload)
        {
            var response = new PfFlagsResponse();
            // Warns below four bytes but still reads whatever prefix exists. One byte gives the
            // pack only, two or three add the flags byte, and four add the 16-bit auto-protection
            // word.
            if (payload.Length < 4)
            {
                _logger.LogWarning("PF flags payload too short: {Length} bytes, expected {Expected}",
                    payload.Length, 4);
            }
            if (payload.Length < 1) return response;

            int offset = 0;
            response.PackNumber = payload[offset++];

            if (payload.Length > offset)
            {
                response.PfFlags = payload[offset++];
            }

            if (payload.Length >= offset + 2)
            {
                response.AutoProtection = ReadUInt16BE(payload, offset);
            }

            return response;
        }

        /// <summary>
        /// Parse manufacturer info response
        /// Version detection is based on payload length:
        /// - Version 1: 72 bytes (without FirmwarePatchVersion)
        /// - Version 2: 73 bytes (with FirmwarePatchVersion after FirmwareMinorVersion)
        /// </summary>
        private ManufacturerInfoResponse ParseManufacturerInfo(byte[] payload)
        {
            // Version detection based on payload length
            // Version 1: 72 bytes (without FirmwarePatchVersion)
            // Version 2: 73 bytes (with FirmwarePatchVersion)
            bool hasPatchVersion = payload.Length >= 73;
            // The layout sums to 72 bytes: pack 1, two 16-byte strings, hardware 2, firmware 2,
            // battery type 1, two more 16-byte strings, pack version 2. A 73rd byte means a patch
            // version follows the firmware minor version. Longer payloads are parsed as version 2
            // and the extra bytes are ignored.
            int expectedLength = hasPatchVersion
                ? 73
                : 72;

            // Below 72 bytes neither layout fits, so an empty response is returned.
            if (payload.Length < 72)
            {
                _logger.LogWarning("Manufacturer info payload too short: {Length} bytes, expected at least {Expected}",
                    payload.Length, 72);
                return new ManufacturerInfoResponse();
            }

            // Validate exact length based on detected version
            if (payload.Length < expectedLength)
            {
                _logger.LogWarning("Manufacturer info payload ambiguous: {Length} bytes, expected {Expected} for v{Version}",
                    payload.Length, expectedLength, hasPatchVersion ? 2 : 1);
                return new ManufacturerInfoResponse();
            }

            int offset = 0;
            var response = new ManufacturerInfoResponse();

            // PackNumber
            response.PackNumber = payload[offset++];

            // Manufacturer Name (16 bytes, ASCII)
            response.ManufacturerName = ReadAsciiString(payload, offset, 16);
            offset += 16;

            // Company Info (16 bytes, ASCII)
            response.CompanyInfo = ReadAsciiString(payload, offset, 16);
            offset += 16;

            // Hardware Version (2 bytes: Major, Minor)
            response.HardwareMajorVersion = payload[offset++];
            response.HardwareMinorVersion = payload[offset++];

            // Firmware Version (2-3 bytes: Major, Minor, Patch)
            response.FirmwareMajorVersion = payload[offset++];
            response.FirmwareMinorVersion = payload[offset++];

            // The patch byte shifts every later field by one. BatteryType is read from offset 38
            // in version 2 instead of 37.
            if (hasPatchVersion)
            {
                response.FirmwarePatchVersion = payload[offset++];
            }

            // Battery Type (1 byte)
            response.BatteryType = (BatteryType)payload[offset++];

            // Pack Name (16 bytes, ASCII)
            response.PackName = ReadAsciiString(payload, offset, 16);
            offset += 16;

            // Pack Serial (16 bytes, ASCII)
            response.PackSerial = ReadAsciiString(payload, offset, 16);
            offset += 16;

            // Pack Version (2 bytes, uint16 big-endian)
            response.PackVersion = ReadUInt16BE(payload, offset);

            return response;
        }

        /// <summary>
        /// Parse Production Info Response (cmd 0x51) — UUID + 3 string fields.
        /// </summary>
        private ProductionInfoResponse ParseProductionInfoResponse(byte[] payload)
        {
            // Bail out for malformed frames — log and return defaults
            // rather than throwing, so a single bad response doesn't tear
            // down the COM pipeline.
            if (payload.Length < 20)
            {
                _logger.LogWarning(
                    "Production info response payload too short: {Length} bytes, expected at least 20",
                    payload.Length);
                // A short payload still yields a 16-byte UuidBytes array and status 0xFF, so
                // consumers never see a null UUID.
                return new ProductionInfoResponse { PackNumber = 0, Status = 0xFF, UuidBytes = new byte[16] };
            }

            int offset = 0;
            var response = new ProductionInfoResponse
            {
                PackNumber = payload[offset++],
                Status = payload[offset++]
            };

            // The UUID length byte must be 16. Anything else returns with only the pack and status
            // set.
            byte uuidLen = payload[offset++];
            if (uuidLen != 16 ||
                offset + 16 > payload.Length)
            {
                _logger.LogWarning(
                    "Production info response: unexpected UUID length {UuidLen}",
                    uuidLen);
                response.UuidBytes = new byte[16];
                return response;
            }

            response.UuidBytes = new byte[16];
            Array.Copy(payload, offset, response.UuidBytes, 0, 16);
            offset += 16;

            // Three optional length-prefixed strings; decode defensively because
            // older firmware versions may return a shortened tail.
            if (offset < payload.Length)
            {
                // Each string is a length byte followed by that many UTF-8 bytes, decoded only
                // when it fits in the payload; otherwise the property stays unset. A tail that
                // ends after any field simply leaves the remaining ones unset.
                byte endpointLen = payload[offset++];
                if (offset + endpointLen <= payload.Length)
                {
                    response.Endpoint = System.Text.Encoding.UTF8.GetString(payload, offset, endpointLen);
                    offset += endpointLen;
                }
            }

            if (offset < payload.Length)
            {
                byte deviceLen = payload[offset++];
                if (offset + deviceLen <= payload.Length)
                {
                    response.DeviceId = System.Text.Encoding.UTF8.GetString(payload, offset, deviceLen);
                    offset += deviceLen;
                }
            }

            if (offset < payload.Length)
            {
                byte keyLen = payload[offset++];
                if (offset + keyLen <= payload.Length)
                {
                    response.AccessKey = System.Text.Encoding.UTF8.GetString(payload, offset, keyLen);
                }
            }

            return response;
        }

        /// <summary>
        /// Parse GET History Info response payload.
        /// Response payload: pack_number(1) + ongoing(2 BE) + WI(2 BE) + RI(2 BE) = 7 bytes.
        /// </summary>
        private HistoryInfoResponse ParseHistoryInfo(byte[] payload)
        {
            // This throws rather than returning a default. The caller catches the exception and
            // discards the frame.
            if (payload.Length < 7)
            {
                // Throws instead of returning defaults. The 0x60 branch of TryExtractFrame catches
                // this and discards the frame.
                throw new System.InvalidOperationException(
                    $"History info payload too short: {payload.Length} bytes, expected 7");
            }

            int offset = 0;
            // After the pack byte come three big-endian words at offsets 1, 3 and 5.
            return new HistoryInfoResponse
            {
                PackNumber  = payload[offset++],
                Ongoing     = ReadUInt16BE(payload, offset), WI = ReadUInt16BE(payload, offset + 2), RI = ReadUInt16BE(payload, offset + 4)
            };
        }

        /// <summary>
        /// Parse GET History Data response payload.
        /// Response payload: pack_number(1) + file_index(2 BE) + chunk_index(2 BE) + data(...)
        /// </summary>
        private HistoryDataResponse ParseHistoryData(byte[] payload)
        {
            // Five bytes cover the pack number and two big-endian indices; shorter payloads throw.
            if (payload.Length < 5)
            {
                throw new System.InvalidOperationException(
                    $"History data payload too short: {payload.Length} bytes, expected at least 5");
            }

            int offset = 0;
            var response = new HistoryDataResponse
            {
                PackNumber = payload[offset++],
                FileIndex  = ReadUInt16BE(payload, offset),
                ChunkIndex = ReadUInt16BE(payload, offset + 2)
            };
            offset += 4;

            // Everything after the 5-byte header is file data. A payload of exactly 5 bytes gives
            // an empty array.
            int dataLen = payload.Length - offset;
            response.FileData = new byte[dataLen];
            if (dataLen > 0)
            {
                Array.Copy(payload, offset, response.FileData, 0, dataLen);
            }

            return response;
        }

        /// <summary>
        /// Parse debug information response (BmsDebugInfo_t)
        /// </summary>
        /// <remarks>
        /// pack(1) + NumberOfTasks(1) + task durations(2xN) + task error counters(2xN) +
        /// UART/SPI/CAN/I2C arrays + fixed fail counters + MOSFET state + interrupt/SC/OC counters +
        /// MCU reset block + real capacity/SOC/telemetry block + INA VBUS/OCV SOC/overflow/SOC calibration +
        /// optional inverter counters + reserved tail.
        /// </remarks>
        private DebugInfoResponse ParseDebugInfo(byte[] payload)
        {
            // Each count byte is followed by that many 16-bit values. At the first shortfall the
            // method returns the fields parsed so far rather than throwing.
            var response = new DebugInfoResponse();
            if (payload.Length < 2)
            {
                _logger.LogWarning("Debug info payload too short: {Length} bytes, expected at least 2", payload.Length);
                return response;
            }

            int offset = 0;
            response.PackNumber = payload[offset++];
            response.NumberOfTasks = payload[offset++];

            byte taskCount = response.NumberOfTasks;
            // Example: 3 tasks need 6 bytes of durations after the two header bytes, then another
            // 6 bytes of error counters.
            if (offset + taskCount * 2 > payload.Length)
            {
                _logger.LogWarning("Debug info payload too short for task durations");
                return response;
            }
            response.TaskDurations = new ushort[taskCount];
            for (int i = 0; i < taskCount; i++)
            {
                response.TaskDurations[i] = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            if (offset + taskCount * 2 > payload.Length)
            {
                _logger.LogWarning("Debug info payload too short for task error counters");
                return response;
            }
            response.TaskErrorCounters = new ushort[taskCount];
            for (int i = 0; i < taskCount; i++)
            {
                response.TaskErrorCounters[i] = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfUarts = payload[offset++];
            byte uartCount = response.NumberOfUarts;
            if (offset + uartCount * 2 > payload.Length) return response;
            response.UartFailCounters = new ushort[uartCount];
            for (int i = 0; i < uartCount; i++)
            {
                response.UartFailCounters[i] = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfSpis = payload[offset++];
            byte spiCount = response.NumberOfSpis;
            if (offset + spiCount * 2 > payload.Length) return response;
            response.SpiFailCounters = new ushort[spiCount];
            for (int i = 0; i < spiCount; i++)
            {
                response.SpiFailCounters[i] = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfCans = payload[offset++];
            byte canCount = response.NumberOfCans;
            if (offset + canCount * 2 > payload.Length) return response;
            response.CanFailCounters = new ushort[canCount];
            for (int i = 0; i < canCount; i++)
            {
                response.CanFailCounters[i] = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfI2cs = payload[offset++];
            byte i2cCount = response.NumberOfI2cs;
            if (offset + i2cCount * 2 > payload.Length) return response;
            response.I2cFailCounters = new ushort[i2cCount];
            for (int i = 0; i < i2cCount; i++)
            {
                response.I2cFailCounters[i] = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            // Post-array fail counters (18 bytes)
            if (offset + 18 > payload.Length) return response;
            // This 18-byte block is nine 16-bit words. The third word is reserved and skipped,
            // which keeps the following counters aligned.
            response.InaSpiFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.InaResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            offset += 2; // reserved
            response.RtcFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.EepromFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.GyroSensorFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.HumiditySensorFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ExternalFlashFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.AfeFailCounter = ReadUInt16BE(payload, offset); offset += 2;

            if (offset + 1 > payload.Length) return response;
            response.MosfetState = payload[offset++];
            // 20 bytes: three interrupt counters and seven short-circuit and overcurrent counters,
            // ten 16-bit values in all.
            if (offset + 20 > payload.Length) return response;
            response.InaInterruptCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.CmuInterruptAlertCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.GyroInterruptCounter = ReadUInt16BE(payload, offset); offset += 2;
            // SC/OC fault counters (14 bytes).
            response.ScChgFlagInterruptCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ScDschgFlagInterruptCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ScPrchgFlagInterruptCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ScChgControllerFlagCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ScDschgControllerFlagCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.OcChgFlagInterruptCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.OcDschgFlagInterruptCounter = ReadUInt16BE(payload, offset); offset += 2;

            // MCU RST REASON block (20 bytes).
            if (offset + 20 > payload.Length) return response;
            // The reset block is a 32-bit raw reason, six 16-bit counters and a 32-bit timestamp,
            // 20 bytes.
            response.McuResetReasonRaw = ReadUInt32BE(payload, offset); offset += 4;
            response.McuResetTotalCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuPowerOnResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuExternalPinResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuWatchdogResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuMultipleResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuUndefinedResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuResetReasonTimestamp = ReadUInt32BE(payload, offset); offset += 4;

            // Real Capacity & SOC block plus the four trailing status bytes (22 bytes).
            if (offset + 22 > payload.Length) return response;
            // One check covers 22 bytes: 18 bytes of capacity, SOC and telemetry values plus the
            // four single status bytes read after them.
            response.RealCapacity = ReadUInt16BE(payload, offset); offset += 2;
            response.RealAvgSoc = payload[offset++];
            response.RealMaxSoc = payload[offset++];
            response.RealMinSoc = payload[offset++];
            response.CmuReinitCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.TelemetryStatus = payload[offset++];
            response.TelemetryConnectCounter = ReadUInt32BE(payload, offset); offset += 4;
            response.TelemetryDisconnectCounter = ReadUInt32BE(payload, offset); offset += 4;
            response.SignalStrength = ReadUInt16BE(payload, offset); offset += 2;

            // INA VBUS + OCV SOC + Discharge Energy Overflow + SOC Calibration Status.
            response.InaVbusVoltage = payload[offset++];
            response.OcvSoc = payload[offset++];
            response.DischargeEnergyOverflowCounter = payload[offset++];
            response.SocCalibrationStatus = payload[offset++];

            // Optional inverter communication counters.
            if (payload.Length >= offset + 10)
            {
                response.InverterCanCommReinitCounter = ReadUInt16BE(payload, offset); offset += 2;
                response.InverterTxPassCounter = ReadUInt16BE(payload, offset); offset += 2;
                response.InverterRxFailCounter = ReadUInt16BE(payload, offset); offset += 2;
                response.InverterRxPassCounter = ReadUInt16BE(payload, offset); offset += 2;
                response.InverterRxCrcFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            }

            // Leftover bytes are kept raw in ReservedBytes. The property stays unset when nothing
            // remains.
            if (offset < payload.Length)
            {
                response.ReservedBytes = new byte[payload.Length - offset];
                Array.Copy(payload, offset, response.ReservedBytes, 0, response.ReservedBytes.Length);
            }

            return response;
        }

        /// <summary>
        /// EV debug info layout:
        /// NumberOfTasks + per-task duration + per-task error counter +
        /// NumberOfUarts/Spis/Cans/I2cs + bodies +
        /// IsolationFailCounter + CanUdsRequestCounter + ContactorDriverFailCounter +
        /// RtcFailCounter + EepromFailCounter + SbcFailCounter + LoadSwitchFailCounter +
        /// ExternalFlashFailCounter + NumberOfAfes + AfeFailCounters[] +
        /// SixSixFiveFailCounter + ContactorState + EltelioRequestCounter + ChargerTriggerCounter +
        /// DischargeTriggerCounter + NumberOfCmus + CmuInterruptAlertCounters[] +
        /// McuResetReasonRaw + McuResetTotalCounter + McuPowerOnResetCounter +
        /// McuExternalPinResetCounter + McuWatchdogResetCounter + McuMultipleResetCounter +
        /// McuUndefinedResetCounter + McuResetReasonTimestamp + SocCalibrationStatus +
        /// TrueSoc + OcvSoc + CmuReinitCounter + ErrorRetryCounter + IsolationResistance +
        /// HvSense + LoadSense + BatterySense + NtcBetaValue + ShuntValue +
        /// PyroFuseGpioStatus + SystemFunctionStatus.
        /// </summary>
        private EvDebugInfoResponse ParseEvDebugInfo(byte[] payload)
        {
            // Same count-then-array pattern as ParseDebugInfo, but with different fixed blocks in
            // between. Any shortfall returns the partial result.
            var response = new EvDebugInfoResponse();
            if (payload.Length < 2)
            {
                _logger.LogWarning("EV debug info payload too short: {Length} bytes, expected at least 2", payload.Length);
                return response;
            }

            int offset = 0;
            response.PackNumber = payload[offset++];
            response.NumberOfTasks = payload[offset++];

            byte taskCount = response.NumberOfTasks;
            if (offset + taskCount * 2 > payload.Length)
            {
                _logger.LogWarning("EV debug info: truncated at task durations");
                return response;
            }
            response.TaskDurations = new ushort[taskCount];
            for (int i = 0; i < taskCount; i++) { response.TaskDurations[i] = ReadUInt16BE(payload, offset); offset += 2; }

            if (offset + taskCount * 2 > payload.Length)
            {
                _logger.LogWarning("EV debug info: truncated at task error counters");
                return response;
            }
            response.TaskErrorCounters = new ushort[taskCount];
            for (int i = 0; i < taskCount; i++) { response.TaskErrorCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfUarts = payload[offset++];
            byte uartCount = response.NumberOfUarts;
            if (offset + uartCount * 2 > payload.Length) return response;
            response.UartFailCounters = new ushort[uartCount];
            for (int i = 0; i < uartCount; i++) { response.UartFailCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfSpis = payload[offset++];
            byte spiCount = response.NumberOfSpis;
            if (offset + spiCount * 2 > payload.Length) return response;
            response.SpiFailCounters = new ushort[spiCount];
            for (int i = 0; i < spiCount; i++) { response.SpiFailCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfCans = payload[offset++];
            byte canCount = response.NumberOfCans;
            // Four bytes per CAN interface: first all RX-queue counters, then all fail counters.
            // Two interfaces need 8 bytes.
            if (offset + canCount * 4 > payload.Length) return response;
            response.CanRxQueueFailCounters = new ushort[canCount];
            for (int i = 0; i < canCount; i++) { response.CanRxQueueFailCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }
            response.CanFailCounters = new ushort[canCount];
            for (int i = 0; i < canCount; i++) { response.CanFailCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }

            if (offset + 1 > payload.Length) return response;
            response.NumberOfI2cs = payload[offset++];
            byte i2cCount = response.NumberOfI2cs;
            if (offset + i2cCount * 2 > payload.Length) return response;
            response.I2cFailCounters = new ushort[i2cCount];
            for (int i = 0; i < i2cCount; i++) { response.I2cFailCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }

            // 16 bytes = Isolation(2) + CanUds(2) + ContactorDriver(2) + Rtc(2) + Eeprom(2) + Sbc(2) + LoadSwitch(2) + ExternalFlash(2)
            if (offset + 16 > payload.Length) return response;
            // Eight 16-bit counters, checked together as one 16-byte block.
            response.IsolationFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.CanUdsRequestCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ContactorDriverFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.RtcFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.EepromFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.SbcFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.LoadSwitchFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ExternalFlashFailCounter = ReadUInt16BE(payload, offset); offset += 2;

            if (offset + 1 > payload.Length) return response;
            response.NumberOfAfes = payload[offset++];
            byte afeCount = response.NumberOfAfes;
            if (offset + afeCount * 2 > payload.Length) return response;
            response.AfeFailCounters = new ushort[afeCount];
            for (int i = 0; i < afeCount; i++) { response.AfeFailCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }

            // 9 bytes = SixSixFive(2) + ContactorState(1) + EltelioRequest(2) + ChargerTrigger(2) + DischargeTrigger(2)
            if (offset + 9 > payload.Length) return response;
            // Nine bytes: four 16-bit counters around one single-byte contactor state.
            response.SixSixFiveFailCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ContactorState = payload[offset++];
            response.EltelioRequestCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ChargerTriggerCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.DischargeTriggerCounter = ReadUInt16BE(payload, offset); offset += 2;

            if (offset + 1 > payload.Length) return response;
            response.NumberOfCmus = payload[offset++];
            byte cmuCount = response.NumberOfCmus;
            if (offset + cmuCount * 2 > payload.Length) return response;
            response.CmuInterruptAlertCounters = new ushort[cmuCount];
            for (int i = 0; i < cmuCount; i++) { response.CmuInterruptAlertCounters[i] = ReadUInt16BE(payload, offset); offset += 2; }

            // Twenty bytes: a 32-bit raw reason, six 16-bit counters and a 32-bit timestamp.
            if (offset + 20 > payload.Length) return response;
            response.McuResetReasonRaw = ReadUInt32BE(payload, offset); offset += 4;
            response.McuResetTotalCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuPowerOnResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuExternalPinResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuWatchdogResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuMultipleResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuUndefinedResetCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.McuResetReasonTimestamp = ReadUInt32BE(payload, offset); offset += 4;

            // Seven bytes: three single-byte SOC fields, then two 16-bit counters.
            if (offset + 7 > payload.Length) return response;
            response.SocCalibrationStatus = payload[offset++];
            response.TrueSoc = payload[offset++];
            response.OcvSoc = payload[offset++];
            response.CmuReinitCounter = ReadUInt16BE(payload, offset); offset += 2;
            response.ErrorRetryCounter = ReadUInt16BE(payload, offset); offset += 2;

            if (offset + 20 > payload.Length) return response;
            // Twenty bytes: four 32-bit readings followed by two 16-bit values.
            response.IsolationResistance = ReadUInt32BE(payload, offset); offset += 4;
            response.HvSense = ReadUInt32BE(payload, offset); offset += 4;
            response.LoadSense = ReadUInt32BE(payload, offset); offset += 4;
            response.BatterySense = ReadUInt32BE(payload, offset); offset += 4;
            response.NtcBetaValue = ReadUInt16BE(payload, offset); offset += 2;
            response.ShuntValue = ReadUInt16BE(payload, offset); offset += 2;

            // The last two status bytes are optional; when absent they keep their defaults.
            if (offset + 2 <= payload.Length)
            {
                response.PyroFuseGpioStatus = payload[offset++];
                response.SystemFunctionStatus = payload[offset++];
            }

            return response;
        }

        // -----------------------------------------------------------------
        // SOC calibration parsers
        // -----------------------------------------------------------------

        /// <summary>Parse GET SOC Limits response (payload: PACK_NUM(1) + BottomSOC(1) + TopSOC(1)).</summary>
        private SocLimitsResponse ParseSocLimits(byte[] payload)
        {
            var response = new SocLimitsResponse();
            // Three single-byte fields; a shorter payload returns a default response.
            if (payload.Length < 3)
            {
                _logger.LogWarning("[FrameParser] SOC Limits payload too short: {Length} bytes, expected 3",
                    payload.Length);
                return response;
            }
            response.PackNumber = payload[0];
            response.BottomSocLimit = payload[1];
            response.TopSocLimit = payload[2];
            return response;
        }

        /// <summary>Parse GET SOC Calibration response (payload: PACK_NUM(1) + STATUS(1) + CALIB_BITMASK(1)).</summary>
        private SocCalibrationResponse ParseSocCalibration(byte[] payload)
        {
            var response = new SocCalibrationResponse();
            if (payload.Length < 3)
            {
                _logger.LogWarning("[FrameParser] SOC Calibration payload too short: {Length} bytes, expected 3",
                    payload.Length);
                return response;
            }
            response.PackNumber = payload[0];
            response.Status = payload[1];
            response.CalibrationBitmask = payload[2];
            return response;
        }

        /// <summary>Parse Set Calibration Thresholds response (payload: PACK_NUM(1) + thresholds...)</summary>
        private CalibrationThresholdsResponse ParseCalibrationThresholds(byte[] payload)
        {
            var response = new CalibrationThresholdsResponse();
            // 18 bytes: pack 1, four 16-bit thresholds 8, one delta byte 1, two 32-bit floats 8.
            if (payload.Length < 18)
            {
                _logger.LogWarning("[FrameParser] Calibration Thresholds payload too short: {Length} bytes, expected 18",
                    payload.Length);
                return response;
            }

            int offset = 0;
            response.PackNumber = payload[offset++];
            response.CellOvervoltageThreshold = ReadUInt16BE(payload, offset); offset += 2;
            response.CellUndervoltageThreshold = ReadUInt16BE(payload, offset); offset += 2;
            response.AvgCellVoltageCharge = ReadUInt16BE(payload, offset); offset += 2;
            response.AvgCellVoltageDischarge = ReadUInt16BE(payload, offset); offset += 2;
            response.DeltaVoltageCharge = payload[offset++];
            response.InaGain = ReadFloat32BE(payload, offset); offset += 4;
            response.InaOffset = ReadFloat32BE(payload, offset); offset += 4;

            return response;
        }

        /// <summary>
        /// Read float32 from big-endian bytes (IEEE 754)
        /// </summary>
        private static float ReadFloat32BE(byte[] buffer, int offset)
        {
            byte[] bytes;
            // BitConverter reads in host order, so on little-endian hosts the four bytes are
            // reversed first. Big-endian 3F 80 00 00 yields 1.0f.
            if (BitConverter.IsLittleEndian)
            {
                bytes = new[] { buffer[offset + 3], buffer[offset + 2], buffer[offset + 1], buffer[offset] };
            }
            else
            {
                bytes = new[] { buffer[offset], buffer[offset + 1], buffer[offset + 2], buffer[offset + 3] };
            }
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// Read ASCII string from byte array, trimming trailing spaces
        /// </summary>
        private static string ReadAsciiString(byte[] buffer, int offset, int length)
        {
            // Copies a fixed-width field and decodes it as ASCII. Only trailing spaces are
            // trimmed; other padding bytes stay in the string. Callers check the payload length
            // first because Array.Copy throws past the end of the buffer.
            byte[] stringBytes = new byte[length];
            Array.Copy(buffer, offset, stringBytes, 0, length);
            return Encoding.ASCII.GetString(stringBytes).TrimEnd(' ');
        }

        /// <summary>
        /// Get human-readable status message for firmware status byte
        /// </summary>
        private static string GetFirmwareStatusMessage(byte status)
        {
            // Codes 0x00 to 0x08 have fixed texts. Any other code is formatted as two hex digits,
            // so 0x1F gives "Unknown error (0x1F)".
            switch (status)
            {
                case 0x00: return "Success";
                case 0x01: return "Frame too small";
                case 0x02: return "Device busy";
                case 0x03: return "Invalid argument";
                case 0x04: return "Unsupported request";
                case 0x05: return "Null pointer error";
                case 0x06: return "Response not ready";
                case 0x07: return "Response timeout";
                case 0x08: return "Firmware already present";
                default: return $"Unknown error (0x{status:X2})";
            }
        }

        /// <summary>
        /// Read uint16 little-endian
        /// </summary>
        private static ushort ReadUInt16LE(byte[] buffer, int offset)
        {
            // The first byte is the low byte: 34 12 gives 0x1234.
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        /// <summary>
        /// Read uint32 little-endian
        /// </summary>
        private static uint ReadUInt32LE(byte[] buffer, int offset)
        {
            // The first byte is the least significant of four.
            return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
        }

        /// <summary>
        /// Read uint16 big-endian
        /// </summary>
        private static ushort ReadUInt16BE(byte[] buffer, int offset)
        {
            // The first byte is the high byte: 12 34 gives 4660.
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        /// <summary>
        /// Read uint32 big-endian
        /// </summary>
        private static uint ReadUInt32BE(byte[] buffer, int offset)
        {
            // Shifting the first byte by 24 can set the int sign bit, and the cast to uint
            // restores the unsigned value: 80 00 00 01 gives 2147483649.
            return (uint)((buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3]);
        }

        /// <summary>
        /// Safe conversion from uint32 to int32
        /// </summary>
        private static int SafeUInt32ToInt32(uint value)
        {
            // Reinterprets the bits without an overflow check: 0xFFFFFFFF becomes -1, while values
            // up to int.MaxValue are unchanged.
            return unchecked((int)value);
        }

        /// <summary>
        /// Read int16 big-endian
        /// </summary>
        private static short ReadInt16BE(byte[] buffer, int offset)
        {
            // The cast to short reinterprets the high bit as a sign: FF 38 gives 65336 as an int
            // and -200 as a short.
            return (short)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        /// <summary>
        /// Read 24-bit unsigned big-endian (for fault/info registers per BMS comm spec)
        /// </summary>
        private static uint ReadUInt24BE(byte[] buffer, int offset)
        {
            // Three bytes, most significant first. The largest possible value is 16777215.
            return (uint)((buffer[offset] << 16) | (buffer[offset + 1] << 8) | buffer[offset + 2]);
        }

        /// <summary>
        /// Public, side-effect-free variant of frame parsing for golden-vector unit tests.
        /// Builds a transient parser bound to a NullLogger and a default BmsCommunicationConfig,
        /// feeds it the supplied raw bytes, and returns the first emitted frame (or null).
        /// NOT a runtime API — production code MUST route frames through
        /// <see cref="TryExtractFrame(out IParsedFrame?, out int)"/> via <see cref="AddBytes(byte[])"/> so
        /// the streaming buffer, CRC, and event semantics stay correct.
        /// </summary>
        public static bool TryParseFrame(byte[] raw, out IParsedFrame? frame)
        {
            frame = null;
            // Rejects null input, input under five bytes, or input not starting with the start
            // byte before a parser is built.
            if (raw == null || raw.Length < MinFrameSize) return false;
            if (raw[0] != StartByte) return false;

            // A fresh parser uses the default config, so board-dependent behaviour (0x34 routing,
            // the extended 0x20 layout, the 0x54 layout) follows that default.
            var parser = new FrameParser(
                new Microsoft.Extensions.Logging.Abstractions.NullLogger<FrameParser>(),
                new BmsCommunicationConfig());
            IParsedFrame? capturedFrame = null;
            // Each raised frame overwrites the captured one, so with several frames in the input
            // the last one is returned. Frames rejected by end-byte or CRC checks raise nothing.
            parser.FrameReceived += (_, parsedFrame) => capturedFrame = parsedFrame;
            parser.AddBytes(raw);
            frame = capturedFrame;
            // Returns false when nothing was raised, including input that starts correctly but
            // fails validation or is incomplete.
            return frame is not null;
        }
    }
}
