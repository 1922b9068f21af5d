/*
 * Decodes PBS CAN frames into a per-node model of packs and their slaves, plus one set of
 * system-wide aggregate values and a list of serial numbers still seeking an address. ProcessFrame
 * filters and counts each frame, then routes it under a single lock to aggregate, seeking or
 * per-pack handlers. Those handlers decode through PbsDecoders and store each result with its
 * receive time. GetSnapshot copies everything under the same lock into immutable snapshot records,
 * and Reset empties the model and zeroes the counters.
 */
using BMS.Desktop.Core.Can.Pbs.Decoders;
using BMS.Desktop.Core.Can.Pbs.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Pbs.State;

/// <summary>
/// Owns the PBS telemetry model of the world. Accumulates decoded frames into per-pack and
/// aggregate state, and produces <see cref="PbsSystemSnapshot"/> instances for the UI to
/// consume.
/// <list type="bullet">
/// <item>Transport thread: receiver decodes → <see cref="ProcessFrame"/>.</item>
/// <item>Mutation under lock, snapshot via <see cref="GetSnapshot"/>.</item>
/// </list>
/// </summary>
public sealed class PbsStateStore
{
    private readonly ILogger<PbsStateStore>? _logger;
    /// <summary>
    /// Every stored timestamp comes from this provider; the system clock is used when none is
    /// given.
    /// </summary>
    private readonly TimeProvider _time;

    private Timed<PbsAggregateStatus>? _aggStatus;
    private Timed<PbsAggregateOperationInfo>? _aggOpInfo;
    private Timed<PbsAggregateLimits>? _aggLimits;
    private Timed<PbsAggregateCellVoltageSummary>? _aggCellV;
    private Timed<PbsAggregateCellTempSummary>? _aggCellT;
    private Timed<PbsAggregateFaults>? _aggFaults;

    /// <summary>
    /// These diagnostic counters are only changed and read inside _lock, so the snapshot sees a
    /// consistent set.
    /// </summary>
    private long _framesProcessed;
    private long _unknownFrames;
    private long _malformedFrames;
    private long _slaveIdMismatches;

    private readonly object _lock = new();
    private readonly SortedDictionary<byte, PackState> _packs = new();
    /// <summary>
    /// Maps a serial number seen in a seeking frame to the last time it was heard, until a per-pack
    /// Serial frame claims it.
    /// </summary>
    private readonly Dictionary<ulong, DateTimeOffset> _unaddressed = new();
    /// <summary>
    /// Remembers which (node, slave) pairs have already produced a mismatch warning.
    /// </summary>
    private readonly HashSet<(byte Node, byte SlaveId)> _mismatchLogged = new();

