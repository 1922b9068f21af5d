using System;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Raw inverter response (command 0x81).
/// Includes relay failure flag and raw inverter response bytes.
/// </summary>
public class InverterRawCommandResponse : IParsedFrame
{
    /// <summary>
    /// Command ID for this frame type
    /// </summary>
    public byte CommandId => 0x81;

    /// <summary>
    /// Indicates whether the inverter relay command failed.
    /// </summary>
    public bool RelayFailed { get; set; }

    /// <summary>
    /// Relay status byte returned by firmware.
    /// Valid values when RelayFailed=true: 0, 1, 2.
    /// </summary>
    public byte Status { get; set; }

    /// <summary>
    /// Raw response returned from the inverter.
    /// Empty when RelayFailed=true.
    /// </summary>
    public byte[] RawResponse { get; set; } = Array.Empty<byte>();

    public override string ToString()
    {
        // When the relay fails, only Status carries information and RawResponse is expected to be
        // empty, so the byte count would say nothing.
        if (RelayFailed)
        {
            return $"InverterRawCommandResponse [RelayFailed, Status: {Status}]";
        }

        // Prints only how many bytes came back, not their values. An empty response shows "0
        // bytes".
        return $"InverterRawCommandResponse [{RawResponse.Length} bytes]";
    }
}
