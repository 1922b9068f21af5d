/*
 * Turns one 8-byte Debug payload into a BmsDebugData record. Byte 0 is read as the mux ID, and
 * that mux's fields are then pulled with CanBitExtractor.Intel, so every multi-byte field is
 * little-endian. Decode starts from a record holding only MuxId, and each case copies it with the
 * fields its mux carries, so a result has values only for the fields of one mux. A payload that is
 * null, shorter than 8 bytes or carries a mux above 31 gives null, with a warning when a logger is
 * passed.
 */
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
using static BMS.Desktop.Core.Can.Decoders.CanBitExtractor;
namespace BMS.Desktop.Core.Can.Decoders;
/// <summary>
/// Decode-only helper for the 32 Debug (0x1888FF55 / Mux 0..31) frames.
///
/// Conventions:
/// - Every subfield uses the Intel / Vector-Little byte order: LSB at
///   lowest bit of lowest byte (see <see cref="CanBitExtractor.Intel"/>).
/// - Unknown or missing mux IDs return null. Caller should log and continue.
/// </summary>
public static class BmsDebugDecoder
{
    /// <summary>
    /// Every case reads at most bit 63, which is in byte 7. Intel indexes the array with no bounds
    /// check of its own, so this minimum is what keeps every read in range.
    /// </summary>
    private const int MinLength = 8;

