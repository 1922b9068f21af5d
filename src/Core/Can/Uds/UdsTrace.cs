/*
 * Helpers that turn UDS addressing and payloads into readable text for logs: CAN IDs taken from a
 * target address, the ISO-TP single-frame bytes a request would use, service names, and DID lists.
 * Every helper is pure and holds no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BMS.Desktop.Core.Can.Uds;

internal static partial class UdsTrace
{
    /// <summary>
    /// The request ID is 0x7DF plus the address and the response ID is 0x7E7 plus the address, so
    /// address 1 gives 0x7E0 and 0x7E8.
    /// </summary>
    public static uint GetPhysicalRequestCanId(ushort targetAddress) => 0x7DFu + targetAddress;

    public static uint GetPhysicalResponseCanId(ushort targetAddress) => 0x7E7u + targetAddress;

    /// <summary>
    /// If the PDU fits in a classic CAN ISO-TP single frame, the CAN payload is
    /// [length][udsBytes...]; otherwise the frame builder uses FirstFrame chunking.
    /// </summary>
    public static string FormatIsoTpSingleFrameHint(System.ReadOnlySpan<byte> udsPayload)
    {
        if (udsPayload.IsEmpty)
        {
            return "(empty)";
        }

        // Up to 7 bytes fit after the length byte in an 8-byte classic CAN frame. For example, 22
        // F1 89 becomes 03 22 F1 89.
        if (udsPayload.Length <= 7)
        {
            var frame = new byte[1 + udsPayload.Length];
            frame[0] = (byte)(0x00 | udsPayload.Length);
            udsPayload.CopyTo(frame.AsSpan(1));
            return FormatHex(frame);
        }

        return $"(FirstFrame, {udsPayload.Length} UDS bytes — ISO-TP segmented)";
    }

    public static string DescribeUdsService(byte serviceId)
    {
        return serviceId switch
        {
            0x10 => "DiagnosticSessionControl",
            0x22 => "ReadDataByIdentifier",
            0x50 => "DiagnosticSessionControl (+rsp)",
            0x62 => "ReadDataByIdentifier (+rsp)",
            0x7F => "NegativeResponse",
            _ => $"0x{serviceId:X2}"
        };
    }

    public static string FormatDidList(IEnumerable<ushort> dids)
    {
        // Each DID is printed as four hex digits, so 0xF187 and 0x4085 become "0xF187, 0x4085".
        return string.Join(", ", dids.Select(d => $"0x{d:X4}"));
    }
}
