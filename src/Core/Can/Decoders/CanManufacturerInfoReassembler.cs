/*
 * Collects a device ID spread over consecutive 8-byte frames. Mux 0 supplies major, minor, the ID
 * length and up to four ID bytes, and each following frame, whose mux must count up from 1, adds
 * up to seven more. TryConsume returns true once the declared length is filled, handing out a copy
 * and resetting. Any other DLC or an out-of-order mux resets and returns false.
 */
using Microsoft.Extensions.Logging;
namespace BMS.Desktop.Core.Can.Decoders;
public sealed class CanManufacturerInfoReassembler
{
    private bool _mux0Received;
    private byte _expectedMux = 1;
    private byte _major;
    private byte _minor;
    private byte _deviceIdLength;
    private readonly byte[] _deviceId = new byte[MaxDeviceIdBytes];
    private int _written;
    private const int MaxDeviceIdBytes = 256;

    public void Reset() { _mux0Received = false; _expectedMux = 1; _written = 0; Array.Clear(_deviceId); }

    public bool TryConsume(ReadOnlySpan<byte> data, out byte major, out byte minor, out byte[]? deviceId)
    {
        major = 0; minor = 0; deviceId = null;
        if (data.Length != 8) { Reset(); return false; }
        byte mux = data[0];
        if (mux == 0x00)
        {
            _mux0Received = true; _expectedMux = 1;
            _major = data[1]; _minor = data[2]; _deviceIdLength = data[3]; _written = 0;
            // _deviceIdLength is a byte, so it can never exceed 256 and this guard never fires.
            if (_deviceIdLength > MaxDeviceIdBytes) { Reset(); return false; }
            int first = System.Math.Min(4, (int)_deviceIdLength);
            for (int i = 0; i < first; i++) _deviceId[_written++] = data[4 + i];
            // A length of 0 to 4 completes on mux 0 alone, and length 0 yields an empty array.
            return _written >= _deviceIdLength && Complete(out major, out minor, out deviceId);
        }
        if (!_mux0Received || mux != _expectedMux) { Reset(); return false; }
        _expectedMux++;
        // For length 10, mux 0 supplies 4 bytes and mux 1 the remaining 6; the last byte of that
        // frame is ignored.
        int remaining = _deviceIdLength - _written;
        int take = System.Math.Min(7, remaining);
        for (int i = 0; i < take; i++) _deviceId[_written++] = data[1 + i];
        return _written >= _deviceIdLength && Complete(out major, out minor, out deviceId);
    }

    private bool Complete(out byte major, out byte minor, out byte[]? deviceId)
    { major = _major; minor = _minor; deviceId = new byte[_deviceIdLength]; Array.Copy(_deviceId, deviceId, _deviceIdLength); Reset(); return true; }
}
