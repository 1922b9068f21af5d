using System;

namespace BMS.Desktop.Core.Can.Uds;

internal static partial class UdsTrace
{
    /// <summary>Bytes as space-separated upper-case hex, e.g. "62 40 8D"; empty input gives "".</summary>
    public static string FormatHex(byte[] data) => FormatHex((ReadOnlySpan<byte>)data);

    public static string FormatHex(ReadOnlySpan<byte> data) => BitConverter.ToString(data.ToArray()).Replace('-', ' ');
}
