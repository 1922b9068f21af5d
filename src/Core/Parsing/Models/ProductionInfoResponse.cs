using System;
using BMS.Desktop.Core;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a production info response (0x51 - 81)
/// Contains device UUID as a 16-byte binary field (not ASCII).
/// UUID format: 0xAAAAAAAA-BB-CC-DDDD-EEEEEEEEEEEE (big-endian mapping)
/// </summary>
public class ProductionInfoResponse : IParsedFrame
{
    /// <summary>
    /// Command ID for production info (0x51 hex = 81 dec)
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
    /// Raw 16-byte UUID payload (binary data, not ASCII)
    /// Layout: AAAAAAAA BB CC DDDD EEEEEEEEEEEE (hex representation as bytes)
    /// </summary>
    public byte[] UuidBytes { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Telemetry endpoint
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// Telemetry device identifier
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Telemetry access key
    /// </summary>
    public string AccessKey { get; set; } = string.Empty;

    /// <summary>
    /// Formatted UUID string from the byte array
    /// Format: "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee"
    /// </summary>
    public string Uuid => FormatUuid(UuidBytes);

    /// <summary>
    /// Whether the response indicates success
    /// </summary>
    public bool IsSuccess => Status == 0;

    /// <summary>
    /// Checks if production info has been programmed
    /// A UUID of all zeros indicates no production info has been set yet
    /// </summary>
    public bool HasProductionInfo => UuidBytes != null && UuidBytes.Length == 16 && Uuid != "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Shared shape with UuidResponse.FormatUuid; the two must be changed together to keep
    /// identical output.
    /// </summary>
    private static string FormatUuid(byte[] uuidBytes)
    {
        // Null or any length other than 16 yields this fixed placeholder. HasProductionInfo
        // therefore checks the length itself instead of relying on the string alone.
        if (uuidBytes == null || uuidBytes.Length != 16)
        {
            return "00000000-0000-0000-0000-000000000000";
        }

        // Bytes are printed in wire order with no group byte-swapped, unlike System.Guid.
        // BitConverter emits upper-case hex, e.g. bytes 0A 1B 2C 3D give "0A1B2C3D" as the first
        // group.
        return $"{BitConverter.ToString(uuidBytes, 0, 4).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 4, 2).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 6, 2).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 8, 2).Replace("-", "")}" +
               $"-{BitConverter.ToString(uuidBytes, 10, 6).Replace("-", "")}";
    }

    /// <summary>
    /// AccessKey is not included in this string.
    /// </summary>
    public override string ToString()
    {
        return $"ProductionInfoResponse [Pack: {PackNumber}, Status: 0x{Status:X2}, UUID: {Uuid}, Endpoint: {Endpoint}, DeviceId: {DeviceId}]";
    }
}
