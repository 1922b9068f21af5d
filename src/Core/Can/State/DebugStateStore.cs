/*
 * Keeps the latest decoded value of every BMS debug field and hands out consistent copies of them.
 * Apply merges one partly filled BmsDebugData into private fields, writing only the fields that
 * carry a value, so fields from different messages build up over time. GetSnapshot reads
 * everything under the same lock and builds a DebugStateSnapshot. Its arrays are trimmed or padded
 * to the reported counts, and paired 16-bit halves are joined into 32-bit values. Apply and
 * GetSnapshot can be called in any order from any thread. Before any counts arrive, every snapshot
 * array is empty and every scalar is zero.
 */
using System;
using System.Linq;
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.State
{
    /// <summary>
    /// Thread-safe store for decoded debug message fields from the BMS CAN bus.
    /// Each property holds the most recent successfully decoded value.
    /// Only non-null fields in an incoming BmsDebugData are applied, so a partially
    /// decoded message (e.g. only the fields present in that message ID) never
    /// overwrites previously known values with null.
    /// </summary>
    public sealed class DebugStateStore
    {
        private readonly ILogger<DebugStateStore> _logger;

        // Synchronisation
        private readonly object _lock = new object();

        // Section — Counts and Configuration
        private byte _packNum;
        /// <summary>
        /// The _no* counts decide how many entries GetSnapshot exposes from each fixed-size array
        /// below. They start at 0, so until a message carrying a count has been applied, the
        /// matching snapshot array has length 0.
        /// </summary>
        private byte _noTasks;
        private byte _noUarts;
        private byte _noSpis;
        private byte _noCans;
        private byte _noI2cs;
        private byte _noAfes;
        private byte _noCmus;

        // Section — Task monitors
        private readonly ushort[] _taskDurations = new ushort[10];
        /// <summary>
        /// The backing arrays have fixed capacities: 10 tasks, 2 UARTs, 2 SPIs, 3 CANs, 2 I2Cs, 4
        /// AFEs and 8 CMUs. These match the numbered fields Apply reads, and a reported count
        /// larger than a capacity never grows them.
        /// </summary>
        private readonly ushort[] _taskErrors    = new ushort[10];

        // Section — Communication faults
        private readonly ushort[] _uartFails = new ushort[2];
        private readonly ushort[] _spiFails  = new ushort[2];
        /// <summary>
        /// _canRx and _canFails both belong to the CAN count. GetSnapshot sizes both of their
        /// outputs from _noCans.
        /// </summary>
        private readonly ushort[] _canRx     = new ushort[3];
        private readonly ushort[] _canFails  = new ushort[3];
        private readonly ushort[] _i2cFails  = new ushort[2];

        // Section — Event counters
        private ushort _isolFailCnt;
        private ushort _canUdsReqCnt;
        private ushort _contactorFailCnt;
        private ushort _rtcFailCnt;
        private ushort _eepromFailCnt;
        private ushort _sbcFailCnt;
        private ushort _loadSwFailCnt;
        private ushort _extFlashFailCnt;
        private ushort _fail665Cnt;

        // AFE failures
        private readonly ushort[] _afeFails = new ushort[4];

        // Contactor and trigger
        private byte   _contactorState;
        private ushort _xbbReqCnt;
        private ushort _chargerTrigCnt;
        private ushort _dischargeTrigCnt;

        // CMU alerts
        private readonly ushort[] _cmuAlerts = new ushort[8];

        // MCU Reset Tracker
        private ushort _mcuRstRawLo;
        /// <summary>
        /// Values split into Lo and Hi 16-bit halves are stored separately and only joined into one
        /// uint in GetSnapshot. Apply can therefore update each half whenever data carries it,
        /// independently of the other half.
        /// </summary>
        private ushort _mcuRstRawHi;
        private ushort _mcuRstTotalCnt;
        private ushort _mcuPorCnt;
        private ushort _mcuExtpinCnt;
        private ushort _mcuWdtCnt;
        private ushort _mcuMultiRstCnt;
        private ushort _mcuUndefCnt;
        private ushort _mcuRstTsLo;
        private ushort _mcuRstTsHi;

        // SOC and CMU Engine
        private byte   _socCalibStatus;
        /// <summary>
        /// These single-byte values are copied into the snapshot unchanged, with no scaling or
        /// range check.
        /// </summary>
        private byte   _trueSoc;
        private byte   _ocvSoc;
        private ushort _cmuReinitCnt;
        private ushort _errRetryCnt;

        // Hardware sense values
        private ushort _isolResLo;
        private ushort _isolResHi;
        private ushort _hvSenseLo;
        private ushort _hvSenseHi;
        private ushort _loadSenseLo;
        private ushort _loadSenseHi;
        private ushort _battSenseLo;
        private ushort _battSenseHi;

        // NTC Beta and Shunt Val
        private ushort _ntcBetaLo;
        private ushort _ntcBetaHi;
        private ushort _shuntValLo;
        private ushort _shuntValHi;

        // System flags
        private byte _pyroFuseGpio;
        private byte _sysFuncStatus;

        /// <summary>UTC timestamp of the most recent Apply() call.</summary>
        public DateTime LastUpdated { get; private set; }

        /// <summary>
        /// The logger is optional and the null-forgiving operator only silences the nullable
        /// warning. Every use goes through ?., so a store built without a logger simply writes no
        /// trace output.
        /// </summary>
        public DebugStateStore(ILogger<DebugStateStore>? logger = null)
        {
            _logger = logger!;
        }

        /// <summary>
        /// Apply a partially decoded debug data to the store.
        /// Only fields that are non-null in the data parameter are updated.
        /// </summary>
        public void Apply(BmsDebugData data)
        {
            // One lock covers every field write and the LastUpdated stamp. GetSnapshot takes the
            // same lock, so it never sees a message that is only partly applied.
            lock (_lock)
            {
                // Every line below follows the same rule: a null in data leaves the stored value
                // alone, so the latest non-null value wins for each field. For example, a message
                // carrying only TaskDur03 = 120 changes _taskDurations[3] and nothing else.
                if (data.PackNum.HasValue) _packNum = data.PackNum.Value;
                if (data.NoTasks.HasValue) _noTasks = data.NoTasks.Value;
                if (data.NoUarts.HasValue) _noUarts = data.NoUarts.Value;
                if (data.NoSpis.HasValue) _noSpis = data.NoSpis.Value;
                if (data.NoCans.HasValue) _noCans = data.NoCans.Value;
                if (data.NoI2cs.HasValue) _noI2cs = data.NoI2cs.Value;
                // Counts can arrive before or after the array values they govern. Array values are
                // stored whatever the current count is, so nothing is lost if a count comes later.
                if (data.NoAfes.HasValue) _noAfes = data.NoAfes.Value;

                // Task durations and errors
                if (data.TaskDur00.HasValue) _taskDurations[0] = data.TaskDur00.Value;
                // Index n takes TaskDurNN. A value at an index at or above _noTasks is kept but
                // stays hidden from snapshots until a larger count is applied.
                if (data.TaskDur01.HasValue) _taskDurations[1] = data.TaskDur01.Value;
                if (data.TaskDur02.HasValue) _taskDurations[2] = data.TaskDur02.Value;
                if (data.TaskDur03.HasValue) _taskDurations[3] = data.TaskDur03.Value;
                if (data.TaskDur04.HasValue) _taskDurations[4] = data.TaskDur04.Value;
                if (data.TaskDur05.HasValue) _taskDurations[5] = data.TaskDur05.Value;
                if (data.TaskDur06.HasValue) _taskDurations[6] = data.TaskDur06.Value;
                if (data.TaskDur07.HasValue) _taskDurations[7] = data.TaskDur07.Value;
                if (data.TaskDur08.HasValue) _taskDurations[8] = data.TaskDur08.Value;
                if (data.TaskDur09.HasValue) _taskDurations[9] = data.TaskDur09.Value;

                // TaskErrNN fills _taskErrors in the same index pattern as the durations.
                // GetSnapshot trims it by the same _noTasks count.
                if (data.TaskErr00.HasValue) _taskErrors[0] = data.TaskErr00.Value;
                if (data.TaskErr01.HasValue) _taskErrors[1] = data.TaskErr01.Value;
                if (data.TaskErr02.HasValue) _taskErrors[2] = data.TaskErr02.Value;
                if (data.TaskErr03.HasValue) _taskErrors[3] = data.TaskErr03.Value;
                if (data.TaskErr04.HasValue) _taskErrors[4] = data.TaskErr04.Value;
                if (data.TaskErr05.HasValue) _taskErrors[5] = data.TaskErr05.Value;
                if (data.TaskErr06.HasValue) _taskErrors[6] = data.TaskErr06.Value;
                if (data.TaskErr07.HasValue) _taskErrors[7] = data.TaskErr07.Value;
                if (data.TaskErr08.HasValue) _taskErrors[8] = data.TaskErr08.Value;
                if (data.TaskErr09.HasValue) _taskErrors[9] = data.TaskErr09.Value;

                // Communication failures
                if (data.UartFail00.HasValue) _uartFails[0] = data.UartFail00.Value;
                // Each fault array is filled index by index from its numbered fields. Its snapshot
                // length comes from the matching count rather than from how many of these fields
                // have been seen.
                if (data.UartFail01.HasValue) _uartFails[1] = data.UartFail01.Value;
                if (data.SpiFail00.HasValue) _spiFails[0] = data.SpiFail00.Value;
                if (data.SpiFail01.HasValue) _spiFails[1] = data.SpiFail01.Value;
                if (data.CanRx00.HasValue) _canRx[0] = data.CanRx00.Value;
                if (data.CanRx01.HasValue) _canRx[1] = data.CanRx01.Value;
                if (data.CanRx02.HasValue) _canRx[2] = data.CanRx02.Value;
                if (data.CanFail00.HasValue) _canFails[0] = data.CanFail00.Value;
                if (data.CanFail01.HasValue) _canFails[1] = data.CanFail01.Value;
                if (data.CanFail02.HasValue) _canFails[2] = data.CanFail02.Value;
                if (data.I2cFail00.HasValue) _i2cFails[0] = data.I2cFail00.Value;
                if (data.I2cFail01.HasValue) _i2cFails[1] = data.I2cFail01.Value;

                // Event counters
                if (data.IsolFailCnt.HasValue) _isolFailCnt = data.IsolFailCnt.Value;
                // Event counters are plain overwrites of the reported value, not increments. A
                // lower value in a later message replaces a higher one.
                if (data.CanUdsReqCnt.HasValue) _canUdsReqCnt = data.CanUdsReqCnt.Value;
                if (data.ContactorFailCnt.HasValue) _contactorFailCnt = data.ContactorFailCnt.Value;
                if (data.RtcFailCnt.HasValue) _rtcFailCnt = data.RtcFailCnt.Value;
                if (data.EepromFailCnt.HasValue) _eepromFailCnt = data.EepromFailCnt.Value;
                if (data.SbcFailCnt.HasValue) _sbcFailCnt = data.SbcFailCnt.Value;
                if (data.LoadSwFailCnt.HasValue) _loadSwFailCnt = data.LoadSwFailCnt.Value;
                if (data.ExtFlashFailCnt.HasValue) _extFlashFailCnt = data.ExtFlashFailCnt.Value;
                if (data.Fail665Cnt.HasValue) _fail665Cnt = data.Fail665Cnt.Value;

                // AFE failures
                if (data.AfeFail00.HasValue) _afeFails[0] = data.AfeFail00.Value;
                if (data.AfeFail01.HasValue) _afeFails[1] = data.AfeFail01.Value;
                if (data.AfeFail02.HasValue) _afeFails[2] = data.AfeFail02.Value;
                if (data.AfeFail03.HasValue) _afeFails[3] = data.AfeFail03.Value;

                // Contactor and trigger
                if (data.ContactorState.HasValue) _contactorState = data.ContactorState.Value;
                // The contactor state byte and the three trigger counters are stored as plain
                // overwrites, with no check against earlier values.
                if (data.XbbReqCnt.HasValue) _xbbReqCnt = data.XbbReqCnt.Value;
                if (data.ChargerTrigCnt.HasValue) _chargerTrigCnt = data.ChargerTrigCnt.Value;
                if (data.DischargeTrigCnt.HasValue) _dischargeTrigCnt = data.DischargeTrigCnt.Value;

                // CMU alerts
                if (data.NoCmus.HasValue) _noCmus = data.NoCmus.Value;
                // NoCmus is applied here next to the alerts instead of with the other counts.
                // Order inside the lock makes no difference, because GetSnapshot reads only after
                // Apply releases the lock.
                if (data.CmuAlert00.HasValue) _cmuAlerts[0] = data.CmuAlert00.Value;
                if (data.CmuAlert01.HasValue) _cmuAlerts[1] = data.CmuAlert01.Value;
                if (data.CmuAlert02.HasValue) _cmuAlerts[2] = data.CmuAlert02.Value;
                if (data.CmuAlert03.HasValue) _cmuAlerts[3] = data.CmuAlert03.Value;
                if (data.CmuAlert04.HasValue) _cmuAlerts[4] = data.CmuAlert04.Value;
                if (data.CmuAlert05.HasValue) _cmuAlerts[5] = data.CmuAlert05.Value;
                if (data.CmuAlert06.HasValue) _cmuAlerts[6] = data.CmuAlert06.Value;
                if (data.CmuAlert07.HasValue) _cmuAlerts[7] = data.CmuAlert07.Value;

                // MCU Reset Tracker
                if (data.McuRstRawLo.HasValue) _mcuRstRawLo = data.McuRstRawLo.Value;
                // The raw-reset and reset-timestamp halves are joined later in GetSnapshot. If
                // only one half is present in data, the other keeps its previous value.
                if (data.McuRstRawHi.HasValue) _mcuRstRawHi = data.McuRstRawHi.Value;
                if (data.McuRstTotalCnt.HasValue) _mcuRstTotalCnt = data.McuRstTotalCnt.Value;
                if (data.McuPorCnt.HasValue) _mcuPorCnt = data.McuPorCnt.Value;
                if (data.McuExtpinCnt.HasValue) _mcuExtpinCnt = data.McuExtpinCnt.Value;
                if (data.McuWdtCnt.HasValue) _mcuWdtCnt = data.McuWdtCnt.Value;
                if (data.McuMultiRstCnt.HasValue) _mcuMultiRstCnt = data.McuMultiRstCnt.Value;
                if (data.McuUndefCnt.HasValue) _mcuUndefCnt = data.McuUndefCnt.Value;
                if (data.McuRstTsLo.HasValue) _mcuRstTsLo = data.McuRstTsLo.Value;
                if (data.McuRstTsHi.HasValue) _mcuRstTsHi = data.McuRstTsHi.Value;

                // SOC and CMU Engine
                if (data.SocCalibStatus.HasValue) _socCalibStatus = data.SocCalibStatus.Value;
                // These SOC and CMU engine values are overwritten the same way as the other
                // fields.
                if (data.TrueSoc.HasValue) _trueSoc = data.TrueSoc.Value;
                if (data.OcvSoc.HasValue) _ocvSoc = data.OcvSoc.Value;
                if (data.CmuReinitCnt.HasValue) _cmuReinitCnt = data.CmuReinitCnt.Value;
                if (data.ErrRetryCnt.HasValue) _errRetryCnt = data.ErrRetryCnt.Value;

                // Hardware sense values
                if (data.IsolResLo.HasValue) _isolResLo = data.IsolResLo.Value;
                // Each Lo/Hi pair here becomes one uint in the snapshot: Hi fills the upper 16
                // bits and Lo the lower 16 bits.
                if (data.IsolResHi.HasValue) _isolResHi = data.IsolResHi.Value;
                if (data.HvSenseLo.HasValue) _hvSenseLo = data.HvSenseLo.Value;
                if (data.HvSenseHi.HasValue) _hvSenseHi = data.HvSenseHi.Value;
                if (data.LoadSenseLo.HasValue) _loadSenseLo = data.LoadSenseLo.Value;
                if (data.LoadSenseHi.HasValue) _loadSenseHi = data.LoadSenseHi.Value;
                if (data.BattSenseLo.HasValue) _battSenseLo = data.BattSenseLo.Value;
                if (data.BattSenseHi.HasValue) _battSenseHi = data.BattSenseHi.Value;

                // NTC Beta and Shunt Val
                if (data.NtcBetaLo.HasValue) _ntcBetaLo = data.NtcBetaLo.Value;
                if (data.NtcBetaHi.HasValue) _ntcBetaHi = data.NtcBetaHi.Value;
                if (data.ShuntValLo.HasValue) _shuntValLo = data.ShuntValLo.Value;
                if (data.ShuntValHi.HasValue) _shuntValHi = data.ShuntValHi.Value;

                // System flags
                if (data.PyroFuseGpio.HasValue) _pyroFuseGpio = data.PyroFuseGpio.Value;
                if (data.SysFuncStatus.HasValue) _sysFuncStatus = data.SysFuncStatus.Value;

                // LastUpdated is stamped on every call, even when data carried no non-null field
                // at all.
                LastUpdated = DateTime.UtcNow;
            }

            // Logging runs after the lock is released, so the lock is held only for field writes.
            // MuxId is formatted as two hex digits; for example, 26 is logged as 0x1A.
            _logger?.LogTrace("DebugStateStore.Apply: mux 0x{MuxId:X2}", data.MuxId);
        }

        /// <summary>Return an atomic immutable snapshot of the current state.</summary>
        public DebugStateSnapshot GetSnapshot()
        {
            // Counts, arrays and scalars are all read under one lock, so each snapshot pairs every
            // array with the count that sized it.
            lock (_lock)
            {
                // Each output array is sized by its count, and Array.Copy copies at most the
                // backing length. With _noTasks = 12 the result has 12 entries: the first 10 are
                // copied and the last 2 stay 0. With _noTasks = 4, only indices 0 to 3 are
                // exposed.
                ushort[] taskDurations = new ushort[_noTasks];
                ushort[] taskErrors    = new ushort[_noTasks];
                Array.Copy(_taskDurations, taskDurations, Math.Min(_noTasks, _taskDurations.Length));
                Array.Copy(_taskErrors,    taskErrors,    Math.Min(_noTasks, _taskErrors.Length));

                // CommStats dynamic arrays
                ushort[] uartFails   = new ushort[_noUarts];
                ushort[] spiFails    = new ushort[_noSpis];
                // Both CAN arrays use _noCans. CanRxQueueFail is filled from the _canRx values.
                ushort[] canRxQueueFail = new ushort[_noCans];
                ushort[] canFails    = new ushort[_noCans];
                ushort[] i2cFails    = new ushort[_noI2cs];
                ushort[] afeFails    = new ushort[_noAfes];
                ushort[] cmuAlerts   = new ushort[_noCmus];

                // Math.Min keeps Array.Copy inside the source array. Without it, a count above
                // capacity, such as _noAfes = 6 against 4 AFE slots, would make Array.Copy throw
                // an ArgumentException.
                Array.Copy(_uartFails,     uartFails,     Math.Min(_noUarts, _uartFails.Length));
                Array.Copy(_spiFails,      spiFails,      Math.Min(_noSpis,  _spiFails.Length));
                Array.Copy(_canRx,         canRxQueueFail,Math.Min(_noCans,  _canRx.Length));
                Array.Copy(_canFails,      canFails,      Math.Min(_noCans,  _canFails.Length));
                Array.Copy(_i2cFails,      i2cFails,      Math.Min(_noI2cs,  _i2cFails.Length));
                Array.Copy(_afeFails,      afeFails,      Math.Min(_noAfes,  _afeFails.Length));
                Array.Copy(_cmuAlerts,     cmuAlerts,     Math.Min(_noCmus,  _cmuAlerts.Length));

                // Every array in the snapshot is a new copy made on this call, so callers can
                // change them without touching the store. Split values are joined as ((uint)Hi <<
                // 16) | Lo. For example, Hi = 0x0001 and Lo = 0x2345 give 0x00012345, which is
                // 74565. The uint cast makes the shift and the OR produce the uint the properties
                // need.
                return new DebugStateSnapshot
                {
                    PackNum          = _packNum,
                    NoTasks          = _noTasks,
                    NoUarts          = _noUarts,
                    NoSpis           = _noSpis,
                    NoCans           = _noCans,
                    NoI2cs           = _noI2cs,
                    NoAfes           = _noAfes,
                    NoCmus           = _noCmus,
                    TaskDurations    = taskDurations,
                    TaskErrors       = taskErrors,
                    UartFails        = uartFails,
                    SpiFails         = spiFails,
                    CanRxQueueFail   = canRxQueueFail,
                    CanFails         = canFails,
                    I2cFails         = i2cFails,
                    IsolFailCnt      = _isolFailCnt,
                    CanUdsReqCnt     = _canUdsReqCnt,
                    ContactorFailCnt = _contactorFailCnt,
                    RtcFailCnt       = _rtcFailCnt,
                    EepromFailCnt    = _eepromFailCnt,
                    SbcFailCnt       = _sbcFailCnt,
                    LoadSwFailCnt    = _loadSwFailCnt,
                    ExtFlashFailCnt  = _extFlashFailCnt,
                    Fail665Cnt       = _fail665Cnt,
                    AfeFails         = afeFails,
                    ContactorState   = _contactorState,
                    XbbReqCnt        = _xbbReqCnt,
                    ChargerTrigCnt   = _chargerTrigCnt,
                    DischargeTrigCnt = _dischargeTrigCnt,
                    CmuAlerts        = cmuAlerts,
                    
                    McuRstRaw        = ((uint)_mcuRstRawHi << 16) | _mcuRstRawLo,
                    McuRstTotalCnt   = _mcuRstTotalCnt,
                    McuPorCnt        = _mcuPorCnt,
                    McuExtpinCnt     = _mcuExtpinCnt,
                    McuWdtCnt        = _mcuWdtCnt,
                    McuMultiRstCnt   = _mcuMultiRstCnt,
                    McuUndefCnt      = _mcuUndefCnt,
                    McuRstTs         = ((uint)_mcuRstTsHi << 16) | _mcuRstTsLo,
                    
                    SocCalibStatus   = _socCalibStatus,
                    TrueSoc          = _trueSoc,
                    OcvSoc           = _ocvSoc,
                    CmuReinitCnt     = _cmuReinitCnt,
                    ErrRetryCnt      = _errRetryCnt,
                    
                    IsolRes          = ((uint)_isolResHi << 16) | _isolResLo,
                    HvSense          = ((uint)_hvSenseHi << 16) | _hvSenseLo,
                    LoadSense        = ((uint)_loadSenseHi << 16) | _loadSenseLo,
                    BattSense        = ((uint)_battSenseHi << 16) | _battSenseLo,
                    NtcBeta          = _ntcBetaLo,
                    ShuntVal         = _shuntValLo,
                    
                    PyroFuseGpio     = _pyroFuseGpio,
                    SysFuncStatus    = _sysFuncStatus
                };
            }
        }
    }

    /// <summary>
    /// A point-in-time copy of the store produced by GetSnapshot. Its init-only properties are set
    /// once in the object initializer. Each array's length equals its matching count, and the
    /// joined 32-bit values are already assembled.
    /// </summary>
    public readonly struct DebugStateSnapshot
    {
        public byte PackNum { get; init; }
        public byte NoTasks { get; init; }
        public byte NoUarts { get; init; }
        public byte NoSpis { get; init; }
        public byte NoCans { get; init; }
        public byte NoI2cs { get; init; }
        public byte NoAfes { get; init; }
        public byte NoCmus { get; init; }
        /// <summary>
        /// TaskDurations and TaskErrors both have exactly NoTasks entries. Any entry beyond the
        /// store's 10 task slots reads 0.
        /// </summary>
        public ushort[] TaskDurations { get; init; }
        public ushort[] TaskErrors { get; init; }
        public ushort[] UartFails { get; init; }
        public ushort[] SpiFails { get; init; }
        /// <summary>
        /// CanRxQueueFail has NoCans entries taken from the store's CAN receive values, with
        /// indices matching CanFails.
        /// </summary>
        public ushort[] CanRxQueueFail { get; init; }
        public ushort[] CanFails { get; init; }
        public ushort[] I2cFails { get; init; }
        public ushort IsolFailCnt { get; init; }
        public ushort CanUdsReqCnt { get; init; }
        public ushort ContactorFailCnt { get; init; }
        public ushort RtcFailCnt { get; init; }
        public ushort EepromFailCnt { get; init; }
        public ushort SbcFailCnt { get; init; }
        public ushort LoadSwFailCnt { get; init; }
        public ushort ExtFlashFailCnt { get; init; }
        public ushort Fail665Cnt { get; init; }
        /// <summary>
        /// AfeFails has NoAfes entries and CmuAlerts has NoCmus entries. Any entry past the store's
        /// capacity of 4 or 8 reads 0.
        /// </summary>
        public ushort[] AfeFails { get; init; }
        public byte ContactorState { get; init; }
        public ushort XbbReqCnt { get; init; }
        public ushort ChargerTrigCnt { get; init; }
        public ushort DischargeTrigCnt { get; init; }
        public ushort[] CmuAlerts { get; init; }
        /// <summary>
        /// McuRstRaw is the reset raw value reassembled from its Hi and Lo halves, with Hi in the
        /// upper 16 bits.
        /// </summary>
        public uint McuRstRaw { get; init; }
        public ushort McuRstTotalCnt { get; init; }
        public ushort McuPorCnt { get; init; }
        public ushort McuExtpinCnt { get; init; }
        public ushort McuWdtCnt { get; init; }
        public ushort McuMultiRstCnt { get; init; }
        public ushort McuUndefCnt { get; init; }
        /// <summary>
        /// McuRstTs is joined the same way from the reset timestamp halves.
        /// </summary>
        public uint McuRstTs { get; init; }
        public byte SocCalibStatus { get; init; }
        public byte TrueSoc { get; init; }
        public byte OcvSoc { get; init; }
        public ushort CmuReinitCnt { get; init; }
        public ushort ErrRetryCnt { get; init; }
        /// <summary>
        /// IsolRes, HvSense, LoadSense and BattSense are each joined from a stored Hi/Lo pair. They
        /// are passed on without any unit conversion.
        /// </summary>
        public uint IsolRes { get; init; }
        public uint HvSense { get; init; }
        public uint LoadSense { get; init; }
        public uint BattSense { get; init; }
        public ushort NtcBeta { get; init; }
        public ushort ShuntVal { get; init; }
        public byte PyroFuseGpio { get; init; }
        public byte SysFuncStatus { get; init; }
    }
}
