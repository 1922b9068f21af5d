/*
 * Turns the raw byte stream from a battery management link into typed response frames and raises
 * FrameReceived once for each decoded frame, in arrival order. AddBytes appends to one shared
 * buffer and calls ProcessBuffer, which repeatedly asks TryExtractFrame for the next complete
 * frame and then removes the bytes it reports as consumed. TryExtractFrame chooses one of several
 * wire layouts from the command ID and the configured board type: a fixed 5-byte status frame, an
 * 0x81 relay frame, a frame whose length field sits in bytes 2–3 with the payload starting at byte
 * 4, or a frame with a 6-byte header. After the start byte, end byte and CRC-8 are checked, a
 * per-command Parse method fills a response model. A framing or CRC failure consumes a single byte
 * so the next 0xA5 can be found. A parser exception becomes a RawFrame.
 */
using System.Text;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Parsing;

/// <summary>
/// Bytes of a partial frame stay in the instance between AddBytes calls, so one parser must be fed
/// one ordered stream. Board type, device type code and debug protocol are read from the config
/// each time a frame is decoded, not cached at construction.
/// </summary>
public class FrameParser
{
    /// <summary>
    /// TryExtractFrame looks for StartByte to resynchronise. EndByte has no fixed position: it sits
    /// immediately before the CRC, so its index depends on the layout and the declared length.
    /// </summary>
    private const byte StartByte = 0xA5;
    private const byte EndByte = 0xB5;
    /// <summary>
    /// All four layouts need at least 5 bytes. TryExtractFrame returns false below this count
    /// before it even looks for a start byte, and TryParseFrame rejects shorter arrays outright.
    /// </summary>
    private const int MinFrameSize = 5; // Start + CommandID + Status + END + CRC
    /// <summary>
    /// Caps the buffer in AddBytes. The 0x81 path also uses it to reject a declared length whose
    /// frame could never fit.
    /// </summary>
    private const int MaxBufferSize = 8192;
    private const byte ExtendedRealtimeLayoutVersion = 2;
    /// <summary>
    /// Serves two purposes. It is the protocol version that enables the extra protection and
    /// CAN-status flags, and (3 + 1) * 4 = 16 is the number of bytes skipped after SystemError in
    /// the plain non-EV snapshot.
    /// </summary>
    private const byte InverterCanStatusVersion = 3;
    /// <summary>
    /// Together with ExtendedRealtimeTailLength this forms the exact-length check for extended
    /// Full-board snapshots. They are the 29 bytes from Current through BmsState, and the 14 bytes
    /// from SystemError to the end.
    /// </summary>
    private const int ExtendedRealtimeFixedFieldsLength = 29;
    private const int ExtendedRealtimeTailLength = 14;
    
    private readonly ILogger<FrameParser> _logger;
    private readonly BmsCommunicationConfig _config;
    /// <summary>
    /// After TryExtractFrame has trimmed leading noise, index 0 holds the start byte of the
    /// candidate frame. Every layout reads its command ID at index 1 and its length or status at
    /// indexes 2–3.
    /// </summary>
    private readonly List<byte> _buffer = new();
    /// <summary>
    /// Set by ParseDashboardSnapshot to the payload position where decoding stopped. ProcessBuffer
    /// reads it right afterwards to log how many snapshot bytes were consumed and how many were
    /// left over.
    /// </summary>
    private int _lastDashboardSnapshotParseOffset;
    
    /// <summary>
    /// Raised synchronously inside AddBytes, on the caller's thread. ProcessBuffer raises it only
    /// for non-null frames, even though the type permits null.
    /// </summary>
    public event EventHandler<IParsedFrame?>? FrameReceived;
    
    public FrameParser(ILogger<FrameParser> logger, BmsCommunicationConfig config)
    {
        _logger = logger;
        // The config is dereferenced on every parse path, so a null config is rejected here. The
        // logger is not checked.
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }
    
    /// <summary>
    /// Adds bytes to the parsing buffer and processes them.
    /// </summary>
    /// <param name="incoming">Incoming byte data to parse.</param>
    public void AddBytes(ReadOnlySpan<byte> incoming)
    {
        // Each byte becomes three characters ("A5 " minus the last space), so MaxFrameLogLength *
        // 3 characters is about that many bytes. With MaxFrameLogLength = 16, at most 48
        // characters are logged before "...".
        if (incoming.Length > 0 && _config.EnableVerboseLogging)
        {
            var hexData = BitConverter.ToString(incoming.ToArray()).Replace("-", " ");
            var displayHex = hexData.Length > _config.MaxFrameLogLength * 3 ? hexData.Substring(0, _config.MaxFrameLogLength * 3) + "..." : hexData;
            _logger.LogDebug("[FrameParser] 📥 Adding {Count} bytes to buffer: {HexData} (buffer size: {BufferSize})", incoming.Length, displayHex, _buffer.Count);
        }
        
        // Add new bytes to buffer
        foreach (byte b in incoming)
        {
            // The new bytes go after any partial frame left by an earlier call, so a frame split
            // across several reads is joined here.
            _buffer.Add(b);
        }
        
        // Prevent buffer overflow
        if (_buffer.Count > MaxBufferSize)
        {
            // This trims to half the cap rather than to the cap, keeping the newest bytes. With
            // 8200 bytes buffered, 8200 − 4096 = 4104 bytes are removed from the front and 4096
            // remain. A frame that was only partly received may lose its start byte here.
            _logger.LogWarning("Buffer overflow detected, discarding oldest bytes");
            // Keep the most recent bytes
            _buffer.RemoveRange(0, _buffer.Count - MaxBufferSize / 2);
        }
        
        // Process frames
        ProcessBuffer();
    }
    
    /// <summary>
    /// Adds bytes to the parsing buffer (byte array overload for compatibility).
    /// </summary>
    public void AddBytes(byte[] incoming)
    {
        // A null array gives an empty span, which adds no bytes but still runs ProcessBuffer over
        // whatever is buffered.
        AddBytes(new ReadOnlySpan<byte>(incoming));
    }
    
    /// <summary>
    /// Clears the parsing buffer. Useful when response times out to prevent
    /// parsing stale partial frames in subsequent requests.
    /// </summary>
    public void ClearBuffer()
    {
        // Unlike TryExtractFrame's resync, this drops every buffered byte, including any start
        // byte, so the next AddBytes begins from an empty buffer.
        if (_buffer.Count > 0)
        {
            if (_config.EnableVerboseLogging)
            {
                var hexData = BitConverter.ToString(_buffer.ToArray()).Replace("-", " ");
                var displayHex = hexData.Length > _config.MaxFrameLogLength * 3 ? hexData.Substring(0, _config.MaxFrameLogLength * 3) + "..." : hexData;
                _logger.LogWarning("[FrameParser] 🗑️ Clearing buffer ({Count} bytes) due to timeout: {HexBuffer}", _buffer.Count, displayHex);
            }
            else
            {
                _logger.LogDebug("[FrameParser] 🗑️ Clearing buffer ({Count} bytes) due to timeout", _buffer.Count);
            }
            _buffer.Clear();
        }
    }
    
    /// <summary>
    /// Loops until TryExtractFrame reports nothing complete, so one AddBytes call can deliver
    /// several frames. Every true result sets frameLength to at least 1, so each pass shrinks the
    /// buffer and the loop ends.
    /// </summary>
    private void ProcessBuffer()
    {
        int framesProcessed = 0;
        while (TryExtractFrame(out var frame, out int frameLength))
        {
            framesProcessed++;
            
            // The bytes are logged before they are removed, because RemoveRange below discards
            // them.
            if (frameLength > 0 && _buffer.Count >= frameLength)
            {
                var frameHex = BitConverter.ToString(_buffer.GetRange(0, frameLength).ToArray()).Replace("-", " ");
                if (_config.EnableVerboseLogging)
                {
                    var displayHex = frameHex.Length > _config.MaxFrameLogLength * 3 ? frameHex.Substring(0, _config.MaxFrameLogLength * 3) + "..." : frameHex;
                    _logger.LogInformation("[FrameParser] 📦 Extracted frame ({Length} bytes): {HexFrame}", frameLength, displayHex);
                }
                else
                {
                    _logger.LogDebug("[FrameParser] 📦 Extracted frame ({Length} bytes)", frameLength);
                }

                if (frame is DashboardSnapshotResponse ds && _config.EnableVerboseLogging)
                {
                    // Six bytes are framing on the length-prefixed snapshot layout: start,
                    // command, two length bytes, end and CRC. A 40-byte frame therefore carries a
                    // 34-byte payload, which is compared with the offset where
                    // ParseDashboardSnapshot stopped.
                    var payloadLen = frameLength >= 6 ? frameLength - 6 : 0;
                    int consumed = _lastDashboardSnapshotParseOffset;
                    int remaining = payloadLen - consumed;
                    string dump = FormatDashboardSnapshotForLog(ds);
                    _logger.LogInformation(
                        "[FrameParser][0x20][UART] Parsed snapshot (payload {PayloadLen} bytes, consumed {Consumed}, remaining {Remaining}): {Dump}",
                        payloadLen,
                        consumed,
                        remaining,
                        dump);
                }
            }
            
            // Remove processed bytes
            _buffer.RemoveRange(0, frameLength);

            // The consumed bytes are removed before the frame is published, so a handler that
            // calls AddBytes or ClearBuffer sees a buffer without this frame. When frame is null,
            // frameLength is 1 and only the suspect start byte is dropped.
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
                
                try
                {
                    // A handler exception is logged and swallowed, so one failing subscriber does
                    // not stop the remaining buffered frames from being processed.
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
                // A null frame with a consumed length comes from a failed end-byte or CRC check,
                // or from an oversize 0x81 length. Dropping one byte lets the next pass search for
                // a later 0xA5.
                _logger.LogWarning("FrameParser: Extracted frame is null (discarded {Bytes} bytes)", frameLength);
            }
        }
        
        if (framesProcessed == 0 && _buffer.Count > 0)
        {
            if (_config.EnableVerboseLogging)
            {
                _logger.LogDebug("[FrameParser] ⏳ No complete frames found, buffer has {Count} bytes remaining", _buffer.Count);
            }
        }
    }
    
