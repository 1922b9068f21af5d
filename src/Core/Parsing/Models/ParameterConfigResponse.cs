namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a parameter configuration response (0x56 - 86)
/// Contains a fixed-layout payload of 216 bytes (108 x 16-bit signed integers).
/// Note: End-of-frame padding bytes (0xFF) present in the response frame 
/// are already stripped by FrameReassembler. This parser only reads the 
/// meaningful 108 values, yielding a parsed response.
/// </summary>
public class ParameterConfigResponse : IParsedFrame
{
    public byte CommandId { get; set; }
    public byte PackNumber { get; set; }

    /// <summary>
    /// Set independently of ParameterValues, so the array can still hold 108 entries when this is
    /// true.
    /// </summary>
    public bool IsReadOnlyLayoutMismatch { get; set; }
    public int IgnoredTrailingByteCount { get; set; }

    /// <summary>
    /// Pre-sized to the 108 values of the fixed layout, so every index from 0 to 107 exists before
    /// parsing. Signed 16-bit values are held widened in int.
    /// </summary>
    public int[] ParameterValues { get; set; } = new int[108];
}
