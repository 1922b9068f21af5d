using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// Reassembler for the three-frame GET UUID reply on CAN 0x706. The
/// device replies with three 8-byte frames:
///   mux 0: [0x00, status, UUID[0..5]]
///   mux 1: [0x01, UUID[6..12]]
///   mux 2: [0x02, UUID[13..15], pad[0..3]]
/// <see cref="TryConsume"/> is fed each frame in arrival order. When the
/// third frame lands it returns true and hands out the 16-byte UUID
/// plus the status byte from the first frame.
///
/// An out-of-sequence mux 1 or 2, a DLC != 8, or an unknown mux value
/// resets the assembler. A mux 0 always starts a new sequence.
/// </summary>
public sealed class CanGetUuidReassembler
{
    private readonly ILogger<CanGetUuidReassembler>? _logger;

    public CanGetUuidReassembler(ILogger<CanGetUuidReassembler>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Phase 0 means idle, 1 that mux 0 arrived, 2 that mux 1 arrived.
    /// </summary>
    private byte _phase;
    private byte _statusFromMux0;
    private readonly byte[] _uuid = new byte[16];

    /// <summary>
    /// Clear the partial-assembly buffer. Call this when a new GET UUID
    /// request is sent so stale frames from a previous attempt can't
    /// leak into the new sequence.
    /// </summary>
    public void Reset()
    {
        _phase = 0;
        // The status byte is not cleared, but only a fresh mux 0 can advance the phase, and it
        // overwrites the status.
        Array.Clear(_uuid);
    }

    /// <summary>
    /// Feed one 8-byte GET UUID 706 payload into the reassembler.
    /// Returns true on the third frame (mux 2) AND when every preceding
    /// frame was in sequence; otherwise returns false with
    /// <paramref name="status"/> 0 and <paramref name="uuid16"/> null.
    /// </summary>
    public bool TryConsume(ReadOnlySpan<byte> data, out byte status, out byte[]? uuid16)
    {
        status = 0;
        uuid16 = null;

        if (data.Length != 8)
        {
            _logger?.LogWarning(
                "GET UUID 0x706: expected DLC 8, got length {Len}; data={Data}",
                data.Length, Convert.ToHexString(data));
            Reset();
            return false;
        }

        byte mux = data[0];
        _logger?.LogInformation(
            "GET UUID 0x706: mux={Mux} phase(before)={Phase} data={Data}",
            mux, _phase, Convert.ToHexString(data));

        switch (mux)
        {
            case 0:
                if (_phase != 0)
                {
                    // A new sequence starting mid-stream means the device
                    // started over; the old partial buffer is stale.
                    _logger?.LogWarning(
                        "GET UUID 0x706: mux0 arrived but assembly was mid-sequence (phase was {Phase}); restarting from mux0",
                        _phase);
                }
                // Mux 0 is accepted in any phase, so a restarted reply replaces the partial one
                // instead of being rejected.
                _phase = 1;
                _statusFromMux0 = data[1];
                // Bytes 2..7 fill UUID bytes 0..5; mux 1 then fills 6..12 and mux 2 fills 13..15.
                data.Slice(2, 6).CopyTo(_uuid.AsSpan(0, 6));
                return false;

            case 1:
                if (_phase != 1)
                {
                    _logger?.LogWarning(
                        "GET UUID 0x706: mux1 out of order (expected phase 1, was {Phase}); discarding partial assembly",
                        _phase);
                    Reset();
                    return false;
                }
                _phase = 2;
                data.Slice(1, 7).CopyTo(_uuid.AsSpan(6, 7));
                return false;

            case 2:
                if (_phase != 2)
                {
                    _logger?.LogWarning(
                        "GET UUID 0x706: mux2 out of order (expected phase 2, was {Phase}); discarding partial assembly",
                        _phase);
                    Reset();
                    return false;
                }
                // Only three bytes are copied; the four pad bytes are ignored.
                data.Slice(1, 3).CopyTo(_uuid.AsSpan(13, 3));
                status = _statusFromMux0;
                // A new array is handed out because Reset below clears the internal buffer.
                uuid16 = new byte[16];
                _uuid.AsSpan().CopyTo(uuid16);
                _logger?.LogInformation(
                    "GET UUID 0x706: sequence 0→1→2 complete status=0x{Status:X2}",
                    status);
                Reset();
                return true;

            default:
                _logger?.LogWarning(
                    "GET UUID 0x706: unknown mux 0x{Mux:X2} (expected 0, 1, or 2); discarding partial assembly",
                    mux);
                Reset();
                return false;
        }
    }
}