    public PbsStateStore(ILogger<PbsStateStore>? logger = null, TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Decodes one received CAN frame into the model. Returns true when the frame was a
    /// recognized, decodable PBS frame.
    /// </summary>
    public bool ProcessFrame(uint id, byte[] data)
    {
        // Non-PBS IDs return before the lock and leave every counter unchanged.
        if (!PbsCanConfig.IsPbsId(id)) return false;

        var info = PbsFrameResolver.Resolve(id);
        var now = _time.GetUtcNow();

        lock (_lock)
        {
            // A PBS ID that the resolver cannot classify is counted as unknown, not malformed.
            if (info.Kind == PbsFrameKind.Unknown)
            {
                _unknownFrames++;
                return false;
            }
            // Payloads shorter than 8 bytes are rejected before any decoder reads them.
            if (data is null || data.Length < 8)
            {
                _malformedFrames++;
                return false;
            }

            var ok = info.IsAggregate ? ApplyAggregate(info.Kind, data, now)
                   : info.Kind == PbsFrameKind.SerialSeeking ? ApplySeeking(data, now)
                   : ApplyPerPack(info, data, now);

            // A handler returning false, such as a decoder giving null or a block index out of
            // range, counts as malformed.
            if (ok) _framesProcessed++; else _malformedFrames++;
            return ok;
        }
    }

    /// <summary>Creates an immutable snapshot of the current PBS state.</summary>
    public PbsSystemSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            var packs = new List<PbsPackSnapshot>(_packs.Count);
            foreach (var (node, ps) in _packs)
            {
                var slaves = new List<PbsSlaveSnapshot>(ps.Slaves.Count);
                // The arrays are cloned because later blocks write into the same SlaveState arrays
                // in place. Timed values need no copy, since Set always assigns a new instance.
                foreach (var (sid, ss) in ps.Slaves)
                    slaves.Add(new PbsSlaveSnapshot(sid,
                        (ushort?[])ss.CellMv.Clone(), (double?[])ss.TempC.Clone(),
                        ss.VoltageMask, ss.TempMask, ss.VoltageAt, ss.TempAt));

                packs.Add(new PbsPackSnapshot(node,
                    ps.EventStatus, ps.OperationInfo, ps.OperationLimits,
                    ps.CellVoltageSummary, ps.CellTemperatureSummary, ps.Faults,
                    ps.SlavePresence, ps.SerialNumber, slaves, ps.LastSeen));
            }

            var aggregate = new PbsAggregateSnapshot(
                _aggStatus, _aggOpInfo, _aggLimits, _aggCellV, _aggCellT, _aggFaults);

            return new PbsSystemSnapshot(
                _time.GetUtcNow(), aggregate, packs,
                new Dictionary<ulong, DateTimeOffset>(_unaddressed),
                _framesProcessed, _unknownFrames, _malformedFrames, _slaveIdMismatches);
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _packs.Clear();
            _unaddressed.Clear();
            // Clearing this lets the same slave id mismatch be logged again after a reset.
            _mismatchLogged.Clear();
            _aggStatus = null; _aggOpInfo = null; _aggLimits = null;
            _aggCellV = null; _aggCellT = null; _aggFaults = null;
            _framesProcessed = _unknownFrames = _malformedFrames = _slaveIdMismatches = 0;
        }
    }

    // ------------------------------------------------------------------ routing

    private bool ApplyAggregate(PbsFrameKind kind, byte[] d, DateTimeOffset now)
    {
        switch (kind)
        {
            case PbsFrameKind.AggregateSystemStatus:
                return Set(PbsDecoders.DecodeAggregateStatus(d), now, ref _aggStatus);
            case PbsFrameKind.AggregateOperationInfo:
                return Set(PbsDecoders.DecodeAggregateOperationInfo(d), now, ref _aggOpInfo);
            case PbsFrameKind.AggregateOpLimits:
                return Set(PbsDecoders.DecodeAggregateLimits(d), now, ref _aggLimits);
            case PbsFrameKind.AggregateCellVoltageSummary:
                return Set(PbsDecoders.DecodeAggregateCellVoltageSummary(d), now, ref _aggCellV);
            case PbsFrameKind.AggregateCellTempSummary:
                return Set(PbsDecoders.DecodeAggregateCellTempSummary(d), now, ref _aggCellT);
            case PbsFrameKind.AggregateErrorWarning:
                return Set(PbsDecoders.DecodeAggregateFaults(d), now, ref _aggFaults);
            default:
                return false;
        }
    }

    /// <summary>
    /// A repeated serial only moves its timestamp forward and never adds a second entry.
    /// </summary>
    private bool ApplySeeking(byte[] d, DateTimeOffset now)
    {
        var serial = PbsDecoders.DecodeSerialNumber(d);
        if (serial is null) return false;
        _unaddressed[serial.Value] = now;
        return true;
    }

    private bool ApplyPerPack(PbsFrameInfo info, byte[] d, DateTimeOffset now)
    {
        var node = info.NodeId!.Value;
        switch (info.Kind)
        {
            case PbsFrameKind.Serial:
                var serial = PbsDecoders.DecodeSerialNumber(d);
                if (serial is null) return false;
                // Here the pack is created only after the serial decodes successfully.
                Pack(node, now).SerialNumber = serial;
                // Once a node reports this serial, it is no longer treated as unaddressed.
                _unaddressed.Remove(serial.Value);     // it has been addressed now
                return true;
            case PbsFrameKind.EventStatus:
                // C# evaluates the ref argument Pack(node, now) even when the decoder returns
                // null. So a failed decode still creates the pack and updates its LastSeen,
                // although the frame is counted as malformed.
                return Set(PbsDecoders.DecodeEventStatus(d), now, ref Pack(node, now).EventStatus);
            case PbsFrameKind.OperationInfo:
                return Set(PbsDecoders.DecodeOperationInfo(d), now, ref Pack(node, now).OperationInfo);
            case PbsFrameKind.OperationLimits:
                return Set(PbsDecoders.DecodeOperationLimits(d), now, ref Pack(node, now).OperationLimits);
            case PbsFrameKind.CellVoltageSummary:
                return Set(PbsDecoders.DecodeCellVoltageSummary(d), now, ref Pack(node, now).CellVoltageSummary);
            case PbsFrameKind.CellTemperatureSummary:
                return Set(PbsDecoders.DecodeCellTemperatureSummary(d), now, ref Pack(node, now).CellTemperatureSummary);
            case PbsFrameKind.ErrorWarning:
                return Set(PbsDecoders.DecodePackFaults(d), now, ref Pack(node, now).Faults);
            case PbsFrameKind.SlavePresence:
                return Set(PbsDecoders.DecodeSlavePresence(d), now, ref Pack(node, now).SlavePresence);
            case PbsFrameKind.CellVoltageInfo:
                return ApplyCellVoltage(node, info.SlaveId!.Value, d, now);
            case PbsFrameKind.CellTemperatureInfo:
                return ApplyCellTemperature(node, info.SlaveId!.Value, d, now);
            default:
                return false;
        }
    }

    private bool ApplyCellVoltage(byte node, byte slaveId, byte[] d, DateTimeOffset now)
    {
        var block = PbsDecoders.DecodeCellVoltageBlock(d);
        // Only block indexes 0 to 5 are accepted, which gives one mask bit per block.
        if (block is null || block.BlockIndex >= 6) return false;
        // A mismatch is only counted and logged. The data is still stored under the slave id taken
        // from the CAN ID.
        CheckSlaveId(node, slaveId, block.PayloadSlaveId);

        var slave = Slave(node, slaveId, now);
        for (var i = 0; i < block.Mv.Length; i++)
            slave.CellMv[block.FirstCell - 1 + i] = block.Mv[i];
        // Block index 2 sets bit 0b100. Once all six blocks have arrived, the mask is 0x3F.
        slave.VoltageMask |= (byte)(1 << block.BlockIndex);
        slave.VoltageAt = now;
        return true;
    }

    private bool ApplyCellTemperature(byte node, byte slaveId, byte[] d, DateTimeOffset now)
    {
        var block = PbsDecoders.DecodeCellTemperatureBlock(d);
        // Only temperature block indexes 0 and 1 are accepted, which fills mask bits 0 and 1 at
        // most.
        if (block is null || block.BlockIndex >= 2) return false;
        CheckSlaveId(node, slaveId, block.PayloadSlaveId);

        var slave = Slave(node, slaveId, now);
        for (var i = 0; i < block.TempC.Length; i++)
            slave.TempC[block.FirstSensor - 1 + i] = block.TempC[i];
        slave.TempMask |= (byte)(1 << block.BlockIndex);
        slave.TempAt = now;
        return true;
    }

    // ------------------------------------------------------------------ helpers

    private static bool Set<T>(T? value, DateTimeOffset now, ref Timed<T>? target) where T : class
    {
        // A null decode leaves the previous Timed value in place and reports failure.
        if (value is null) return false;
        target = new Timed<T>(value, now);
        return true;
    }

    private PackState Pack(byte node, DateTimeOffset now)
    {
        // A node gets its entry the first time any per-pack frame names it.
        if (!_packs.TryGetValue(node, out var ps))
        {
            ps = new PackState();
            _packs[node] = ps;
        }
        // LastSeen is stamped on every lookup, including lookups made on behalf of slave updates.
        ps.LastSeen = now;
        return ps;
    }

    private SlaveState Slave(byte node, byte slaveId, DateTimeOffset now)
    {
        // Going through Pack also refreshes the owning pack's LastSeen.
        var ps = Pack(node, now);
        if (!ps.Slaves.TryGetValue(slaveId, out var ss))
        {
            ss = new SlaveState();
            ps.Slaves[slaveId] = ss;
        }
        return ss;
    }

    /// <summary>
    /// The slave id comes from the CAN ID, the payload byte exists only as a cross-check.
    /// A disagreement is logged once per (node, id) pair, never per frame.
    /// </summary>
    private void CheckSlaveId(byte node, byte idSlave, byte payloadSlave)
    {
        if (idSlave == payloadSlave) return;
        // The counter grows on every mismatching frame, while the warning below fires once per
        // pair.
        _slaveIdMismatches++;
        // HashSet.Add returns false when the pair is already present, which suppresses repeat
        // warnings.
        if (!_mismatchLogged.Add((node, idSlave))) return;

        _logger?.LogWarning(
            "PBS: node {Node} slave id mismatch — CAN ID says {IdSlave}, payload says {PayloadSlave}",
            node, idSlave, payloadSlave);
    }

    // Per-slave working state accumulates block-by-block; the snapshot carries null for the
    // pieces that have not arrived yet.
    private sealed class SlaveState
    {
        /// <summary>
        /// There are 18 cell slots, filled by up to six voltage blocks. A slot stays null until its
        /// block has arrived.
        /// </summary>
        public readonly ushort?[] CellMv = new ushort?[18];
        public readonly double?[] TempC = new double?[6];
        /// <summary>
        /// Each set bit marks a block index that has been received since the slave was created or
        /// reset.
        /// </summary>
        public byte VoltageMask, TempMask;
        public DateTimeOffset? VoltageAt, TempAt;
    }

    private sealed class PackState
    {
        public Timed<PbsEventStatus>? EventStatus;
        public Timed<PbsOperationInfo>? OperationInfo;
        public Timed<PbsOperationLimits>? OperationLimits;
        public Timed<PbsCellVoltageSummary>? CellVoltageSummary;
        public Timed<PbsCellTemperatureSummary>? CellTemperatureSummary;
        public Timed<PbsPackFaults>? Faults;
        public Timed<PbsSlavePresence>? SlavePresence;
        public ulong? SerialNumber;
        public DateTimeOffset LastSeen;
        /// <summary>
        /// A SortedDictionary is used here, as for _packs, so snapshots list slaves in ascending id
        /// order.
        /// </summary>
        public readonly SortedDictionary<byte, SlaveState> Slaves = new();
    }
}
