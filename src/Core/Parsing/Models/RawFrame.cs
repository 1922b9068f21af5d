using System;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a raw/unknown frame
/// For frames that haven't been implemented yet, contains just the raw payload
/// </summary>
public class RawFrame : IParsedFrame
{
    /// <summary>
    /// Command ID from the frame
    /// </summary>
    public byte CommandId { get; set; }

    /// <summary>
    /// Raw payload bytes
    /// </summary>
    public byte[] Payload { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Prints only the payload length, never its bytes. An empty payload shows "0 bytes".
    /// </summary>
    public override string ToString()
    {
        return $"RawFrame [Cmd: 0x{CommandId:X2}, Payload: {Payload.Length} bytes]";
    }
}
