using System;
using BMS.Desktop.Core;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a UUID response (0x51 - 81)
/// Contains battery UUID as a 16-byte binary field.
/// </summary>
public class UuidResponse : IParsedFrame
{
    /// <summary>
    /// Command ID for UUID (0x51 hex = 81 dec)
    /// </summary>
    public byte CommandId => 0x51; // 81

    /// <summary>
    /// Pack number (0-7) indicating which battery pack this is from.
    /// </summary>
    public byte PackNumber { get; set; }

    /// <summary>
    /// Status response from BMS
    /// 0 = Success, other values indicate error
    /// </summary>
    public byte Status { get; set; }

    /// <summary>
    /// Raw 16-byte UUID payload (binary data)
    /// </summary>
    public byte[] UuidBytes { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Formatted UUID string from the byte array
    /// Format: "bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb"
    /// </summary>
    public string Uuid => FormatUuid(UuidBytes);

    /// <summary>
    /// Whether the response indicates success
    /// </summary>
    public bool IsSuccess => Status == 0;

    /// <summary>
    /// Same output shape as ProductionInfoResponse.FormatUuid. Both classes report CommandId 0x51,
    /// so their UUID strings should stay comparable.
    /// </summary>
    private static string FormatUuid(byte[] uuidBytes)
    {
        // Null or any length other than 16 returns the fixed placeholder instead of throwing.
        if (uuidBytes == null || uuidBytes.Length != 16)
        {
            return "00000000-0000-0000-0000-000000000000";
        }

        // Groups are 4-2-2-2-6 bytes taken in wire order with no byte swapping. BitConverter gives
        // upper-case hex, so bytes 0A 1B 2C 3D form "0A1B2C3D".
        return $"{BitConverter.ToString(uuidBytes, 0, 4).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 4, 2).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 6, 2).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 8, 2).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 10, 6).Replace("-", "")}";
    }

    /// <summary>
    /// The UUID shown is the formatted string, so a wrong-length array prints the placeholder.
    /// </summary>
    public override string ToString()
    {
        return $"UuidResponse [Pack: {PackNumber}, Status: 0x{Status:X2}, UUID: {Uuid}]";
    }
}
