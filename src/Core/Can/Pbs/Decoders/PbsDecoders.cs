using BMS.Desktop.Core.Can.Decoders;
using BMS.Desktop.Core.Can.Pbs.Models;

namespace BMS.Desktop.Core.Can.Pbs.Decoders;

/// <summary>
/// Each decoder returns null for a null or short frame instead of throwing. A field's start bit is
/// its most significant bit, so byte 0 is 7 and bytes 2-3 are 23.
/// </summary>
public static class PbsDecoders
{
    private const int FrameLength = 8;

    // ---------- Event Status (system level) ----------
    // Byte 0: message online status. Byte 1: state. Byte 2: operating mode.
    // Byte 3 bits 0-7 and byte 4 bits 0-3: status flags.

    public static PbsEventStatus? DecodeEventStatus(byte[] d)
    {
        if (!Valid(d)) return null;
        // Casting to the enums keeps undefined state or mode numbers as bare values rather than
        // failing.
        return new PbsEventStatus(
            (byte)U(d, 7, 8),
            (PbsBmsState)U(d, 15, 8),
            (PbsOperatingMode)U(d, 23, 8),
            Bit(d, 24), Bit(d, 25), Bit(d, 26), Bit(d, 27),
            Bit(d, 28), Bit(d, 29), Bit(d, 30), Bit(d, 31),
            Bit(d, 32), Bit(d, 33), Bit(d, 34), Bit(d, 35));
    }

    // ---------- Operation Information (system level) ----------
    // Byte 0-1: SOC *0.01 %. Byte 2-3: pack current *0.1 A (+ = charge).
    // Byte 4-5: pack voltage *0.1 V. Byte 6: mode.

    public static PbsOperationInfo? DecodeOperationInfo(byte[] d)
    {
        if (!Valid(d)) return null;
        // Example: raw SOC 5000 gives 50.00 %, raw current 0xFFF6 (-10) gives -1.0 A
        // (discharging), and raw voltage 4000 gives 400.0 V.
        return new PbsOperationInfo(
            SocPercent: U(d, 7, 16) * 0.01,
            PackCurrentA: S(d, 23, 16) * 0.1,
            PackVoltageV: U(d, 39, 16) * 0.1,
            SohPercent: (byte)U(d, 55, 8));
    }

    // ---------- Operation Limits (system level) ----------
    // Byte 0-1: Max Frame Voltage *0.1 V. Byte 2-3: Max Frame Current *0.1 A.
    // Byte 4-5: Max Cell Temperature *0.1 °C. Byte 6-7: Max Operation Number.

    public static PbsOperationLimits? DecodeOperationLimits(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsOperationLimits(
            U(d, 7, 16) * 0.1,
            U(d, 23, 16) * 0.1,
            U(d, 39, 16) * 0.1,
            (ushort)U(d, 55, 16));
    }

    // ---------- Cell Voltage Summary ----------
    // Byte 0-1: Max Cell Voltage mV. Byte 2: index.
    // Byte 3-4: Min Cell Voltage mV. Byte 5: index. Byte 6-7: 16-bit value.

