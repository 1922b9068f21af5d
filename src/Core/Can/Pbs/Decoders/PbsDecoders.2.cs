/*
 * Turns raw 8-byte CAN payloads into typed PBS records, one public decoder per frame type. Every
 * decoder first runs the same length check and returns null on a short or null payload; otherwise
 * it pulls fields at fixed start bits and lengths through the private extraction helpers at the
 * bottom. Raw integers are multiplied by per-field factors or cast to narrower types before being
 * passed to the model constructors. The fault decoders also share one table, so the pack fault
 * count also sets the size of the aggregate error and warning arrays.
 */
using BMS.Desktop.Core.Can.Decoders;
using BMS.Desktop.Core.Can.Pbs.Models;

namespace BMS.Desktop.Core.Can.Pbs.Decoders;

// Расшифровка CAN-кадров (по CAN_____V1.4.1.pdf).
public static class PbsDecoders
{
    /// <summary>
    /// Minimum payload size in bytes: Valid rejects anything shorter, and DecodeSerialNumber reads
    /// exactly this many bytes.
    /// </summary>
    private const int FrameLength = 8;
    /// <summary>
    /// Bit index of the first aggregate error flag in 0x220; with 19 flags, errors occupy bits 16
    /// to 34.
    /// </summary>
    private const int AggregateErrorBaseBit = 16;
    /// <summary>
    /// Bit index of the first aggregate warning flag; with 19 flags, warnings occupy bits 40 to 58,
    /// so they never overlap the error range.
    /// </summary>
    private const int AggregateWarningBaseBit = 40;

    // 6.2.1 0x201 Operation status
    public static PbsEventStatus? DecodeEventStatus(byte[] d)
    {
        // Payloads longer than eight bytes pass the check; only the bit positions named below are
        // read.
        if (!Valid(d)) return null;
        return new PbsEventStatus(
            SoC: (byte)U(d, 7, 8),
            BmsState: (PbsBmsState)U(d, 15, 8),
            Mode: (PbsOperatingMode)U(d, 23, 8),
            ChargeMosOn: Bit(d, 24), DischargeMosOn: Bit(d, 25),
            MosProtect: Bit(d, 26), StationaryWork: Bit(d, 27),
            DsgWork: Bit(d, 28), ChgWork: Bit(d, 29),
            JumpToBoot: Bit(d, 30), OtaRequested: Bit(d, 31),
            EnableDsg: Bit(d, 32), EnableChg: Bit(d, 33),
            Heating: Bit(d, 34), BmsFault: Bit(d, 35));
    }

    // 6.2.2 0x202 Operation info. Factor: current 0.01, soh 0.1, soe 0.1.
    public static PbsOperationInfo? DecodeOperationInfo(byte[] d)
    {
        if (!Valid(d)) return null;
        // Current is read signed here, so discharge comes out negative. SoH is signed.
        // Example: raw 1234 becomes 12.34 A.
        return new PbsOperationInfo(
            CurrentA: S(d, 7, 16) * 0.01,
            SohPercent: S(d, 23, 16) * 0.1,
            SoeKwh: U(d, 39, 16) * 0.1,
            EquilibriumState: (byte)U(d, 55, 8));
    }

    // 6.2.3 0x203 Operation limits.
    public static PbsOperationLimits? DecodeOperationLimits(byte[] d)
    {
        if (!Valid(d)) return null;
        // Three limits are scaled by 0.1, for example raw 2500 gives 250.0, but the minimum run
        // voltage is passed unscaled as a raw 16-bit value.
        return new PbsOperationLimits(
            MaxDischargeCurrentA: U(d, 7, 16) * 0.1,
            MaxChargeCurrentA: U(d, 23, 16) * 0.1,
            MaxVoltageV: U(d, 39, 16) * 0.1,
            MinToRunVoltageV: (ushort)U(d, 55, 16));
    }