    /// <summary>
    /// Decode one 8-byte Debug (0x1888FF55) payload into its BmsDebugData.
    /// Returns null if <paramref name="data"/> is null, shorter than 8
    /// bytes, or its mux byte (Byte 0) does not match any of the 32
    /// known mux IDs (0..31).
    /// </summary>
    public static BmsDebugData? Decode(byte[] data, ILogger? logger = null)
    {
        // Bytes past the eighth are accepted and ignored; only shorter payloads are rejected.
        if (data == null || data.Length < MinLength)
        {
            logger?.LogWarning(
                "BmsDebugDecoder: invalid frame length {Len} (expected {Min})",
                data?.Length ?? -1, MinLength);
            return null;
        }

        // Fields start at bit 8, so the mux byte is never part of any field.
        byte mux = data[0];
        // The record is built once with just MuxId. Each case below uses a with-expression that
        // copies it and sets only that mux's fields, leaving the rest as new() made them.
        BmsDebugData r = new() { MuxId = mux };

        switch (mux)
        {
            // ---------------- Mux 0 ----------------
            case 0:
                // Mux 0 packs seven one-byte counts into bytes 1 to 7; for example, Intel(data, 8,
                // 8) is exactly data[1].
                r = r with
                {
                    PackNum = (byte)Intel(data, 8, 8),
                    NoTasks = (byte)Intel(data, 16, 8),
                    NoUarts = (byte)Intel(data, 24, 8),
                    NoSpis = (byte)Intel(data, 32, 8),
                    NoCans = (byte)Intel(data, 40, 8),
                    NoI2cs = (byte)Intel(data, 48, 8),
                    NoAfes = (byte)Intel(data, 56, 8),
                };
                break;

            // ---------------- Mux 1 - 4 (task durations) ----------------
            case 1:
                // Three-field muxes read 16-bit little-endian values from byte pairs 1-2, 3-4 and
                // 5-6, and byte 7 is not read. For data[1]=0x34 and data[2]=0x12, Intel(data, 8,
                // 16) gives 0x1234 = 4660.
                r = r with
                {
                    TaskDur00 = (ushort)Intel(data, 8, 16),
                    TaskDur01 = (ushort)Intel(data, 24, 16),
                    TaskDur02 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 2:
                r = r with
                {
                    TaskDur03 = (ushort)Intel(data, 8, 16),
                    TaskDur04 = (ushort)Intel(data, 24, 16),
                    TaskDur05 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 3:
                r = r with
                {
                    TaskDur06 = (ushort)Intel(data, 8, 16),
                    TaskDur07 = (ushort)Intel(data, 24, 16),
                    TaskDur08 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 4:
                // Mux 4 carries only the tenth duration, in bytes 1-2; bytes 3 to 7 are ignored.
                r = r with { TaskDur09 = (ushort)Intel(data, 8, 16) };
                break;

            // ---------------- Mux 5 - 8 (task errors) ----------------
            case 5:
                r = r with
                {
                    TaskErr00 = (ushort)Intel(data, 8, 16),
                    TaskErr01 = (ushort)Intel(data, 24, 16),
                    TaskErr02 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 6:
                r = r with
                {
                    TaskErr03 = (ushort)Intel(data, 8, 16),
                    TaskErr04 = (ushort)Intel(data, 24, 16),
                    TaskErr05 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 7:
                r = r with
                {
                    TaskErr06 = (ushort)Intel(data, 8, 16),
                    TaskErr07 = (ushort)Intel(data, 24, 16),
                    TaskErr08 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 8:
                // As with mux 4, only bytes 1-2 are read, completing the ten error counters spread
                // over muxes 5 to 8.
                r = r with { TaskErr09 = (ushort)Intel(data, 8, 16) };
                break;

            // ---------------- Mux 9 - 12 (driver failure counts) ----------------
            case 9:
                // Counters of one kind run across mux boundaries here. For example, SpiFail00 sits
                // in mux 9 and SpiFail01 in mux 10, so both values need two different frames.
                r = r with
                {
                    UartFail00 = (ushort)Intel(data, 8, 16),
                    UartFail01 = (ushort)Intel(data, 24, 16),
                    SpiFail00 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 10:
                r = r with
                {
                    SpiFail01 = (ushort)Intel(data, 8, 16),
                    CanRx00 = (ushort)Intel(data, 24, 16),
                    CanRx01 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 11:
                r = r with
                {
                    CanRx02 = (ushort)Intel(data, 8, 16),
                    CanFail00 = (ushort)Intel(data, 24, 16),
                    CanFail01 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 12:
                r = r with
                {
                    CanFail02 = (ushort)Intel(data, 8, 16),
                    I2cFail00 = (ushort)Intel(data, 24, 16),
                    I2cFail01 = (ushort)Intel(data, 40, 16),
                };
                break;

            // ---------------- Mux 13 - 15 (BMS-side counters) ----------------
            case 13:
                r = r with
                {
                    IsolFailCnt = (ushort)Intel(data, 8, 16),
                    CanUdsReqCnt = (ushort)Intel(data, 24, 16),
                    ContactorFailCnt = (ushort)Intel(data, 40, 16),
                };
                break;
            case 14:
                r = r with
                {
                    RtcFailCnt = (ushort)Intel(data, 8, 16),
                    EepromFailCnt = (ushort)Intel(data, 24, 16),
                    SbcFailCnt = (ushort)Intel(data, 40, 16),
                };
                break;
            case 15:
                r = r with
                {
                    LoadSwFailCnt = (ushort)Intel(data, 8, 16),
                    ExtFlashFailCnt = (ushort)Intel(data, 24, 16),
                    Fail665Cnt = (ushort)Intel(data, 40, 16),
                };
                break;

            // ---------------- Mux 16 - 17 (AFE failure counts) ----------------
            case 16:
                r = r with
                {
                    AfeFail00 = (ushort)Intel(data, 8, 16),
                    AfeFail01 = (ushort)Intel(data, 24, 16),
                    AfeFail02 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 17:
                // Only bytes 1-2 are read, for the last AFE counter.
                r = r with { AfeFail03 = (ushort)Intel(data, 8, 16) };
                break;

            // ---------------- Mux 18 - 21 (pack state) ----------------
            case 18:
                // Mux 18 mixes widths: byte 1 is an 8-bit field, then three 16-bit fields fill
                // bytes 2-3, 4-5 and 6-7, so this mux uses all eight bytes.
                r = r with
                {
                    ContactorState = (byte)Intel(data, 8, 8),
                    XbbReqCnt = (ushort)Intel(data, 16, 16),
                    ChargerTrigCnt = (ushort)Intel(data, 32, 16),
                    DischargeTrigCnt = (ushort)Intel(data, 48, 16),
                };
                break;
            case 19:
                // One byte at bit 8, then two 16-bit fields in bytes 2-3 and 4-5; bytes 6 and 7
                // are not read.
                r = r with
                {
                    NoCmus = (byte)Intel(data, 8, 8),
                    CmuAlert00 = (ushort)Intel(data, 16, 16),
                    CmuAlert01 = (ushort)Intel(data, 32, 16),
                };
                break;
            case 20:
                r = r with
                {
                    CmuAlert02 = (ushort)Intel(data, 8, 16),
                    CmuAlert03 = (ushort)Intel(data, 24, 16),
                    CmuAlert04 = (ushort)Intel(data, 40, 16),
                };
                break;
            case 21:
                r = r with
                {
                    CmuAlert05 = (ushort)Intel(data, 8, 16),
                    CmuAlert06 = (ushort)Intel(data, 24, 16),
                    CmuAlert07 = (ushort)Intel(data, 40, 16),
                };
                break;

            // ---------------- Mux 22 - 25 (MCU reset stats) ----------------
            case 22:
                // Lo and Hi halves are returned as separate ushorts, and nothing here joins them.
                // McuRstRawLo and McuRstRawHi share this frame. McuRstTsLo (mux 24) and McuRstTsHi
                // (mux 25) arrive in different frames, so a full timestamp needs results from
                // both.
                r = r with
                {
                    McuRstRawLo = (ushort)Intel(data, 8, 16),
                    McuRstRawHi = (ushort)Intel(data, 24, 16),
                    McuRstTotalCnt = (ushort)Intel(data, 40, 16),
                };
                break;
            case 23:
                r = r with
                {
                    McuPorCnt = (ushort)Intel(data, 8, 16),
                    McuExtpinCnt = (ushort)Intel(data, 24, 16),
                    McuWdtCnt = (ushort)Intel(data, 40, 16),
                };
                break;
            case 24:
                r = r with
                {
                    McuMultiRstCnt = (ushort)Intel(data, 8, 16),
                    McuUndefCnt = (ushort)Intel(data, 24, 16),
                    McuRstTsLo = (ushort)Intel(data, 40, 16),
                };
                break;
            case 25:
                r = r with { McuRstTsHi = (ushort)Intel(data, 8, 16) };
                break;

            // ---------------- Mux 26 - 30 (SOC / ISOL / VB / HV-load / BATT-ADC) ----------------
            case 26:
                // Three single-byte fields sit in bytes 1 to 3, then 16-bit values in bytes 4-5
                // and 6-7.
                r = r with
                {
                    SocCalibStatus = (byte)Intel(data, 8, 8),
                    TrueSoc = (byte)Intel(data, 16, 8),
                    OcvSoc = (byte)Intel(data, 24, 8),
                    CmuReinitCnt = (ushort)Intel(data, 32, 16),
                    ErrRetryCnt = (ushort)Intel(data, 48, 16),
                };
                break;
            case 27:
                // IsolRes keeps both halves in this mux, but HvSenseLo is here while HvSenseHi is
                // in mux 28. Likewise, NtcBetaLo (mux 29) pairs with NtcBetaHi (mux 30), so those
                // values need two decoded frames.
                r = r with
                {
                    IsolResLo = (ushort)Intel(data, 8, 16),
                    IsolResHi = (ushort)Intel(data, 24, 16),
                    HvSenseLo = (ushort)Intel(data, 40, 16),
                };
                break;
            case 28:
                r = r with
                {
                    HvSenseHi = (ushort)Intel(data, 8, 16),
                    LoadSenseLo = (ushort)Intel(data, 24, 16),
                    LoadSenseHi = (ushort)Intel(data, 40, 16),
                };
                break;
            case 29:
                r = r with
                {
                    BattSenseLo = (ushort)Intel(data, 8, 16),
                    BattSenseHi = (ushort)Intel(data, 24, 16),
                    NtcBetaLo = (ushort)Intel(data, 40, 16),
                };
                break;
            case 30:
                r = r with
                {
                    NtcBetaHi = (ushort)Intel(data, 8, 16),
                    ShuntValLo = (ushort)Intel(data, 24, 16),
                    ShuntValHi = (ushort)Intel(data, 40, 16),
                };
                break;

            // ---------------- Mux 31 (fuse + sys functions) ----------------
            case 31:
                // The last known mux reads just bytes 1 and 2, as one-byte fields.
                r = r with
                {
                    PyroFuseGpio = (byte)Intel(data, 8, 8),
                    SysFuncStatus = (byte)Intel(data, 16, 8),
                };
                break;

            default:
                // Any mux from 32 to 255 lands here; the record built so far is dropped and null
                // is returned.
                logger?.LogWarning("BmsDebugDecoder: unknown mux ID 0x{MuxId:X2}", mux);
                return null;
        }

        // Success is logged only at Trace level, so per-frame decoding stays quiet unless that
        // level is enabled.
        logger?.LogTrace("BmsDebugDecoder: decoded mux 0x{MuxId:X2}", mux);
        return r;
    }
}
