/*
 * Pairs each supported PCAN baud code with a display label for selection lists, ordered from
 * slowest to fastest.
 */
using System.Collections.Generic;
using System.Linq;

namespace BMS.Desktop.Core.Can;

/// <summary>
/// PCAN-Basic baud rate codes for <see cref="PcanApi.CAN_Initialize"/> BTR0BTR1.
/// </summary>
public sealed class PcanBaudRateOption
{
    public required ushort Code { get; init; }
    public required string Label { get; init; }

    public override string ToString() => Label;

    /// <summary>
    /// A code not in All falls back to four-digit hex, e.g. 0x002F gives "0x002F".
    /// </summary>
    public static string LabelFor(ushort code) =>
        All.FirstOrDefault(b => b.Code == code)?.Label ?? $"0x{code:X4}";

    public static IReadOnlyList<PcanBaudRateOption> All { get; } =
    [
        new() { Code = PcanApi.PCAN_BAUD_125K, Label = "125 kbit/s" },
        new() { Code = PcanApi.PCAN_BAUD_250K, Label = "250 kbit/s" },
        new() { Code = PcanApi.PCAN_BAUD_500K, Label = "500 kbit/s" },
        new() { Code = PcanApi.PCAN_BAUD_800K, Label = "800 kbit/s" },
        new() { Code = PcanApi.PCAN_BAUD_1M, Label = "1 Mbit/s" }
    ];
}