    // 6.2.5 0x205 Cell voltage summary (Motorola-последовательные start bits).
    public static PbsCellVoltageSummary? DecodeCellVoltageSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        // Each 8-bit field is cast to byte and each 16-bit field to ushort, so these casts do not
        // truncate extracted values.
        return new PbsCellVoltageSummary(
            MaxMilliV: (ushort)U(d, 7, 16), MaxSlaveIndex: (byte)U(d, 23, 8),
            MinMilliV: (ushort)U(d, 31, 16), MinSlaveIndex: (byte)U(d, 47, 8),
            DifferenceMilliV: (ushort)U(d, 55, 16));
    }

    // 6.2.6 0x206 Cell temperature summary.
    public static PbsCellTemperatureSummary? DecodeCellTemperatureSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        // Temperatures, including the difference, are read signed so values below zero survive;
        // raw -55 becomes -5.5.
        return new PbsCellTemperatureSummary(
            MaxC: S(d, 7, 16) * 0.1, MaxSlaveIndex: (byte)U(d, 23, 8),
            MinC: S(d, 31, 16) * 0.1, MinSlaveIndex: (byte)U(d, 47, 8),
            DifferenceC: S(d, 55, 16) * 0.1);
    }

    // Порядок 2-битных статусов неисправностей 0x207 (start bit 7,5,...,35).
    private static readonly int[] PackFaultStartBits =
    {
        7, 5, 3, 1, 15, 13, 11, 9, 23, 21, 19, 17, 31, 29, 27, 25, 39, 37, 35
    };
    /// <summary>
    /// Public count of 2-bit pack fault statuses, derived from the start-bit table so the two
    /// cannot drift apart.
    /// </summary>
    public static readonly int FaultCount = PackFaultStartBits.Length; // 19

    // 6.2.7 0x207 Pack fault info.
    public static PbsPackFaults? DecodePackFaults(byte[] d)
    {
        if (!Valid(d)) return null;
        // Status i comes from start bit PackFaultStartBits[i], so array order follows the table,
        // not ascending bit order.
        var statuses = new PbsFaultState[PackFaultStartBits.Length];
        for (int i = 0; i < statuses.Length; i++)
            statuses[i] = (PbsFaultState)U(d, PackFaultStartBits[i], 2);
        // The 8-bit field at start bit 47 is passed as the first constructor argument, separate
        // from the 19 statuses.
        return new PbsPackFaults((byte)U(d, 47, 8), statuses);
    }

    // 6.2.8 0x20D Cell voltage board N.
    public static PbsCellVoltageBlock? DecodeCellVoltageBlock(byte[] d)
    {
        if (!Valid(d)) return null;
        // The slave index also fixes the first cell number, since each board frame carries three
        // cells.
        byte index = (byte)U(d, 15, 8);
        // FirstCell is computed in int; slave index 2 gives 2 * 3 + 1 = 7, so the three values
        // belong to cells 7, 8 and 9.
        return new PbsCellVoltageBlock(
            BmsIndex: (byte)U(d, 7, 8), SlaveIndex: index, FirstCell: index * 3 + 1,
            MilliV: new[] { (ushort)U(d, 23, 16), (ushort)U(d, 39, 16), (ushort)U(d, 55, 16) });
    }

    // 6.2.9 0x20E Cell temperature board N.
    public static PbsCellTemperatureBlock? DecodeCellTemperatureBlock(byte[] d)
    {
        if (!Valid(d)) return null;
        byte index = (byte)U(d, 15, 8);
        return new PbsCellTemperatureBlock(
            BmsIndex: (byte)U(d, 7, 8), SlaveIndex: index, FirstCell: index * 3 + 1,
            C: new[] { S(d, 23, 16) * 0.1, S(d, 39, 16) * 0.1, S(d, 55, 16) * 0.1 });
    }

    // 6.2.11 0x211 Online/offline process. bit N = слейв N+1 online.
    public static PbsSlavePresence? DecodeSlavePresence(byte[] d)
    {
        if (!Valid(d)) return null;
        ulong mask = 0;
        // Each of the 64 bits is tested one at a time through Bit, and a set bit i becomes bit i
        // of the mask.
        for (int i = 0; i < 64; i++)
            if (Bit(d, i)) mask |= 1UL << i;
        return new PbsSlavePresence(mask);
    }

    // 6.2.12 0x212 Serial NO. (байт 0 — старший).
    public static ulong? DecodeSerialNumber(byte[] d)
    {
        // A valid frame always yields a number; an all-zero payload gives 0, not null.
        if (!Valid(d)) return null;
        ulong serial = 0;
        // Each step shifts the previous bytes up by eight, so after eight passes byte 0 holds bits
        // 56 to 63; payload 00 00 00 00 00 00 01 02 gives 0x0102.
        for (int i = 0; i < FrameLength; i++) serial = (serial << 8) | d[i];
        return serial;
    }

    // 6.2.13 0x213 Общий статус агрегата BMU.
    public static PbsAggregateStatus? DecodeAggregateStatus(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateStatus(
            SocPercent: (byte)U(d, 7, 8),
            AggregateState: (byte)U(d, 15, 8),
            MinCellSoc: (byte)U(d, 23, 8),
            AppReady: Bit(d, 24), AppBusy: Bit(d, 25),
            SystemError: Bit(d, 26), SystemWarning: Bit(d, 27), Heat: Bit(d, 28),
            Soh: U(d, 39, 16) * 0.1, EquilibriumState: (byte)U(d, 55, 8));
    }

    // 6.2.15 0x215 Общая операционная информация агрегата.
    public static PbsAggregateOperationInfo? DecodeAggregateOperationInfo(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateOperationInfo(
            TotalVoltageV: U(d, 7, 16) * 0.01,
            TotalCurrentA: S(d, 23, 16) * 0.1,
            RemainingElectricityAh: U(d, 39, 16) * 0.1);
    }

    // 6.2.16 0x216 Ограничения работы агрегата.
    public static PbsAggregateLimits? DecodeAggregateLimits(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateLimits(
            MaxChargeCurrentA: U(d, 7, 16) * 0.1,
            MaxDischargeCurrentA: U(d, 23, 16) * 0.1);
    }

    // 6.2.17 0x217 Сводка напряжений ячеек агрегата.
    public static PbsAggregateCellVoltageSummary? DecodeAggregateCellVoltageSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateCellVoltageSummary(
            MaxMilliV: (ushort)U(d, 7, 16),
            MaxBmsIndex: (byte)U(d, 23, 8),
            MaxSlaveIndex: (byte)U(d, 31, 8),
            MinMilliV: (ushort)U(d, 39, 16),
            MinBmsIndex: (byte)U(d, 55, 8),
            MinSlaveIndex: (byte)U(d, 63, 8));
    }

    // 6.2.19 0x219 Сводка температур ячеек агрегата.
    public static PbsAggregateCellTempSummary? DecodeAggregateCellTempSummary(byte[] d)
    {
        if (!Valid(d)) return null;
        return new PbsAggregateCellTempSummary(
            MaxC: S(d, 7, 16) * 0.1, MaxSlaveIndex: (byte)U(d, 23, 8),
            MinC: S(d, 31, 16) * 0.1, MinSlaveIndex: (byte)U(d, 47, 8));
    }

    // 6.2.20 0x220 Бит-маска ошибок и предупреждений агрегата.
    public static PbsAggregateFaults? DecodeAggregateFaults(byte[] d)
    {
        if (!Valid(d)) return null;
        // Both arrays take their length from the pack fault table, so they hold 19 flags each.
        var errors = new bool[PackFaultStartBits.Length];
        var warnings = new bool[PackFaultStartBits.Length];
        for (int i = 0; i < errors.Length; i++)
        {
            // Error and warning i share the same index i, offset from their separate base bits.
            errors[i] = Bit(d, AggregateErrorBaseBit + i);
            warnings[i] = Bit(d, AggregateWarningBaseBit + i);
        }
        return new PbsAggregateFaults(
            MaxLevel: (byte)U(d, 7, 8), ComprehensiveLevel: (byte)U(d, 15, 8),
            Errors: errors, Warnings: warnings);
    }

    /// <summary>
    /// Null or short input is the only failure path; every public decoder returns null in that
    /// case.
    /// </summary>
    private static bool Valid(byte[] d) => d != null && d.Length >= FrameLength;
    /// <summary>
    /// Returns a long, so scaled fields such as raw * 0.1 become double without an explicit cast.
    /// </summary>
    private static long U(byte[] d, int start, int len) => CanBitExtractor.Unsigned(d, start, len);
    private static long S(byte[] d, int start, int len) => CanBitExtractor.Signed(d, start, len);
    /// <summary>
    /// A single bit read with length one; any nonzero result counts as set.
    /// </summary>
    private static bool Bit(byte[] d, int bit) => CanBitExtractor.Motorola(d, bit, 1) != 0;
}