    public static PbsCellVoltageSummary? DecodeCellVoltageSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsCellVoltageSummary(
            (ushort)U(d, 7, 16),
            (byte)U(d, 23, 8),
            (ushort)U(d, 31, 16),
            (byte)U(d, 47, 8),
            (ushort)U(d, 55, 16));
    }

    // ---------- Cell Temperature Summary ----------
    // Byte 0-1: Max Cell Temp *0.1 signed °C. Byte 2: index.
    // Byte 3-4: Min Cell Temp *0.1 signed °C. Byte 5: index. Byte 6-7: *0.1 signed °C.

    public static PbsCellTemperatureSummary? DecodeCellTemperatureSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        // Temperatures are signed, so raw 0xFF06 (-250) gives -25.0 °C.
        return new PbsCellTemperatureSummary(
            S(d, 7, 16) * 0.1,
            (byte)U(d, 23, 8),
            S(d, 31, 16) * 0.1,
            (byte)U(d, 47, 8),
            S(d, 55, 16) * 0.1);
    }

    // ---------- Pack Faults (system level) ----------
    // Bytes 0..4: 19 two-bit fault groups packed MSB-first. Byte 5: Pack Counts.

    // Start bit of each of the 19 two-bit groups (Motorola, MSB first).
    private static readonly int[] PackFaultStartBits =
    {
        7, 5, 3, 1,
        15, 13, 11, 9,
        23, 21, 19, 17,
        31, 29, 27, 25,
        39, 37, 35,
    };

    /// <summary>
    /// This also sizes the aggregate fault arrays. More than 24 groups would push critical bits
    /// into the warning bits at 40, and warnings past bit 63.
    /// </summary>
    public static readonly int FaultCount = PackFaultStartBits.Length;

    public static PbsPackFaults? DecodePackFaults(byte[] d)
    {
        if (!Valid(d)) return null;
        // 19 groups at 2 bits each fill 38 bits, and the last group sits in byte 4 bits 3-2. Each
        // group becomes a fault state from 0 to 3.
        var faults = new PbsFaultState[PackFaultStartBits.Length];
        for (int i = 0; i < faults.Length; i++)
            faults[i] = (PbsFaultState)U(d, PackFaultStartBits[i], 2);
        // Start 47 is the top bit of byte 5, past the fault groups.
        return new PbsPackFaults((byte)U(d, 47, 8), faults);
    }

    // ---------- Cell Voltage & Temperature Info (non-aggregated) ----------
    // Mux index at byte 0, page-chunk number at byte 1, then three 16-bit values
    // (voltages unsigned, temperatures signed *0.1 °C).

    public static PbsCellVoltageBlock? DecodeCellVoltageBlock(byte[] d)
    {
        if (!Valid(d)) return null;
        // Each frame carries only three cells, and bytes 0 and 1 say which mux and chunk they
        // belong to.
        return new PbsCellVoltageBlock(
            (byte)U(d, 7, 8),
            (byte)U(d, 15, 8),
            new[] { (ushort)U(d, 23, 16), (ushort)U(d, 39, 16), (ushort)U(d, 55, 16) });
    }

    public static PbsCellTemperatureBlock? DecodeCellTemperatureBlock(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsCellTemperatureBlock(
            (byte)U(d, 7, 8),
            (byte)U(d, 15, 8),
            new[]
            {
                S(d, 23, 16) * 0.1,
                S(d, 39, 16) * 0.1,
                S(d, 55, 16) * 0.1,
            });
    }

    // ---------- Slave Presence (system level) ----------
    // Byte 0-7: 64 bitmap bits, slave i<64 -> byte i/8 bit (i%8). 1 = present.

    public static PbsSlavePresence? DecodeSlavePresence(byte[] d)
    {
        if (!Valid(d)) return null;
        // Result bit i set means slave i is not present (comms lost).
        ulong bits = 0;
        for (int i = 0; i < 64; i++)
        {
            if (!Bit(d, i)) bits |= 1UL << i;
        }
        return new PbsSlavePresence(bits);
    }

    // ---------- Slave Serial Number (system level, not aggregated) ----------
    // Bytes 0-7: 64-bit serial.

    public static ulong? DecodeSerialNumber(byte[] d)
    {
        if (!Valid(d)) return null;
        ulong serial = 0;
        for (int i = 0; i < FrameLength; i++)
            serial = (serial << 8) | d[i];
        return serial;
    }

    // ---------- Aggregate Status (aggregate) ----------
    // Byte 0: message online status. Byte 1: status. Byte 2: state.
    // Byte 3 bits 0-4: status flags. Byte 4-5: *0.1 value. Byte 6: SOH %.

    public static PbsAggregateStatus? DecodeAggregateStatus(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateStatus(
            (byte)U(d, 7, 8),
            (byte)U(d, 15, 8),
            (byte)U(d, 23, 8),
            Bit(d, 24), Bit(d, 25), Bit(d, 26), Bit(d, 27), Bit(d, 28),
            U(d, 39, 16) * 0.1,
            (byte)U(d, 55, 8));
    }

    // ---------- Operation Information (aggregate) ----------
    // Byte 0-1: total voltage *0.01 V. Byte 2-3: aggregate current *0.1 A. Byte 4-5: available
    // capacity *0.1 Ah.

    public static PbsAggregateOperationInfo? DecodeAggregateOperationInfo(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateOperationInfo(
            U(d, 7, 16) * 0.01,
            S(d, 23, 16) * 0.1,
            U(d, 39, 16) * 0.1);
    }

    // ---------- Operation Limits (aggregate) ----------

    public static PbsAggregateLimits? DecodeAggregateLimits(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateLimits(
            U(d, 7, 16) * 0.1,
            U(d, 23, 16) * 0.1);
    }

    // ---------- Cell Voltage Summary (aggregate) ----------

    public static PbsAggregateCellVoltageSummary? DecodeAggregateCellVoltageSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        // The fields are bytes 0-1, 2, 3, 4-5, 6 and 7, and start 63 reads the last byte.
        return new PbsAggregateCellVoltageSummary(
            (ushort)U(d, 7, 16),
            (byte)U(d, 23, 8),
            (byte)U(d, 31, 8),
            (ushort)U(d, 39, 16),
            (byte)U(d, 55, 8),
            (byte)U(d, 63, 8));
    }

    // ---------- Cell Temperature Summary (aggregate) ----------

    public static PbsAggregateCellTempSummary? DecodeAggregateCellTempSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateCellTempSummary(
            S(d, 7, 16) * 0.1,
            (byte)U(d, 23, 8),
            S(d, 31, 16) * 0.1,
            (byte)U(d, 47, 8));
    }

    // ---------- Aggregate Faults (aggregate) ----------
    // Byte 0 and byte 1: whole-byte values. One critical bit per fault group from
    // bit 16, one warning bit per fault group from bit 40, in the same group order
    // as the Pack Faults message.

    private const int AggregateErrorBaseBit = 16;
    private const int AggregateWarningBaseBit = 40;

    public static PbsAggregateFaults? DecodeAggregateFaults(byte[] d)
    {
        if (!Valid(d)) return null;
        // Both arrays match the Pack Faults group count, so index i names the same group in both
        // messages.
        var errors = new bool[PackFaultStartBits.Length];
        var warnings = new bool[PackFaultStartBits.Length];
        for (int i = 0; i < errors.Length; i++)
        {
            // Errors use bits 16-34 (from byte 2) and warnings use bits 40-58 (from byte 5).
            errors[i] = Bit(d, AggregateErrorBaseBit + i);
            warnings[i] = Bit(d, AggregateWarningBaseBit + i);
        }
        return new PbsAggregateFaults((byte)U(d, 7, 8), (byte)U(d, 15, 8), errors, warnings);
    }

    /// <summary>
    /// Longer frames pass, and only the first eight bytes are decoded.
    /// </summary>
    private static bool Valid(byte[] d) => d != null && d.Length >= FrameLength;

    private static long U(byte[] d, int start, int len)
        => CanBitExtractor.Unsigned(d, start, len);

    private static long S(byte[] d, int start, int len)
        => CanBitExtractor.Signed(d, start, len);

    /// <summary>
    /// Bit numbers here are absolute: bit n is byte n/8, bit n%8. This differs from the start bits
    /// given to U and S, which name a field's top bit.
    /// </summary>
    private static bool Bit(byte[] d, int bit)
        => CanBitExtractor.Motorola(d, bit, 1) != 0;
}