    /// <summary>
    /// Returns false only when more bytes are needed, and frameLength is then 0. Returns true when
    /// bytes must be consumed: either a decoded frame with its full length, or a null frame with
    /// length 1 after a framing failure. The caller removes frameLength bytes from the front of the
    /// buffer.
    /// </summary>
    private bool TryExtractFrame(out IParsedFrame? frame, out int frameLength)
    {
        frame = null;
        frameLength = 0;
        
        // The 5-byte minimum applies before the start-byte search, so fewer than 5 bytes of pure
        // noise wait in the buffer until more arrive.
        if (_buffer.Count < MinFrameSize)
        {
            _logger.LogTrace("[FrameParser] Buffer too small ({Count} < {MinSize})", _buffer.Count, MinFrameSize);
            return false;
        }
        
        // Check for start byte
        int startIndex = _buffer.IndexOf(StartByte);
        // With no start byte anywhere, none of these bytes can begin a frame, so the whole buffer
        // is cleared rather than trimmed.
        if (startIndex == -1)
        {
            if (_buffer.Count > 0)
            {
                if (_config.EnableVerboseLogging)
                {
                    var hexBuffer = BitConverter.ToString(_buffer.ToArray()).Replace("-", " ");
                    var displayHex = hexBuffer.Length > _config.MaxFrameLogLength * 3 ? hexBuffer.Substring(0, _config.MaxFrameLogLength * 3) + "..." : hexBuffer;
                    _logger.LogWarning("[FrameParser] ⚠️ No start byte (0xA5) found in buffer ({Count} bytes), discarding: {HexBuffer}", _buffer.Count, displayHex);
                }
                else
                {
                    _logger.LogWarning("[FrameParser] ⚠️ No start byte (0xA5) found in buffer ({Count} bytes), discarding buffer", _buffer.Count);
                }
                _buffer.Clear();
            }
            return false;
        }
        
        // Remove any bytes before start
        if (startIndex > 0)
        {
            if (_config.EnableVerboseLogging)
            {
                _logger.LogDebug("[FrameParser] 🗑️ Discarding {Count} bytes before start byte", startIndex);
            }
            // After this trim the buffer may fall below 5 bytes again. The per-layout checks below
            // then return false and wait.
            _buffer.RemoveRange(0, startIndex);
        }
        
        // Need at least start + commandId
        if (_buffer.Count < 2)
        {
            // This is only reachable when trimming left a lone start byte.
            _logger.LogTrace("[FrameParser] Need at least 2 bytes to read command ID, have {Count}", _buffer.Count);
            return false;
        }
        
        // The command ID alone picks the layout, except for 0x34. It is a 5-byte status frame on
        // an EV board and a length-prefixed frame on a Standard board. On any other board type it
        // falls through to the final 6-byte-header branch.
        byte commandId = _buffer[1];
        
        if (_config.EnableVerboseLogging)
        {
            _logger.LogDebug("[FrameParser] 🔍 Attempting to parse frame with CommandId=0x{CommandId:X2}, buffer size={BufferSize}", 
                commandId, _buffer.Count);
        }
        
        // Determine frame structure based on command type
        bool isFirmwareCommand =
            commandId is 0x10 or 0x11 or 0x12 or 0x13 or 0x14 or 0x15 or 0x21 or 0x25 or 0x28 or 0x31 or 0x50
                or 0x35
                or 0x41 // Set SOC limits (response is 5 bytes)
                or 0x43 // Set SOC calibration (response is 5 bytes)
                or 0x55 // Set thresholds (response is 5 bytes)
                or 0x58 // Factory reset (response is 5 bytes)
                or 0x59 // Force True SOC (response is 5 bytes)
                or 0x47
                || (commandId == 0x34 && _config.BoardType == BoardType.EV);
        
        // 0x20 has its own length-prefixed branch because its payload decoding depends on the
        // board type and protocol version.
        bool isDashboardSnapshot = commandId == 0x20;
        
        // For these commands the 16-bit big-endian length sits in bytes 2–3 and the payload starts
        // at byte 4. The final branch reads the same length field but starts the payload at byte
        // 6.
        bool hasDataLength =
            commandId is 0x22 or 0x26 or 0x27 or 0x29 or 0x30 or 0x32 or 0x40 or 0x42 or 0x46 or 0x57
                or 0x51 or 0x52 or 0x53 or 0x54 or 0x60 or 0x61 or 0x71
                || (commandId == 0x34 && _config.BoardType == BoardType.Standard);

        // 0x81 can arrive in two shapes. A 5-byte status frame is tried first. If byte 3 is not
        // the end byte, or the CRC does not match, the same bytes are read as a length-prefixed
        // frame.
        if (commandId == 0x81)
        {
            if (_buffer.Count < 5)
                return false;

            // Error response: START, 0x81, STATUS, END, CRC
            if (_buffer[3] == EndByte)
            {
                var errFrame = new Desktop.Core.Parsing.Models.InverterRawCommandResponse
                {
                    RelayFailed = true,
                    Status = _buffer[2]
                };
                // The CRC covers start, command, status and end, which are the four bytes before
                // the CRC byte.
                var crc = Crc8.ComputeCrc(_buffer.GetRange(0, 4).ToArray());
                if (crc == _buffer[4])
                {
                    frame = errFrame;
                    frameLength = 5;
                    return true;
                }
            }

            // Normal response: START, 0x81, LEN_MSB, LEN_LSB, PAYLOAD, END, CRC
            ushort len = (ushort)((_buffer[2] << 8) | _buffer[3]);
            // Example: A5 81 00 03 p0 p1 p2 B5 CRC declares len = 3, so the frame is 4 + 3 + 2 = 9
            // bytes, with the end byte at index 7 and the CRC at index 8.
            int totalFrameLength = 4 + len + 2;
            
            // A length this large would never arrive before AddBytes trims the buffer. One byte is
            // consumed instead, so the parser does not wait forever on a corrupt length field.
            if (totalFrameLength > MaxBufferSize)
            {
                _logger.LogWarning("Invalid inverter raw command frame: length {Length} exceeds buffer limit", len);
                frameLength = 1;
                return true;
            }

            if (_buffer.Count < totalFrameLength)
                return false;

            var frameBytes = _buffer.GetRange(0, totalFrameLength).ToArray();
            // This length is set before validation, but a failed check below overwrites it with 1,
            // so only the start byte is skipped.
            frameLength = totalFrameLength;

            // Validate END and CRC
            if (frameBytes[totalFrameLength - 2] != EndByte || frameBytes[totalFrameLength - 1] != Crc8.ComputeCrc(frameBytes.AsSpan(0, totalFrameLength - 1)))
            {
                _logger.LogWarning("Invalid inverter raw command frame: bad end byte or CRC (length {Length})", len);
                frameLength = 1;
                return true;
            }

            // The payload copy excludes the 4-byte header and the end and CRC bytes. The relay
            // response leaves RelayFailed and Status at their defaults on this path.
            var payload = new byte[len];
            Array.Copy(frameBytes, 4, payload, 0, len);
            frame = new Desktop.Core.Parsing.Models.InverterRawCommandResponse { RawResponse = payload };
            return true;
        }
        
        // Firmware status responses are fixed-size 5-byte frames.
        if (isFirmwareCommand)
        {
            // These status responses carry no length field. The layout is always start, command,
            // status, end, CRC.
            if (_buffer.Count < 5)
            {
                _logger.LogTrace("[FrameParser] Waiting for more bytes for firmware command 0x{CommandId:X2}: have {Count}, need 5", 
                    commandId, _buffer.Count);
                return false;
            }
            
            // Validate frame structure for 5-byte frames: [Start][CmdId][Status][End][CRC]
            if (_buffer[3] != EndByte)
            {
                // A misplaced end byte means this 0xA5 did not begin a real status frame, so only
                // one byte is consumed and the search resumes.
                _logger.LogWarning("Invalid firmware response frame: end byte not at position 3 (got 0x{Byte:X2})", _buffer[3]);
                frameLength = 1;
                return true;
            }
            
            // Extract complete frame
            var frameBytes = _buffer.GetRange(0, 5).ToArray();
            // The CRC is computed over bytes 0–3 and compared with byte 4, the same rule as the
            // other layouts with the length fixed at 5.
            frameLength = 5;
            
            // Validate CRC
            byte receivedCrc = frameBytes[4];
            byte calculatedCrc = Crc8.ComputeCrc(frameBytes.AsSpan(0, 4));
            
            if (receivedCrc != calculatedCrc)
            {
                if (_config.EnableVerboseLogging)
                {
                    var fwHexFrame = BitConverter.ToString(frameBytes).Replace("-", " ");
                    var displayHex = fwHexFrame.Length > _config.MaxFrameLogLength * 3 ? fwHexFrame.Substring(0, _config.MaxFrameLogLength * 3) + "..." : fwHexFrame;
                    _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for firmware command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}, frame={HexFrame}", 
                        commandId, receivedCrc, calculatedCrc, displayHex);
                }
                else
                {
                    _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for firmware command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}", 
                        commandId, receivedCrc, calculatedCrc);
                }
                // A CRC failure also consumes just the start byte, so a real frame that begins
                // inside these five bytes can still be found on the next pass.
                frameLength = 1;
                return true;
            }
            else
            {
                _logger.LogDebug("[FrameParser] CRC valid for firmware command 0x{CommandId:X2}", commandId);
            }
            
            // The CRC check passed, so ParseFirmwareResponse needs only bytes 1 (command) and 2
            // (status).
            frame = ParseFirmwareResponse(frameBytes);
            return true;
        }
        
        if (isDashboardSnapshot)
        {
            // Dashboard snapshot: [Start][CmdId][LEN_MSB][LEN_LSB][...][End][CRC]
            if (_buffer.Count < 4)
            {
                return false; // Need at least Start + CmdId + Length
            }
            
            // Example: length bytes 00 22 give a 34-byte payload and a 4 + 34 + 2 = 40-byte frame.
            // The method waits until all 40 bytes are buffered before checking anything past the
            // header.
            ushort actualDataLength = (ushort)((_buffer[2] << 8) | _buffer[3]);
            
            // Total frame length: Start(1) + CmdId(1) + Length(2) + Payload(actualDataLength) + End(1) + CRC(1)
            int totalFrameLength = 4 + actualDataLength + 2;

            // Wait for complete frame
            if (_buffer.Count < totalFrameLength)
            {
                return false; // Waiting for more bytes
            }

            // Validate end byte at position after payload
            byte[] snapFrameBytes = _buffer.GetRange(0, totalFrameLength).ToArray();
            frameLength = totalFrameLength;
            
            // For the 40-byte example the end byte must be at index 38 and the CRC at index 39.
            int endBytePosition = totalFrameLength - 2;  // Second from end (before CRC)
            if (snapFrameBytes[endBytePosition] != EndByte)
            {
                _logger.LogWarning("Invalid dashboard snapshot frame: end byte not at expected position {Pos} (got 0x{Byte:X2})", 
                    endBytePosition, snapFrameBytes[endBytePosition]);
                frameLength = 1;
                return true;
            }
            
            // Validate CRC (calculated over everything up to but not including the CRC byte)
            byte snapReceivedCrc = snapFrameBytes[totalFrameLength - 1];
            byte snapCalculatedCrc = Crc8.ComputeCrc(snapFrameBytes.AsSpan(0, totalFrameLength - 1));
            
            if (snapReceivedCrc != snapCalculatedCrc)
            {
                _logger.LogWarning("CRC mismatch for dashboard snapshot 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}", 
                    commandId, snapReceivedCrc, snapCalculatedCrc);
                frameLength = 1;
                return true;
            }
            
            // Extract payload (without start byte, command ID, length, end byte, CRC)
            byte[] snapPayload = new byte[actualDataLength];
            // A zero-length payload yields an empty array. ParseDashboardSnapshot then throws for
            // being shorter than 2 bytes, and the catch below turns that into a RawFrame.
            if (actualDataLength > 0)
            {
                Array.Copy(snapFrameBytes, 4, snapPayload, 0, actualDataLength);
            }
            
            // As on the other paths, a parser exception is logged and turned into a RawFrame, so
            // the frame's bytes are still removed.
            try
            {
                // ParseDashboardSnapshot throws on layouts it rejects, such as a missing product
                // type or a length mismatch. The catch keeps such a frame from halting the stream.
                frame = ParseDashboardSnapshot(snapPayload);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse command 0x{Cmd:X2}, returning raw frame", commandId);
                frame = new RawFrame { CommandId = commandId, Payload = snapPayload };
            }
            return true;
        }
        else if (hasDataLength)
        {
            // Standard configuration frame: [Start][CmdId][LEN_MSB][LEN_LSB][...][End][CRC]
            if (_buffer.Count < 4)
            {
                return false; // Need at least Start + CmdId + Length
            }
            
            // Example: A5 40 00 03 01 14 5A B5 CRC has a 3-byte payload (01 14 5A) in a 9-byte
            // frame, which ParseSocLimits reads as pack 1, bottom limit 20 and top limit 90.
            ushort actualDataLength = (ushort)((_buffer[2] << 8) | _buffer[3]);
            
            // Total frame length: Start(1) + CmdId(1) + Length(2) + Payload(actualDataLength) + End(1) + CRC(1)
            int totalFrameLength = 4 + actualDataLength + 2;
            
            // Wait for complete frame
            if (_buffer.Count < totalFrameLength)
            {
                return false; // Waiting for more bytes
            }
            
            // Validate end byte at position after payload
            byte[] frameBytes = _buffer.GetRange(0, totalFrameLength).ToArray();
            frameLength = totalFrameLength;
            
            int endBytePosition = totalFrameLength - 2;  // Second from end (before CRC)
            if (frameBytes[endBytePosition] != EndByte)
            {
                _logger.LogWarning("Invalid parameter command frame: end byte not at expected position {Pos} (got 0x{Byte:X2})", 
                    endBytePosition, frameBytes[endBytePosition]);
                frameLength = 1;
                return true;
            }
            
            // Validate CRC (calculated over everything up to but not including the CRC byte)
            byte receivedCrc = frameBytes[totalFrameLength - 1];
            byte calculatedCrc = Crc8.ComputeCrc(frameBytes.AsSpan(0, totalFrameLength - 1));
            
            if (receivedCrc != calculatedCrc)
            {
                _logger.LogWarning("CRC mismatch for parameter command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}", 
                    commandId, receivedCrc, calculatedCrc);
                frameLength = 1;
                return true;
            }
            
            // Extract payload (without start byte, command ID, length, end byte, CRC)
            byte[] payload = new byte[actualDataLength];
            if (actualDataLength > 0)
            {
                Array.Copy(frameBytes, 4, payload, 0, actualDataLength);
            }
            
            try
            {
                // Each branch receives only the payload, without framing bytes. The
                // length-dependent parsers choose between layout variants from payload.Length, so
                // an extra or missing byte changes which fields are read.
                if (commandId == 0x22)
                {
                    frame = ParseInverterProtocol(payload);
                }
                else if (commandId == 0x26)
                {
                    frame = ParseBalanceControl(payload);
                }
                else if (commandId == 0x27)
                {
                    frame = ParseManufacturerInfo(payload);
                }
                else if (commandId == 0x29 || commandId == 0x30)
                {
                    frame = ParseParameterConfig(commandId, payload);
                }
                else if (commandId == 0x32)
                {
                    frame = ParseGetRtcResponse(payload);
                }
                else if (commandId == 0x34)
                {
                    frame = ParseBoardConsumption(payload);
                }
                else if (commandId == 0x40)
                {
                    frame = ParseSocLimits(payload);
                }
                else if (commandId == 0x42)
                {
                    frame = ParseSocCalibration(payload);
                }
                else if (commandId == 0x46)
                {
                    frame = ParsePfFlags(payload);
                }
                else if (commandId == 0x57)
                {
                    frame = ParseCalibrationThresholds(payload);
                }
                else if (commandId == 0x51)
                {
                    frame = ParseProductionInfoResponse(payload);
                }
                else if (commandId == 0x52)
                {
                    frame = ParseProvisioningInfo(payload);
                }
                else if (commandId == 0x53)
                {
                    frame = ParseActivateProvisioning(payload);
                }
                else if (commandId == 0x54)
                {
                    // 0x54 has two unrelated payload layouts. The configured debug protocol, not
                    // the frame content, decides which parser runs.
                    if (_config.DebugInfoProtocol == DebugInfoProtocol.EV)
                    {
                        frame = ParseEvDebugInfo(payload);
                    }
                    else
                    {
                        frame = ParseDebugInfo(payload);
                    }
                }
                else if (commandId == 0x60)
                {
                    frame = ParseHistoryInfo(payload);
                }
                else if (commandId == 0x61)
                {
                    frame = ParseHistoryData(payload);
                }
                else if (commandId == 0x71)
                {
                    frame = ParseInverterInputRegisters(payload);
                }
                else
                {
                    frame = new RawFrame { CommandId = commandId, Payload = payload };
                }
            }
            catch (Exception ex)
            {
                // Parsers that throw on short or ambiguous payloads (board consumption, history,
                // calibration thresholds, EV debug) end up here. The frame is still consumed and
                // delivered as raw bytes.
                _logger.LogError(ex, "Failed to parse command 0x{Cmd:X2}, returning raw frame", commandId);
                frame = new RawFrame { CommandId = commandId, Payload = payload };
            }
            return true;
        }
        else
        {
            // Standard frame with data length
            // Frame format: 6-byte header (length in bytes 2-3), [Data...] [End(1)] [CRC(1)]
            if (_buffer.Count < 6)
            {
                return false;
            }
            
            // Example: length bytes 00 0A give 6 + 10 + 2 = 18 bytes, with the end byte at index
            // 16 and the CRC at index 17. Waiting needs 6 bytes, not 4, because the payload starts
            // after a 6-byte header.
            ushort dataLength = (ushort)((_buffer[2] << 8) | _buffer[3]);
            
            // Total frame = Header(6) + Payload(dataLength) + End(1) + CRC(1)
            int totalFrameLength = 6 + dataLength + 2;
            
            if (_buffer.Count < totalFrameLength)
            {
                _logger.LogTrace("[FrameParser] Waiting for more bytes for standard command 0x{CommandId:X2}: have {Count}, need {Expected} (dataLength={DataLength})", 
                    commandId, _buffer.Count, totalFrameLength, dataLength);
                return false; // Need more bytes
            }
            
            // Extract complete frame
            byte[] frameBytes = _buffer.GetRange(0, totalFrameLength).ToArray();
            frameLength = totalFrameLength;
            
            // Validate end byte at position after data
            int dataEndPos = totalFrameLength - 2;
            // Only the full frame is checked here. A wrong end byte consumes one byte, as in the
            // other branches.
            if (frameBytes[dataEndPos] != EndByte)
            {
                var hexFrame = BitConverter.ToString(frameBytes).Replace("-", " ");
                _logger.LogWarning("[FrameParser] Invalid frame: end byte not at expected position {Pos} (got 0x{Byte:X2}), frame={HexFrame}", 
                    dataEndPos, frameBytes[dataEndPos], hexFrame);
                frameLength = 1;
                return true;
            }
            
            // Validate CRC (8-bit) on full frame excluding the CRC byte.
            byte receivedCrc = frameBytes[totalFrameLength - 1];
            byte calculatedCrc = Crc8.ComputeCrc(frameBytes.AsSpan(0, totalFrameLength - 1));
            
            if (receivedCrc != calculatedCrc)
            {
                if (_config.EnableVerboseLogging)
                {
                    var hexFrame = BitConverter.ToString(frameBytes).Replace("-", " ");
                    var displayHex = hexFrame.Length > _config.MaxFrameLogLength * 3 ? hexFrame.Substring(0, _config.MaxFrameLogLength * 3) + "..." : hexFrame;
                    _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}, frame={HexFrame}", 
                        commandId, receivedCrc, calculatedCrc, displayHex);
                }
                else
                {
                    _logger.LogWarning("[FrameParser] ⚠️ CRC mismatch for command 0x{Cmd:X2}: received=0x{Received:X2}, calculated=0x{Calculated:X2}", 
                        commandId, receivedCrc, calculatedCrc);
                }
                frameLength = 1;
                return true;
            }
            
            // This path hands the whole frame and the declared length to ParseStandardFrame, which
            // copies the payload from index 6 itself.
            _logger.LogDebug("[FrameParser] CRC valid for command 0x{CommandId:X2}", commandId);
            
            // Parse standard frame
            frame = ParseStandardFrame(frameBytes, commandId, dataLength);
            return true;
        }
    }
    
    /// <summary>
    /// The command ID picks the model type. Commands without a dedicated model, such as 0x10–0x15,
    /// 0x21 or 0x47, get a generic status response that carries a readable message.
    /// </summary>
    private IParsedFrame? ParseFirmwareResponse(byte[] frameBytes)
    {
        byte commandId = frameBytes[1];
        byte status = frameBytes[2];
        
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
        
        // The generic response keeps the command ID, because several different commands share this
        // type.
        return new FirmwareStatusResponse 
        { 
            CommandId = commandId, 
            Status = status,
            StatusMessage = GetFirmwareStatusMessage(status)
        };
    }
    
    /// <summary>
    /// Data starts after the 6-byte header. As on the length-prefixed path, a parser exception
    /// here is logged and turned into a RawFrame.
    /// </summary>
    private IParsedFrame? ParseStandardFrame(byte[] frameBytes, byte commandId, ushort dataLength)
    {
        // For a zero length the payload array stays empty, and the catch below still produces a
        // RawFrame if a parser throws on it.
        byte[] payload = new byte[dataLength];
        if (dataLength > 0)
        {
            Array.Copy(frameBytes, 6, payload, 0, dataLength);  // Data starts at byte 6 (after the 6-byte header)
        }
        
        try
        {
            return commandId switch
            {
                0x27 => ParseManufacturerInfo(payload),
                0x32 => ParseGetRtcResponse(payload),
                0x51 => ParseProductionInfoResponse(payload),
                _ => new RawFrame { CommandId = commandId, Payload = payload }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse command 0x{Cmd:X2}, returning raw frame", commandId);
            return new RawFrame { CommandId = commandId, Payload = payload };
        }
    }
    
    /// <summary>
    /// Checks that a payload matches the versioned EV layout exactly. That layout is pack, version
    /// 1, a 4-byte timestamp, the cell count at index 6, three count-prefixed 16-bit temperature
    /// lists, a balancing bitmap, 27 bytes from Current to BmsState, and 6 bytes of sense voltages.
    /// Example: 16 cells with 4, 2 and 1 sensors put the first count at 7 + 32 = 39, then 48, then
    /// 53. Total length = 56 + 2 + 27 + 6 = 91.
    /// </summary>
    private static bool IsValidVersionedEvDashboardPayload(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 7 || payload[1] != 1)
            return false;
        int cellCount = payload[6];
        // Fewer than 14 cells is rejected for this layout. Each count is also bounded (180, 64,
        // 16) before its data is trusted.
        if (cellCount < ExtendedRealtimeTailLength)
            return false;
        int tempOffset = 7 + cellCount * 2;
        if (tempOffset >= payload.Length)
            return false;
        int tempCount = payload[tempOffset++];
        tempOffset += tempCount * 2;
        if (tempCount > 180 || tempOffset >= payload.Length)
            return false;
        int cellTempCount = payload[tempOffset++];
        tempOffset += cellTempCount * 2;
        if (cellTempCount > 64 || tempOffset >= payload.Length)
            return false;
        int auxCount = payload[tempOffset++];
        tempOffset += auxCount * 2;
        if (auxCount > 16 || tempOffset > payload.Length)
            return false;
        int balancingBitmapSize = (cellCount + 7) / 8;
        // The equality is exact, so any trailing or missing byte makes ParseDashboardSnapshot
        // throw instead of decoding.
        return tempOffset + balancingBitmapSize + 27 + 6 == payload.Length;
    }

    /// <summary>
    /// Decodes the 0x20 payload in one forward pass. Three layouts exist: a Full-board extended
    /// layout (version 1–3 after the pack byte), a versioned EV layout (version 1 on a non-HV EV
    /// board), and a plain layout. The two versioned layouts are length-checked up front and then
    /// read without per-field bounds checks. Plain layouts read each field only when enough bytes
    /// remain and leave the rest at defaults.
    /// </summary>
    private DashboardSnapshotResponse ParseDashboardSnapshot(byte[] payload)
    {
        // This is reset before the length check, so a thrown exception leaves it at 0. Each early
        // return below stores the offset it reached.
        _lastDashboardSnapshotParseOffset = 0;
        if (payload.Length < 2)
            throw new InvalidOperationException($"Dashboard snapshot payload too short: {payload.Length} bytes");

        int offset = 0;
        var snapshot = new DashboardSnapshotResponse
        {
            PackNumber = payload[offset++]
        };

        bool hasExtendedHeader =
            _config.BoardType == BoardType.Full &&
            offset < payload.Length &&
            payload[offset] >= 1 &&
            payload[offset] <= 3;

        // At least 6 bytes must follow the pack byte: version, 4-byte timestamp and the cell
        // count. Without an extended header, the cell count sits right after the pack byte.
        if (hasExtendedHeader)
        {
            if (payload.Length < offset + 6)
                throw new InvalidOperationException("Extended dashboard payload is missing protocol version, timestamp, or cell count");
            snapshot.EltelioProtocolVersion = payload[offset++];
            snapshot.DeviceTimestamp = ReadUInt32BE(payload, offset);
            offset += 4;
        }

        // On an EV board a 1 in this position is read as a protocol version. An HV powerwall
        // device never takes this path and reads the byte as the cell count.
        bool hasEvRealtimeHeader =
            _config.BoardType == BoardType.EV &&
            offset < payload.Length &&
            payload[offset] == 1 &&
            !_config.IsHvPowerwallDevice;

        if (hasEvRealtimeHeader)
        {
            // The device type code comes from the config, so production info must already be
            // known. Codes outside 3–10 stop decoding because the voltage scale would be unknown.
            byte? productTypeCode = _config.DeviceTypeCode;
            if (!productTypeCode.HasValue || productTypeCode < 3 || productTypeCode > 10)
                throw new InvalidOperationException("New EV/ESS realtime frame requires a product type (BMS-03 through BMS-0A) to select voltage scaling. Read production info before polling.");
            if (!IsValidVersionedEvDashboardPayload(payload))
                throw new InvalidOperationException("Invalid version 1 EV/ESS realtime payload length or counts");

            snapshot.EltelioProtocolVersion = payload[offset++];
            snapshot.DeviceTimestamp = ReadUInt32BE(payload, offset);
            offset += 4;
            snapshot.CurrentDivisor = 10;
            // Codes 9 and 10 use a divisor of 10, and the others 100. This divisor later scales
            // the three sense voltages.
            snapshot.PackVoltageDivisor = productTypeCode is 9 or 10 ? 10 : 100;
        }

        // A short payload stops the loop early. Cells after that point stay 0 in the array, which
        // keeps the length CellCount.
        snapshot.CellCount = payload[offset++];
        snapshot.CellVoltages = new ushort[snapshot.CellCount];
        for (int i = 0; i < snapshot.CellCount; i++)
        {
            if (offset + 1 >= payload.Length)
            {
                _logger.LogWarning("Insufficient data for cell voltage {Cell}", i + 1);
                break;
            }
            snapshot.CellVoltages[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        // Every cell is marked as considered. Nothing in this parser ever clears a flag.
        snapshot.CellVoltageConsidered = new bool[snapshot.CellVoltages.Length];
        for (int i = 0; i < snapshot.CellVoltageConsidered.Length; i++)
            snapshot.CellVoltageConsidered[i] = true;

        // EV boards send three count-prefixed lists of signed 16-bit temperatures: cell, PCB and
        // environment. Other boards send one list.
        if (_config.BoardType == BoardType.EV)
        {
            if (offset >= payload.Length)
            {
                _logger.LogWarning("Insufficient data for cell temperature count (EV UART v2)");
                // A truncated EV payload returns the snapshot as decoded so far. Fields from
                // Current onward, and the decoded flag lists, keep their defaults.
                _lastDashboardSnapshotParseOffset = offset;
                return snapshot;
            }

            snapshot.TemperatureSensorCount = payload[offset++];
            snapshot.Temperatures = new short[snapshot.TemperatureSensorCount];
            for (int i = 0; i < snapshot.TemperatureSensorCount; i++)
            {
                if (offset + 1 >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for cell temperature {Sensor} (EV UART v2)", i + 1);
                    break;
                }
                snapshot.Temperatures[i] = ReadInt16BE(payload, offset);
                offset += 2;
            }

            if (offset >= payload.Length)
            {
                _logger.LogWarning("Insufficient data for PCB temperature count (EV UART v2)");
                _lastDashboardSnapshotParseOffset = offset;
                return snapshot;
            }

            byte pcbTempCount = payload[offset++];
            snapshot.PcbTemperatures = new short[pcbTempCount];
            for (int i = 0; i < pcbTempCount; i++)
            {
                if (offset + 1 >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for PCB temperature {Sensor} (EV UART v2)", i + 1);
                    break;
                }
                snapshot.PcbTemperatures[i] = ReadInt16BE(payload, offset);
                offset += 2;
            }
            snapshot.PcbTempConsidered = new bool[snapshot.PcbTemperatures.Length];
            for (int i = 0; i < snapshot.PcbTempConsidered.Length; i++)
                snapshot.PcbTempConsidered[i] = true;

            if (offset >= payload.Length)
            {
                _logger.LogWarning("Insufficient data for environment temperature count (EV UART v2)");
                _lastDashboardSnapshotParseOffset = offset;
                return snapshot;
            }

            byte envTempCount = payload[offset++];
            snapshot.EnvironmentTemperatures = new short[envTempCount];
            for (int i = 0; i < envTempCount; i++)
            {
                if (offset + 1 >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for environment temperature {Sensor} (EV UART v2)", i + 1);
                    break;
                }
                snapshot.EnvironmentTemperatures[i] = ReadInt16BE(payload, offset);
                offset += 2;
            }

            if (_config.EnableVerboseLogging)
            {
                _logger.LogDebug(
                    "[Snapshot][0x20][UART][EV-v2] pack={Pack} cellT={CellT} pcbT={PcbT} envT={EnvT}",
                    snapshot.PackNumber,
                    snapshot.TemperatureSensorCount,
                    snapshot.PcbTemperatures.Length,
                    snapshot.EnvironmentTemperatures.Length);
            }
        }
        else
        {
            if (offset >= payload.Length)
            {
                _logger.LogWarning("Insufficient data for temperature sensor count");
                _lastDashboardSnapshotParseOffset = offset;
                return snapshot;
            }

            snapshot.TemperatureSensorCount = payload[offset++];
            // Example for the extended layout with 16 cells and 4 sensors: the offset after this
            // count is 1 + 1 + 4 + 1 + 32 + 1 = 40. The expected length is 40 + 8 + 29 + 14 = 91.
            // Because this length is exact, the unchecked reads of Warnings, Protections and the
            // extended tail cannot run past the payload.
            if (hasExtendedHeader)
            {
                int expectedPayloadLength = offset + snapshot.TemperatureSensorCount * 2 +
                    ExtendedRealtimeFixedFieldsLength + ExtendedRealtimeTailLength;
                if (payload.Length != expectedPayloadLength)
                {
                    throw new InvalidOperationException(
                        $"Extended dashboard payload length mismatch: expected {expectedPayloadLength}, got {payload.Length}");
                }
            }

            snapshot.Temperatures = new short[snapshot.TemperatureSensorCount];
            for (int i = 0; i < snapshot.TemperatureSensorCount; i++)
            {
                if (offset + 1 >= payload.Length)
                {
                    _logger.LogWarning("Insufficient data for temperature {Sensor}", i + 1);
                    break;
                }
                snapshot.Temperatures[i] = ReadInt16BE(payload, offset);
                offset += 2;
            }
            if (_config.EnableVerboseLogging)
            {
                _logger.LogDebug(
                    "[Snapshot][0x20][UART] pack={Pack} K={K} actualLen={Len} boardType={Board} (dashboard / realtime use same K)",
                    snapshot.PackNumber,
                    snapshot.TemperatureSensorCount,
                    snapshot.Temperatures.Length,
                    _config.BoardType);
            }
        }

        // Current (2 bytes)
        if (offset + 1 < payload.Length)
        {
            // Current is signed, so a raw FF 38 gives −200. For versioned EV frames it is scaled
            // by the divisor of 10 set above.
            snapshot.Current = ReadInt16BE(payload, offset);
            offset += 2;
        }

        // Pack Voltage (EV=2 bytes, others=4 bytes)
        if (_config.BoardType == BoardType.EV)
        {
            // Pack voltage is 16 bits on EV boards and 32 bits on the others. Every later field
            // shifts by two bytes between the two layouts.
            if (offset + 1 < payload.Length)
            {
                snapshot.PackVoltage = ReadUInt16BE(payload, offset);
                offset += 2;
            }
        }
        else if (offset + 3 < payload.Length)
        {
            snapshot.PackVoltage = ReadUInt32BE(payload, offset);
            offset += 4;
        }

        // Stored Capacity
        if (offset + 1 < payload.Length)
        {
            snapshot.StoredCapacity = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        // Full Capacity
        if (offset + 1 < payload.Length)
        {
            snapshot.FullCapacity = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        // Cycle Count
        if (offset + 1 < payload.Length)
        {
            snapshot.CycleCount = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        // SOC
        if (offset < payload.Length)
        {
            snapshot.Soc = payload[offset++];
        }

        // SOH
        if (offset < payload.Length)
        {
            snapshot.Soh = payload[offset++];
        }

        // Balancing, error, and BMS state fields differ: EV uses a mask sized by the cell count,
        // other boards use a 16-bit cell mask.
        if (_config.BoardType == BoardType.EV)
        {
            // The EV bitmap length follows the cell count, rounded up to whole bytes: 20 cells
            // give 3 bytes. Bit i of byte i / 8, counting from the least significant bit, marks
            // cell i + 1, so a first byte of 0x05 means cells 1 and 3 are balancing.
            int evMaskBytes = (snapshot.CellCount + 7) / 8;
            if (evMaskBytes > 0 && offset + evMaskBytes <= payload.Length)
            {
                snapshot.BalancingBitmap = new byte[evMaskBytes];
                Array.Copy(payload, offset, snapshot.BalancingBitmap, 0, evMaskBytes);
                offset += evMaskBytes;

                for (int i = 0; i < snapshot.CellCount; i++)
                {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    if ((snapshot.BalancingBitmap[byteIndex] & (1 << bitIndex)) != 0)
                        snapshot.BalancingCells.Add(i + 1);
                }
            }

            if (offset + 3 < payload.Length)
            {
                snapshot.Warnings = ReadUInt32BE(payload, offset);
                offset += 4;
            }

            if (offset + 3 < payload.Length)
            {
                snapshot.Protections = ReadUInt32BE(payload, offset);
                offset += 4;
            }

            if (offset + 1 < payload.Length)
            {
                snapshot.Info = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            if (offset + 3 < payload.Length)
            {
                snapshot.Errors = ReadUInt32BE(payload, offset);
                offset += 4;
            }
        }
        else
        {
            if (offset + 1 < payload.Length)
            {
                // Non-EV boards always send two bitmap bytes and all 16 bits are decoded, so a bit
                // above CellCount still adds a cell number.
                snapshot.BalancingBitmap = [payload[offset], payload[offset + 1]];
                offset += 2;

                for (int i = 0; i < 16; i++)
                {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    if ((snapshot.BalancingBitmap[byteIndex] & (1 << bitIndex)) != 0)
                        snapshot.BalancingCells.Add(i + 1);
                }
            }

            // Extended frames carry 32-bit warnings and protections. Plain frames carry 24-bit
            // ones, and those reads need three remaining bytes.
            if (hasExtendedHeader)
            {
                snapshot.Warnings = ReadUInt32BE(payload, offset);
                offset += 4;
                snapshot.Protections = ReadUInt32BE(payload, offset);
                offset += 4;
            }
            else
            {
                if (offset + 2 < payload.Length)
                {
                    snapshot.Warnings = ReadUInt24BE(payload, offset);
                    offset += 3;
                }

                if (offset + 2 < payload.Length)
                {
                    snapshot.Protections = ReadUInt24BE(payload, offset);
                    offset += 3;
                }
            }

            if (offset + 1 < payload.Length)
            {
                snapshot.Info = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            if (offset + 1 < payload.Length)
            {
                snapshot.Errors = ReadUInt16BE(payload, offset);
                offset += 2;
            }
        }

        // BMS State
        if (offset < payload.Length)
        {
            // BmsState is the last field common to all layouts. The versioned and extended tails
            // follow it.
            snapshot.BmsState = payload[offset++];
        }

        bool isEv = _config.BoardType == BoardType.EV;

        // Each sense voltage is a raw 16-bit value divided by PackVoltageDivisor. With divisor
        // 100, a raw value of 4800 gives 48. These reads rely on
        // IsValidVersionedEvDashboardPayload having matched the exact length.
        if (hasEvRealtimeHeader)
        {
            snapshot.ChargerSenseV = ReadUInt16BE(payload, offset) / snapshot.PackVoltageDivisor;
            offset += 2;
            snapshot.LoadSenseV = ReadUInt16BE(payload, offset) / snapshot.PackVoltageDivisor;
            offset += 2;
            snapshot.BatterySenseV = ReadUInt16BE(payload, offset) / snapshot.PackVoltageDivisor;
            offset += 2;
        }

        if (hasExtendedHeader)
        {
            snapshot.SystemError = ReadUInt16BE(payload, offset);
            offset += 2;
            snapshot.InverterChargeLimit = payload[offset++];
            snapshot.InverterDischargeLimit = payload[offset++];
            snapshot.DischargeThroughputAs = ReadUInt32BE(payload, offset);
            offset += 4;
            snapshot.EnergyFlowState = payload[offset++];

            // Versions 2 and 3 carry a 4-byte open-wire mask followed by one byte that is skipped.
            // Version 1 has the same 5 bytes but does not decode them, so all versions end at the
            // same offset.
            if (snapshot.EltelioProtocolVersion != 1)
            {
                snapshot.OpenWireDetection = ReadUInt32BE(payload, offset);
                offset += 4;
                offset++;
            }
            else
            {
                offset += 5;
            }
        }
        else if (!isEv)
        {
            if (offset + 1 < payload.Length)
            {
                snapshot.SystemError = ReadUInt16BE(payload, offset);
                offset += 2;
            }

            // The condition holds only when at least 16 bytes remain. Those bytes are stepped over
            // without being decoded.
            if (offset + (InverterCanStatusVersion + 1) * 4 - 1 < payload.Length)
                offset += (InverterCanStatusVersion + 1) * 4;
        }

        // Errors are decoded first so the open-wire entries below are appended to the same list.
        snapshot.ActiveErrors = isEv ? BitfieldDecoder.DecodeErrorsEV(snapshot.Errors) : BitfieldDecoder.DecodeErrors(snapshot.Errors);
        if (snapshot.OpenWireDetection is { } detectionMask)
        {
            // Only bits 0–23 are examined. Bits 0–15 map to cells 1–16, and bits 16–23 map to
            // temperature sensors 1–8: bit 16 → sensor 1, bit 23 → sensor 8.
            for (int bit = 0; bit < 24; bit++)
            {
                if ((detectionMask & (1U << bit)) == 0)
                    continue;

                string source = bit < 16
                    ? $"Cell {bit + 1}"
                    : $"Temperature sensor {bit - 15}";
                snapshot.ActiveErrors.Add($"Open wire detected — {source}");
            }
        }
        snapshot.ActiveWarnings = isEv ? BitfieldDecoder.DecodeWarningsEV(snapshot.Warnings)
            : hasExtendedHeader ? BitfieldDecoder.DecodeWarningsExtended(snapshot.Warnings)
            : BitfieldDecoder.DecodeWarnings(snapshot.Warnings);
        snapshot.ActiveProtections = isEv ? BitfieldDecoder.DecodeProtectionsEV(snapshot.Protections)
            : hasExtendedHeader ? BitfieldDecoder.DecodeProtectionsExtended(snapshot.Protections)
            : BitfieldDecoder.DecodeProtections(snapshot.Protections);
        // Version 3 adds two protection bits (26 and 27) that the extended decoder result does not
        // cover, so they are appended here.
        if (snapshot.EltelioProtocolVersion == InverterCanStatusVersion)
        {
            if ((snapshot.Protections & 0x04000000) != 0)
                snapshot.ActiveProtections.Add("Cell overtemperature protection");
            if ((snapshot.Protections & 0x08000000) != 0)
                snapshot.ActiveProtections.Add("Cell undertemperature protection");
        }
        snapshot.ActiveInfo = isEv ? BitfieldDecoder.DecodeInfoEV(snapshot.Info)
            : hasExtendedHeader ? BitfieldDecoder.DecodeInfoExtended(snapshot.Info)
            : BitfieldDecoder.DecodeInfo(snapshot.Info);
        // Exactly one of the two CAN entries is always added for version 3, based on Info bit 8.
        if (snapshot.EltelioProtocolVersion == InverterCanStatusVersion)
            snapshot.ActiveInfo.Add((snapshot.Info & 0x0100) != 0 ? "Inverter CAN communication inactive" : "Inverter CAN communication active");
        // An empty list is used when SystemError was never read, so consumers do not need to check
        // for null.
        snapshot.ActiveSystemErrors = snapshot.SystemError.HasValue ? BitfieldDecoder.DecodeSystemError(snapshot.SystemError.Value) : new List<string>();

        // This is stored only on a successful full pass. ProcessBuffer compares it with the
        // payload length in its log line.
        _lastDashboardSnapshotParseOffset = offset;
        if (offset != payload.Length && _config.EnableVerboseLogging)
        {
            _logger.LogWarning(
                "[FrameParser][0x20][UART] Parse offset {Offset} != payload length {Len} (trailing {Trailing} byte(s) not consumed — possible firmware/layout drift)",
                offset,
                payload.Length,
                payload.Length - offset);
        }

        return snapshot;
    }
    
    /// <summary>
    /// Writes one line for verbose logging. Empty arrays and lists print as "[]", null optionals as
    /// "null", and raw bitfields in hex. It also prints model fields this parser never sets, with
    /// whatever values the model holds.
    /// </summary>
    private string FormatDashboardSnapshotForLog(DashboardSnapshotResponse s)
    {
        string JoinUShort(ushort[] a) => a.Length == 0 ? "[]" : string.Join(",", a);
        string JoinShort(short[] a) => a.Length == 0 ? "[]" : string.Join(",", a);
        string JoinBool(bool[] a) => a.Length == 0 ? "[]" : string.Join(",", a);
        string JoinInt(List<int> list) => list.Count == 0 ? "[]" : string.Join(",", list);
        string JoinStrings(IReadOnlyList<string> list) => list.Count == 0 ? "[]" : string.Join(" | ", list);
        string HexBytes(byte[] a) => a.Length == 0 ? "" : BitConverter.ToString(a).Replace("-", "");

        var sb = new System.Text.StringBuilder(1024);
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
        sb.Append("; OpenWireDetection=").Append(s.OpenWireDetection?.ToString("X8") ?? "null");
        sb.Append("; ActiveErrors=").Append(JoinStrings(s.ActiveErrors));
        sb.Append("; ActiveWarnings=").Append(JoinStrings(s.ActiveWarnings));
        sb.Append("; ActiveProtections=").Append(JoinStrings(s.ActiveProtections));
        sb.Append("; ActiveInfo=").Append(JoinStrings(s.ActiveInfo));
        return sb.ToString();
    }

    /// <summary>
    /// A failed size or version check returns a response with only CommandId set. The frame is
    /// still delivered, without ParameterValues.
    /// </summary>
    private ParameterConfigResponse ParseParameterConfig(byte commandId, byte[] payload)
    {
        var response = new ParameterConfigResponse { CommandId = commandId };

        // The factory chooses the codec from the config, so the same 0x29/0x30 payload is decoded
        // differently per device setup.
        var codec = ParameterWireCodecFactory.For(_config);
        if (codec is StandardParameterWireCodec)
        {
            const int MinLength = StandardParameterWireCodec.MinUartReadPayloadSize; // pack_number + minimum EV v1 blobs (197 bytes)
            if (payload.Length < MinLength)
            {
                _logger.LogWarning("Parameter config payload too short: {Length} bytes, expected at least {Expected}", payload.Length, MinLength);
                return response;
            }

            // The first byte is the pack number, and everything after it is the parameter blob
            // whose size identifies the layout version.
            int blobSize = payload.Length - 1;
            if (!StandardParameterWireCodec.IsSupportedParameterBlobSize(blobSize))
            {
                _logger.LogWarning("Parameter config blob size unsupported: {Length} bytes (expected {V1}, {V2}, {V3}, or {V4})",
                    blobSize,
                    StandardParameterWireCodec.V1PayloadSize,
                    StandardParameterWireCodec.V2PayloadSize,
                    StandardParameterWireCodec.V3PayloadSize,
                    StandardParameterWireCodec.V4PayloadSize);
                return response;
            }

            // The version byte is the first byte of the blob, and it must agree with the blob size
            // except in the one case handled below.
            int reportedVersion = payload[1];
            int decodeLength = blobSize;

            // A v3 report may arrive with a 226-byte blob.
            // v3 readback is read-only, so decode the shared v1–v3 prefix and ignore
            // the 8-byte trailer instead of rejecting the whole snapshot.
            if (reportedVersion == StandardParameterWireCodec.V3ParameterVersion && blobSize == 226)
            {
                // Only the v3-sized prefix is decoded. The remaining trailer bytes are counted,
                // and the response is flagged so a caller can tell it is read-only.
                decodeLength = StandardParameterWireCodec.V3PayloadSize;
                response.IsReadOnlyLayoutMismatch = true;
                response.IgnoredTrailingByteCount = blobSize - decodeLength;
                _logger.LogWarning(
                    "Parameter response reports v3 but contains {Actual} bytes; decoding the first {Decoded} bytes as read-only v3 and ignoring {Ignored} trailing bytes",
                    blobSize,
                    decodeLength,
                    response.IgnoredTrailingByteCount);
            }
            else
            {
                try
                {
                    // This throws InvalidOperationException when the version and size disagree.
                    // That is caught here and yields an empty response rather than a RawFrame.
                    StandardParameterWireCodec.ValidateBlobMatchesVersion(reportedVersion, blobSize);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogWarning(ex, "Parameter version and blob size mismatch");
                    return response;
                }
            }

            // The array size comes from the reported version, so a consumer sees a different value
            // count per version.
            var valuesV = new int[StandardParameterWireCodec.GetMinArraySize(reportedVersion)];
            codec.Decode(payload.AsSpan(1, decodeLength), valuesV, Endianness.Big);
            response.PackNumber = payload[0];
            response.ParameterValues = valuesV;
            return response;
        }

        // Non-standard codecs have one fixed size. Bytes beyond it are passed to Decode together
        // with the rest of the payload after the pack byte.
        int readPayloadSize = codec.ReadPayloadSize;
        if (payload.Length < readPayloadSize)
        {
            _logger.LogWarning("Parameter config payload too short: {Length} bytes, expected {Expected}", payload.Length, readPayloadSize);
            return response;
        }

        response.PackNumber = payload[0];
        var values = new int[codec.MinArraySize];
        codec.Decode(payload.AsSpan(1), values, Endianness.Big);
        response.ParameterValues = values;
        return response;
    }
    
    /// <summary>
    /// Each date and time field is one raw byte, copied without conversion. A payload shorter than
    /// 8 bytes yields a default instance.
    /// </summary>
    private GetRtcResponse ParseGetRtcResponse(byte[] payload)
    {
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

    /// <summary>
    /// The 25 bytes are the pack number plus twelve big-endian 16-bit registers. The raw values are
    /// stored unscaled.
    /// </summary>
    private InverterInputRegistersFrame ParseInverterInputRegisters(byte[] payload)
    {
        if (payload.Length < 25)
        {
            _logger.LogWarning("Inverter input registers response payload too short: {Length} bytes, expected 25", payload.Length);
            return new InverterInputRegistersFrame();
        }

        int offset = 0;
        var response = new InverterInputRegistersFrame { PackNumber = payload[offset++] };

        response.Ppv1Raw = ReadUInt16BE(payload, offset); offset += 2;
        response.Vpv1Raw = ReadUInt16BE(payload, offset); offset += 2;
        response.Ppv2Raw = ReadUInt16BE(payload, offset); offset += 2;
        response.Vpv2Raw = ReadUInt16BE(payload, offset); offset += 2;

        // SOC (1 byte) and SOH (1 byte) are packed into one 16‑bit word (HoldingRegisterSOC)
        ushort socSoh = ReadUInt16BE(payload, offset);
        // The high byte is SOC and the low byte is SOH: 0x5A64 gives SOC 90 and SOH 100.
        response.SOC = (byte)(socSoh >> 8);
        response.SOH = (byte)(socSoh & 0xFF);
        offset += 2;

        response.VbatRaw = ReadUInt16BE(payload, offset); offset += 2;
        response.PchargeRaw = ReadUInt16BE(payload, offset); offset += 2;
        response.PdischargeRaw = ReadUInt16BE(payload, offset); offset += 2;
        response.VacRRaw = ReadUInt16BE(payload, offset); offset += 2;
        response.FacRaw = ReadUInt16BE(payload, offset); offset += 2;
        response.PtouserRaw = ReadUInt16BE(payload, offset); offset += 2;
        response.PinvRaw = ReadUInt16BE(payload, offset);

        if (_config.EnableVerboseLogging)
        {
            _logger.LogInformation("[FrameParser] Parsed Inverter Input Registers: {Response}", response);
        }

        return response;
    }
    
    /// <summary>
    /// The 12-byte layout is four single-byte fields followed by two big-endian 32-bit values:
    /// expiry time at bytes 4–7 and the feature mask at bytes 8–11.
    /// </summary>
    private ProvisioningInfoResponse ParseProvisioningInfo(byte[] payload)
    {
        if (payload.Length < 12)
        {
            _logger.LogWarning("Provisioning info payload too short: {Length} bytes, expected 12", payload.Length);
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
    /// A payload shorter than 4 bytes yields a default instance, without a pack number or status.
    /// </summary>
    private ActivateProvisioningResponse ParseActivateProvisioning(byte[] payload)
    {
        if (payload.Length < 4)
        {
            _logger.LogWarning("Activate provisioning payload too short: {Length} bytes, expected 4", payload.Length);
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
    
    /// <summary>
    /// The six bytes are read in order. Anything past byte 5 is ignored.
    /// </summary>
    private InverterProtocolConfig ParseInverterProtocol(byte[] payload)
    {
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
        // Only a byte equal to 1 counts as enabled. 0 or any other value gives false.
        response.BalancingEnabled = payload[offset++] == 1;

        return response;
    }

    private BoardConsumptionResponse ParseBoardConsumption(byte[] payload)
    {
        // Nine bytes are required, but only bytes 0–4 are read: the pack number, then two
        // big-endian 16-bit currents at bytes 1–2 and 3–4. A shorter payload throws, and
        // TryExtractFrame delivers it as a RawFrame.
        if (payload.Length < 9)
            throw new InvalidOperationException($"Board consumption payload too short: {payload.Length} bytes, expected 9");

        int offset = 0;
        return new BoardConsumptionResponse
        {
            PackNumber = payload[offset++],
            NormalModeConsumptionMa = ReadUInt16BE(payload, offset),
            SleepModeConsumptionMa = ReadUInt16BE(payload, offset + 2)
        };
    }

    private PfFlagsResponse ParsePfFlags(byte[] payload)
    {
        var response = new PfFlagsResponse();
        // A short payload is logged but still decoded as far as it goes. Pack, flags and
        // auto-protection word are each read only when their bytes are present.
        if (payload.Length < PfFlagsResponse.ExpectedPayloadLength)
            _logger.LogWarning("PF flags payload too short: {Length} bytes, expected {Expected}", payload.Length, PfFlagsResponse.ExpectedPayloadLength);
        if (payload.Length < 1)
            return response;

        int offset = 0;
        response.PackNumber = payload[offset++];
        if (payload.Length > offset)
            response.PfFlags = payload[offset++];
        if (payload.Length >= offset + 2)
            response.AutoProtection = ReadUInt16BE(payload, offset);

        return response;
    }
    
    private ManufacturerInfoResponse ParseManufacturerInfo(byte[] payload)
    {
        // A payload of at least the v2 length is read as v2, which has one extra firmware patch
        // byte after the minor version. That shifts BatteryType, PackName, PackSerial and
        // PackVersion by one byte.
        bool hasPatchVersion = payload.Length >= ManufacturerInfoResponse.PayloadLengthV2;
        int expectedLength = hasPatchVersion ? ManufacturerInfoResponse.PayloadLengthV2 : ManufacturerInfoResponse.PayloadLengthV1;
        if (payload.Length < ManufacturerInfoResponse.PayloadLengthV1)
        {
            _logger.LogWarning("Manufacturer info payload too short: {Length} bytes, expected at least {Expected}", payload.Length, ManufacturerInfoResponse.PayloadLengthV1);
            return new ManufacturerInfoResponse();
        }
        if (payload.Length < expectedLength)
        {
            _logger.LogWarning("Manufacturer info payload ambiguous: {Length} bytes, expected {Expected} for v{Version}",
                payload.Length, expectedLength, hasPatchVersion ? 2 : 1);
            return new ManufacturerInfoResponse();
        }
        
        int offset = 0;
        var response = new ManufacturerInfoResponse
        {
            PackNumber = payload[offset++]
        };
        
        // The text fields are fixed 16-byte ASCII slots. ReadAsciiString removes only trailing
        // spaces.
        response.ManufacturerName = ReadAsciiString(payload, offset, 16);
        offset += 16;
        response.CompanyInfo = ReadAsciiString(payload, offset, 16);
        offset += 16;
        
        response.HardwareMajorVersion = payload[offset++];
        response.HardwareMinorVersion = payload[offset++];
        response.FirmwareMajorVersion = payload[offset++];
        response.FirmwareMinorVersion = payload[offset++];
        if (hasPatchVersion)
            response.FirmwarePatchVersion = payload[offset++];
        response.BatteryType = (BatteryType)payload[offset++];
        
        response.PackName = ReadAsciiString(payload, offset, 16);
        offset += 16;
        response.PackSerial = ReadAsciiString(payload, offset, 16);
        offset += 16;
        response.PackVersion = ReadUInt16BE(payload, offset);
        
        return response;
    }
    
    private ProductionInfoResponse ParseProductionInfoResponse(byte[] payload)
    {
        // The 20-byte minimum covers the pack, status and UUID-length bytes, the 16 UUID bytes,
        // and one byte for the first optional length prefix. The short-payload result uses status
        // 0xFF and a zeroed UUID.
        if (payload.Length < 20) // 1 + 1 + 1 + 16 + 1 = 20 minimum
        {
            _logger.LogWarning("Production info response payload too short: {Length} bytes, expected at least 20", payload.Length);
            return new ProductionInfoResponse { PackNumber = 0, Status = 0xFF, UuidBytes = new byte[16] };
        }
        
        int offset = 0;
        var response = new ProductionInfoResponse
        {
            PackNumber = payload[offset++],
            Status = payload[offset++]
        };
        
        // The UUID must declare exactly 16 bytes. Otherwise a zeroed UUID is returned and the
        // optional fields are not read.
        byte uuidLen = payload[offset++];
        if (uuidLen != 16 || offset + 16 > payload.Length)
        {
            _logger.LogWarning("Production info response: unexpected UUID length {UuidLen}", uuidLen);
            response.UuidBytes = new byte[16];
            return response;
        }
        
        response.UuidBytes = new byte[16];
        Array.Copy(payload, offset, response.UuidBytes, 0, 16);
        offset += 16;
        
        // Optional Endpoint (variable with length prefix)
        if (offset < payload.Length)
        {
            // Endpoint, device ID and access key each have a one-byte length followed by UTF-8
            // text. Each is decoded only when its declared length fits in the remaining payload.
            byte endpointLen = payload[offset++];
            if (offset + endpointLen <= payload.Length)
            {
                response.Endpoint = System.Text.Encoding.UTF8.GetString(payload, offset, endpointLen);
                offset += endpointLen;
            }
        }
        
        // Optional device_id (variable with length prefix)
        if (offset < payload.Length)
        {
            byte deviceIdLen = payload[offset++];
            if (offset + deviceIdLen <= payload.Length)
            {
                response.DeviceId = System.Text.Encoding.UTF8.GetString(payload, offset, deviceIdLen);
                offset += deviceIdLen;
            }
        }
        
        // Optional access_key (variable with length prefix)
        if (offset < payload.Length)
        {
            byte accessKeyLen = payload[offset++];
            if (offset + accessKeyLen <= payload.Length)
            {
                response.AccessKey = System.Text.Encoding.UTF8.GetString(payload, offset, accessKeyLen);
            }
        }
        
        return response;
    }
    
    /// <summary>
    /// Seven bytes: the pack number and three big-endian 16-bit values. A shorter payload throws
    /// and becomes a RawFrame.
    /// </summary>
    private HistoryInfoResponse ParseHistoryInfo(byte[] payload)
    {
        if (payload.Length < 7)
            throw new InvalidOperationException($"History info payload too short: {payload.Length} bytes, expected 7");
        
        int offset = 0;
        return new HistoryInfoResponse
        {
            PackNumber = payload[offset++],
            Ongoing = ReadUInt16BE(payload, offset),
            WI = ReadUInt16BE(payload, offset + 2),
            RI = ReadUInt16BE(payload, offset + 4)
        };
    }
    
    private HistoryDataResponse ParseHistoryData(byte[] payload)
    {
        if (payload.Length < 5)
            throw new InvalidOperationException($"History data payload too short: {payload.Length} bytes, expected at least 5");
        
        int offset = 0;
        var response = new HistoryDataResponse
        {
            PackNumber = payload[offset++],
            FileIndex = ReadUInt16BE(payload, offset),
            ChunkIndex = ReadUInt16BE(payload, offset + 2)
        };
        
        offset += 4;
        // Everything after the 5-byte header is file data. A payload of exactly 5 bytes gives an
        // empty chunk.
        int fileDataLength = payload.Length - offset;
        response.FileData = new byte[fileDataLength];
        if (fileDataLength > 0)
        {
            Array.Copy(payload, offset, response.FileData, 0, fileDataLength);
        }
        
        return response;
    }
    
    /// <summary>
    /// Sections are read in a fixed order, and each is guarded by a length check. A truncated
    /// payload returns a response holding every section read so far, with later fields at defaults.
    /// </summary>
    private DebugInfoResponse ParseDebugInfo(byte[] payload)
    {
        var response = new DebugInfoResponse();
        
        if (payload.Length < 2)
        {
            _logger.LogWarning("Debug info payload too short: {Length} bytes, expected at least 2", payload.Length);
            return response;
        }
        
        int offset = 0;
        response.PackNumber = payload[offset++];
        response.NumberOfTasks = payload[offset++];
        
        byte numTasks = response.NumberOfTasks;
        // The task count sizes two consecutive arrays of 16-bit values: first durations, then
        // error counters.
        if (offset + numTasks * 2 > payload.Length)
        {
            _logger.LogWarning("Debug info payload too short for task durations");
            return response;
        }
        response.TaskDurations = new ushort[numTasks];
        for (int i = 0; i < numTasks; i++)
        {
            response.TaskDurations[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }
        
        if (offset + numTasks * 2 > payload.Length)
        {
            _logger.LogWarning("Debug info payload too short for task error counters");
            return response;
        }
        response.TaskErrorCounters = new ushort[numTasks];
        for (int i = 0; i < numTasks; i++)
        {
            response.TaskErrorCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }
        
        // UART, SPI, CAN and I2C each have a one-byte count followed by that many 16-bit fail
        // counters.
        if (offset + 1 > payload.Length) return response;
        response.NumberOfUarts = payload[offset++];
        byte numUarts = response.NumberOfUarts;
        if (offset + numUarts * 2 > payload.Length) return response;
        response.UartFailCounters = new ushort[numUarts];
        for (int i = 0; i < numUarts; i++)
        {
            response.UartFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }
        
        if (offset + 1 > payload.Length) return response;
        response.NumberOfSpis = payload[offset++];
        byte numSpis = response.NumberOfSpis;
        if (offset + numSpis * 2 > payload.Length) return response;
        response.SpiFailCounters = new ushort[numSpis];
        for (int i = 0; i < numSpis; i++)
        {
            response.SpiFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }
        
        if (offset + 1 > payload.Length) return response;
        response.NumberOfCans = payload[offset++];
        byte numCans = response.NumberOfCans;
        if (offset + numCans * 2 > payload.Length) return response;
        response.CanFailCounters = new ushort[numCans];
        for (int i = 0; i < numCans; i++)
        {
            response.CanFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }
        
        if (offset + 1 > payload.Length) return response;
        response.NumberOfI2cs = payload[offset++];
        byte numI2cs = response.NumberOfI2cs;
        if (offset + numI2cs * 2 > payload.Length) return response;
        response.I2cFailCounters = new ushort[numI2cs];
        for (int i = 0; i < numI2cs; i++)
        {
            response.I2cFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }
        
        // The 18 bytes are nine 16-bit words. The third word is skipped, so eight counters are
        // filled.
        if (offset + 18 > payload.Length) return response;
        response.InaSpiFailCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.InaResetCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        offset += 2; // Skip reserved
        response.RtcFailCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.EepromFailCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.GyroSensorFailCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.HumiditySensorFailCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.ExternalFlashFailCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.AfeFailCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        
        if (offset + 1 > payload.Length) return response;
        response.MosfetState = payload[offset++];
        
        // Ten 16-bit interrupt counters follow the MOSFET state byte.
        if (offset + 10 * 2 > payload.Length) return response;
        response.InaInterruptCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.CmuInterruptAlertCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.GyroInterruptCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.ScChgFlagInterruptCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.ScDschgFlagInterruptCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.ScPrchgFlagInterruptCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.ScChgControllerFlagCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.ScDschgControllerFlagCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.OcChgFlagInterruptCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.OcDschgFlagInterruptCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        
        // The 20 bytes are a 32-bit reset reason, six 16-bit reset counters and a 32-bit
        // timestamp: 4 + 12 + 4.
        if (offset + 20 > payload.Length) return response;
        response.McuResetReasonRaw = ReadUInt32BE(payload, offset);
        offset += 4;
        response.McuResetTotalCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.McuPowerOnResetCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.McuExternalPinResetCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.McuWatchdogResetCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.McuMultipleResetCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.McuUndefinedResetCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.McuResetReasonTimestamp = ReadUInt32BE(payload, offset);
        offset += 4;
        
        // The 22 bytes are capacity 2, three SOC bytes 3, CMU reinit 2, telemetry status 1, two
        // 32-bit telemetry counters 8, signal strength 2, and four single-byte fields 4.
        if (offset + 22 > payload.Length) return response;
        response.RealCapacity = ReadUInt16BE(payload, offset);
        offset += 2;
        response.RealAvgSoc = payload[offset++];
        response.RealMaxSoc = payload[offset++];
        response.RealMinSoc = payload[offset++];
        response.CmuReinitCounter = ReadUInt16BE(payload, offset);
        offset += 2;
        response.TelemetryStatus = payload[offset++];
        response.TelemetryConnectCounter = ReadUInt32BE(payload, offset);
        offset += 4;
        response.TelemetryDisconnectCounter = ReadUInt32BE(payload, offset);
        offset += 4;
        response.SignalStrength = ReadUInt16BE(payload, offset);
        offset += 2;
        response.InaVbusVoltage = payload[offset++];
        response.OcvSoc = payload[offset++];
        response.DischargeEnergyOverflowCounter = payload[offset++];
        response.SocCalibrationStatus = payload[offset++];

        // Additional fields (safe parsing)
        if (payload.Length >= offset + 10)
        {
            // Five 16-bit inverter CAN counters are read only when all 10 bytes are present.
            response.InverterCanCommReinitCounter = ReadUInt16BE(payload, offset);
            offset += 2;
            response.InverterTxPassCounter = ReadUInt16BE(payload, offset);
            offset += 2;
            response.InverterRxFailCounter = ReadUInt16BE(payload, offset);
            offset += 2;
            response.InverterRxPassCounter = ReadUInt16BE(payload, offset);
            offset += 2;
            response.InverterRxCrcFailCounter = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (payload.Length >= offset + 32)
        {
            // These fields are read only when the inverter counters above were filled and 32 bytes
            // remain. The offset is not advanced past them, so the ReservedBytes copy below also
            // holds these bytes.
            if (response.InverterRxCrcFailCounter != null)
            {
                response.ExcessEnergy_J = ReadUInt16BE(payload, offset);
                response.EnergyCheck = payload[offset + 2] == 1;
                response.VoltageCheck = payload[offset + 3] == 1;
                response.EnergyOverloadError = payload[offset + 4] == 1;
                response.IncompleteError = payload[offset + 5] == 1;
            }
        }

        // All bytes from the current offset to the end are kept raw.
        if (offset < payload.Length)
        {
            response.ReservedBytes = new byte[payload.Length - offset];
            Array.Copy(payload, offset, response.ReservedBytes, 0, response.ReservedBytes.Length);
        }

        return response;
    }

    /// <summary>
    /// Checks that a payload matches one EV debug layout exactly by walking its counts. The
    /// versioned layout has a version byte of 1 after the pack byte. Tasks take 4 bytes each
    /// (duration plus error counter), and the CAN entries take 4 bytes each (two counters per CAN).
    /// The legacy tail is 12 bytes longer than the versioned one (49 − 37), matching the three
    /// 32-bit sense values ParseEvDebugInfo reads only without a version.
    /// </summary>
    private static bool IsValidEvDebugPayload(ReadOnlySpan<byte> payload, bool versioned)
    {
        if (payload.Length < (versioned ? 3 : 2) || versioned && payload[1] != 1)
            return false;

        int offset = versioned ? 2 : 1;
        int numTasks = payload[offset++];
        offset += numTasks * 4;
        foreach (int sizeOfCounter in new[] { 2, 2, 4, 2 })
        {
            if (offset >= payload.Length)
                return false;
            int count = payload[offset++];
            offset += count * sizeOfCounter;
        }

        // After the 16 fixed bytes comes the AFE count. The extra 9 bytes are one 16-bit counter,
        // a contactor-state byte and three 16-bit counters.
        offset += 16; // External Flash + RTC + EEPROM + SBC
        if (offset >= payload.Length)
            return false;
        int afeCount = payload[offset++];
        offset += afeCount * 2 + 9;
        if (offset >= payload.Length)
            return false;
        int cmuCount = payload[offset++];
        offset += cmuCount * 2;
        return offset + (versioned ? 37 : 49) == payload.Length;
    }

    private EvDebugInfoResponse ParseEvDebugInfo(byte[] payload)
    {
        // The layout is chosen by which check matches the exact length. The versioned layout is
        // considered only for device type codes 3–10.
        bool hasLegacyCandidate = IsValidEvDebugPayload(payload, false);
        bool hasVersionedCandidate =
            _config.DeviceTypeCode is >= 0x03 and <= 0x0A &&
            IsValidEvDebugPayload(payload, true);
        // Throwing when both layouts match or neither does keeps an ambiguous payload from being
        // decoded into wrong fields. TryExtractFrame then delivers it as a RawFrame.
        if (hasLegacyCandidate == hasVersionedCandidate)
            throw new InvalidOperationException("Invalid or ambiguous EV Debug Info payload layout");
        bool hasVersion = hasVersionedCandidate;

        var response = new EvDebugInfoResponse();
        if (payload.Length < 2)
        {
            _logger.LogWarning("EV debug info payload too short: {Length} bytes, expected at least 2", payload.Length);
            return response;
        }

        int offset = 0;
        response.PackNumber = payload[offset++];
        if (hasVersion)
            response.PackVersion = payload[offset++];
        response.NumberOfTasks = payload[offset++];
        byte numTasks = response.NumberOfTasks;
        if (offset + numTasks * 2 > payload.Length)
        {
            _logger.LogWarning("EV debug info: truncated at task durations");
            return response;
        }
        response.TaskDurations = new ushort[numTasks];
        for (int i = 0; i < numTasks; i++)
        {
            response.TaskDurations[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + numTasks * 2 > payload.Length)
        {
            _logger.LogWarning("EV debug info: truncated at task error counters");
            return response;
        }
        response.TaskErrorCounters = new ushort[numTasks];
        for (int i = 0; i < numTasks; i++)
        {
            response.TaskErrorCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + 1 > payload.Length) return response;
        response.NumberOfUarts = payload[offset++];
        byte numUarts = response.NumberOfUarts;
        if (offset + numUarts * 2 > payload.Length) return response;
        response.UartFailCounters = new ushort[numUarts];
        for (int i = 0; i < numUarts; i++)
        {
            response.UartFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + 1 > payload.Length) return response;
        response.NumberOfSpis = payload[offset++];
        byte numSpis = response.NumberOfSpis;
        if (offset + numSpis * 2 > payload.Length) return response;
        response.SpiFailCounters = new ushort[numSpis];
        for (int i = 0; i < numSpis; i++)
        {
            response.SpiFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + 1 > payload.Length) return response;
        response.NumberOfCans = payload[offset++];
        byte numCans = response.NumberOfCans;
        // The check covers both CAN arrays at once (count × 4 bytes). Rx-queue counters come
        // first, then fail counters.
        if (offset + numCans * 4 > payload.Length) return response;
        response.CanRxQueueFailCounters = new ushort[numCans];
        for (int i = 0; i < numCans; i++)
        {
            response.CanRxQueueFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }
        response.CanFailCounters = new ushort[numCans];
        for (int i = 0; i < numCans; i++)
        {
            response.CanFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + 1 > payload.Length) return response;
        response.NumberOfI2cs = payload[offset++];
        byte numI2cs = response.NumberOfI2cs;
        if (offset + numI2cs * 2 > payload.Length) return response;
        response.I2cFailCounters = new ushort[numI2cs];
        for (int i = 0; i < numI2cs; i++)
        {
            response.I2cFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + 16 > payload.Length) return response;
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
        byte numAfes = response.NumberOfAfes;
        if (offset + numAfes * 2 > payload.Length) return response;
        response.AfeFailCounters = new ushort[numAfes];
        for (int i = 0; i < numAfes; i++)
        {
            response.AfeFailCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + 9 > payload.Length) return response;
        response.SixSixFiveFailCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.ContactorState = payload[offset++];
        response.XbbRequestCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.ChargerTriggerCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.DischargeTriggerCounter = ReadUInt16BE(payload, offset); offset += 2;

        if (offset + 1 > payload.Length) return response;
        response.NumberOfCmus = payload[offset++];
        byte numCmus = response.NumberOfCmus;
        if (offset + numCmus * 2 > payload.Length) return response;
        response.CmuInterruptAlertCounters = new ushort[numCmus];
        for (int i = 0; i < numCmus; i++)
        {
            response.CmuInterruptAlertCounters[i] = ReadUInt16BE(payload, offset);
            offset += 2;
        }

        if (offset + 20 > payload.Length) return response;
        response.McuResetReasonRaw = ReadUInt32BE(payload, offset); offset += 4;
        response.McuResetTotalCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.McuPowerOnResetCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.McuExternalPinResetCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.McuWatchdogResetCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.McuMultipleResetCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.McuUndefinedResetCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.McuResetReasonTimestamp = ReadUInt32BE(payload, offset); offset += 4;

        // The reads after these 7 bytes, up to the shunt value, are not individually guarded. They
        // stay inside the payload because IsValidEvDebugPayload matched the total length.
        if (offset + 7 > payload.Length) return response;
        response.SocCalibrationStatus = payload[offset++];
        response.TrueSoc = payload[offset++];
        response.OcvSoc = payload[offset++];
        response.CmuReinitCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.ErrorRetryCounter = ReadUInt16BE(payload, offset); offset += 2;
        response.IsolationResistance = ReadUInt32BE(payload, offset); offset += 4;
        // Only the legacy layout carries the three 32-bit sense values. Without them the NTC and
        // shunt values start 12 bytes earlier.
        if (!hasVersion)
        {
            response.HvSense = ReadUInt32BE(payload, offset); offset += 4;
            response.LoadSense = ReadUInt32BE(payload, offset); offset += 4;
            response.BatterySense = ReadUInt32BE(payload, offset); offset += 4;
        }
        response.NtcBetaValue = ReadUInt16BE(payload, offset); offset += 2;
        response.ShuntValue = ReadUInt16BE(payload, offset); offset += 2;

        if (offset + 2 > payload.Length) return response;
        response.PyroFuseGpioStatus = payload[offset++];
        response.SystemFunctionStatus = payload[offset++];

        return response;
    }

    /// <summary>
    /// A payload shorter than 3 bytes returns a default instance.
    /// </summary>
    private SocLimitsResponse ParseSocLimits(byte[] payload)
    {
        var response = new SocLimitsResponse();
        if (payload.Length < 3)
        {
            _logger.LogWarning("[FrameParser] SOC Limits payload too short: {Length} bytes, expected 3", payload.Length);
            return response;
        }

        response.PackNumber = payload[0];
        response.BottomSocLimit = payload[1];
        response.TopSocLimit = payload[2];

        return response;
    }

    /// <summary>
    /// Same 3-byte rule as the SOC limits: pack, status and a calibration bitmask byte.
    /// </summary>
    private SocCalibrationResponse ParseSocCalibration(byte[] payload)
    {
        var response = new SocCalibrationResponse();
        if (payload.Length < 3)
        {
            _logger.LogWarning("[FrameParser] SOC Calibration payload too short: {Length} bytes, expected 3", payload.Length);
            return response;
        }

        response.PackNumber = payload[0];
        response.Status = payload[1];
        response.CalibrationBitmask = payload[2];

        return response;
    }

    private CalibrationThresholdsResponse ParseCalibrationThresholds(byte[] payload)
    {
        var response = new CalibrationThresholdsResponse();
        
        // Dynamic parsing based on payload length
        if (payload.Length != 18 && payload.Length != 26)
            throw new InvalidOperationException($"Invalid calibration thresholds payload length: {payload.Length}");
        
        // Only 18 and 26 bytes are accepted. The 18-byte layout is pack 1, four 16-bit thresholds
        // 8, a delta byte 1 and two floats 8. The 26-byte layout adds two more floats and also
        // requires a device type code of 3–10.
        if (payload.Length == 26)
        {
            if (_config.DeviceTypeCode is null or < 0x03 or > 0x0A)
                throw new InvalidOperationException("Extended calibration thresholds require an EV/ESS product type 03–0A");
        }

        int offset = 0;
        response.PackNumber = payload[offset++];
        response.CellOvervoltageThreshold = ReadUInt16BE(payload, offset); offset += 2;
        response.CellUndervoltageThreshold = ReadUInt16BE(payload, offset); offset += 2;
        response.AvgCellVoltageCharge = ReadUInt16BE(payload, offset); offset += 2;
        response.AvgCellVoltageDischarge = ReadUInt16BE(payload, offset); offset += 2;
        response.DeltaVoltageCharge = payload[offset++];
        // The gain and offset are IEEE-754 single-precision floats sent big-endian.
        response.InaGain = ReadFloat32BE(payload, offset); offset += 4;
        response.InaOffset = ReadFloat32BE(payload, offset); offset += 4;

        if (payload.Length == 26)
        {
            response.HvSenseGain = ReadFloat32BE(payload, offset); offset += 4;
            response.HvSenseOffset = ReadFloat32BE(payload, offset); offset += 4;
        }

        return response;
    }
    
    // MARK: - Byte Reading Helpers
    
    private static float ReadFloat32BE(byte[] buffer, int offset)
    {
        // The bytes are reordered into host order before BitConverter reads them. On a
        // little-endian machine, 3F 80 00 00 is passed as 00 00 80 3F and gives 1.0f.
        byte[] bytes;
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
    
    private static string ReadAsciiString(byte[] buffer, int offset, int length)
    {
        byte[] stringBytes = new byte[length];
        Array.Copy(buffer, offset, stringBytes, 0, length);
        
        // Only trailing spaces are trimmed. Any other padding bytes remain part of the string.
        return Encoding.ASCII.GetString(stringBytes).TrimEnd(' ');
    }
    
    private static string GetFirmwareStatusMessage(byte status)
    {
        // Codes without a listed meaning still produce text, including the code in two-digit hex,
        // so 0x0C gives "Unknown error (0x0C)".
        return status switch
        {
            0x00 => "Success",
            0x01 => "Frame too small",
            0x02 => "Device busy",
            0x03 => "Invalid argument",
            0x04 => "Unsupported request",
            0x05 => "Null pointer error",
            0x06 => "Response not ready",
            0x07 => "Response timeout",
            0x08 => "Firmware already present",
            _ => $"Unknown error (0x{status:X2})"
        };
    }
    
    private static ushort ReadUInt16LE(byte[] buffer, int offset)
    {
        // Little-endian: the first byte is the low byte, so 34 12 gives 0x1234.
        return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
    }
    
    private static uint ReadUInt32LE(byte[] buffer, int offset)
    {
        return (uint)(buffer[offset] | 
                     (buffer[offset + 1] << 8) | 
                     (buffer[offset + 2] << 16) | 
                     (buffer[offset + 3] << 24));
    }
    
    /// <summary>
    /// Big-endian: the first byte is the high byte, so 12 34 gives 0x1234. This is the order used
    /// by every field in this parser.
    /// </summary>
    private static ushort ReadUInt16BE(byte[] buffer, int offset)
    {
        return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
    }
    
    private static uint ReadUInt32BE(byte[] buffer, int offset)
    {
        // Example: 00 01 00 00 gives 65536.
        return (uint)((buffer[offset] << 24) | 
                     (buffer[offset + 1] << 16) | 
                     (buffer[offset + 2] << 8) | 
                     buffer[offset + 3]);
    }
    
    private static int SafeUInt32ToInt32(uint value)
    {
        // In the default unchecked context the cast keeps the bit pattern, so 0xFFFFFFFF becomes
        // −1.
        return (int)value;
    }
    
    private static short ReadInt16BE(byte[] buffer, int offset)
    {
        // The cast to short makes the high bit the sign, so FF 38 gives −200.
        return (short)((buffer[offset] << 8) | buffer[offset + 1]);
    }
    
    private static uint ReadUInt24BE(byte[] buffer, int offset)
    {
        // Reads three bytes into the low 24 bits of a uint, so 01 00 00 gives 65536 and the top
        // byte is always zero.
        return (uint)((buffer[offset] << 16) | (buffer[offset + 1] << 8) | buffer[offset + 2]);
    }
    
    /// <summary>
    /// Tries to parse a single frame from raw data.
    /// </summary>
    public static bool TryParseFrame(byte[] raw, out IParsedFrame? frame)
    {
        // A throwaway parser with a null logger and a default config does the work. Any
        // board-dependent layout is decoded according to that default config.
        frame = null;
        
        if (raw == null || raw.Length < MinFrameSize)
            return false;
        
        // Check if frame starts with START_BYTE (0xA5)
        if (raw[0] != StartByte)
            return false;
        
        // Create a temporary parser to use the instance methods
        var tempParser = new FrameParser(
            new Microsoft.Extensions.Logging.Abstractions.NullLogger<FrameParser>(),
            new BmsCommunicationConfig());
        
        IParsedFrame? capturedFrame = null;
        // The handler overwrites the captured value on each frame, so an array holding several
        // frames yields the last one decoded. Framing or CRC failures never raise the event, so
        // they return false.
        tempParser.FrameReceived += (sender, parsedFrame) => capturedFrame = parsedFrame;
        
        tempParser.AddBytes(raw);
        frame = capturedFrame;
        return frame != null;
    }
}
