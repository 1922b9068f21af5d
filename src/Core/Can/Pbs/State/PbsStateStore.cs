/*
 * Accumulates the latest decoded PBS state for the system aggregate, for each pack node and for
 * each slave under a node, plus serial numbers broadcast by packs that have no node yet.
 * ProcessFrame filters and resolves the CAN ID, then under the lock routes the frame to aggregate,
 * serial-seeking or per-pack handling. Each decoded message replaces the previous one as a Timed
 * value stamped with the receive time. Cell voltage and temperature frames each fill one block of
 * a slave's arrays and set a mask bit. GetSnapshot copies everything under the same lock, and
 * Reset clears all state and counters.
 */
using System.Diagnostics.CodeAnalysis;
using BMS.Desktop.Core.Can.Pbs.Decoders;
using BMS.Desktop.Core.Can.Pbs.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Pbs.State;

/// <summary>
/// Per-bus PBS accumulator. <see cref="ProcessFrame"/> applies received frames;
/// <see cref="GetSnapshot"/> freezes state into an immutable <see cref="PbsSystemSnapshot"/>.
/// All access is serialized through a single lock.
/// </summary>
public sealed class PbsStateStore
{
    private sealed class SlaveState
    {
        /// <summary>
        /// An entry stays null until the block containing it has been received for this slave.
        /// </summary>
        public readonly ushort?[] CellMv = new ushort?[PbsCanConfig.CellsPerSlave];
        public readonly double?[] TempC = new double?[PbsCanConfig.TempsPerSlave];
        /// <summary>
        /// Bit n is set once block n has arrived; bits are only ever ORed in, and they disappear
        /// only when Reset drops the slave.
        /// </summary>
        public byte VoltageMask;
        public byte TempMask;
        public DateTimeOffset? VoltageAt;
        public DateTimeOffset? TempAt;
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
        /// <summary>
        /// This is refreshed by every per-pack frame, including cell blocks, through Pack.
        /// </summary>
        public DateTimeOffset LastSeen;
        public readonly SortedDictionary<byte, SlaveState> Slaves = new();
    }

    private readonly ILogger<PbsStateStore>? _logger;
    private readonly TimeProvider _time;

    private readonly SortedDictionary<byte, PackState> _packs = new(); // NodeId → state
    /// <summary>
    /// These are serials from seeking frames; an entry is removed once a Serial frame from an
    /// addressed node reports the same number.
    /// </summary>
    private readonly Dictionary<ulong, DateTimeOffset> _unaddressed = new(); // serial → when seen
    /// <summary>
    /// This records which (node, CAN-ID slave, derived slave) triples have already been logged, so
    /// each one is logged at most once until Reset.
    /// </summary>
    private readonly HashSet<(byte Node, byte IdSlave, byte Slave)> _slaveFromPayloadLogged = new();
    private readonly object _lock = new();

    private Timed<PbsAggregateStatus>? _aggStatus;
    private Timed<PbsAggregateOperationInfo>? _aggOpInfo;
    private Timed<PbsAggregateLimits>? _aggLimits;
    private Timed<PbsAggregateCellVoltageSummary>? _aggCellV;
    private Timed<PbsAggregateCellTempSummary>? _aggCellT;
    private Timed<PbsAggregateFaults>? _aggFaults;

    private long _framesProcessed;
    private long _unknownFrames;
    private long _malformedFrames;

    public PbsStateStore(ILogger<PbsStateStore>? logger = null, TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Feeds one received frame. Returns true when the frame was a PBS frame and was applied.
    /// </summary>
    public bool ProcessFrame(uint id, byte[] data)
    {
        // Non-PBS IDs and the ID PbsIgnitionService transmits are rejected before any counter
        // changes.
        if (!PbsCanConfig.IsPbsId(id) || id == 0x18F1FE00u)
            return false;

        // Resolving the ID and reading the clock touch no field of this store, so they happen
        // before the lock is taken.
        var info = PbsFrameResolver.Resolve(id);
        var now = _time.GetUtcNow();

        lock (_lock)
        {
            if (info.Kind == PbsFrameKind.Unknown)
            {
                _unknownFrames++;
                return false;
            }

            // Frames shorter than 8 bytes count as malformed without being decoded; longer frames
            // are accepted.
            if (data == null || data.Length < 8)
            {
                _malformedFrames++;
                return false;
            }

            // A decoder returning null, or an unhandled kind, yields false, and the frame is
            // counted as malformed.
            var applied = info.IsAggregate
                ? ApplyAggregate(info.Kind, data, now)
                : info.Kind == PbsFrameKind.SerialSeeking
                    ? ApplySeeking(data, now)
                    : ApplyPerPack(info, data, now);

            if (applied) _framesProcessed++;
            else _malformedFrames++;
            return applied;
        }
    }

    public PbsSystemSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            var packs = new List<PbsPackSnapshot>(_packs.Count);
            // SortedDictionary makes packs come out in ascending node order and slaves in
            // ascending ID order.
            foreach (var (node, p) in _packs)
            {
                var slaves = new List<PbsSlaveSnapshot>(p.Slaves.Count);
                foreach (var (sid, s) in p.Slaves)
                {
                    // The arrays are cloned so later frames cannot change a snapshot already
                    // handed out; Timed values are shared because Set replaces them and never
                    // mutates them.
                    slaves.Add(new PbsSlaveSnapshot(
                        sid,
                        (ushort?[])s.CellMv.Clone(),
                        (double?[])s.TempC.Clone(),
                        s.VoltageMask, s.TempMask, s.VoltageAt, s.TempAt));
                }

                packs.Add(new PbsPackSnapshot(
                    node,
                    p.EventStatus, p.OperationInfo, p.OperationLimits,
                    p.CellVoltageSummary, p.CellTemperatureSummary, p.Faults,
                    p.SlavePresence, p.SerialNumber, slaves, p.LastSeen));
            }

            var aggregate = new PbsAggregateSnapshot(
                _aggStatus, _aggOpInfo, _aggLimits, _aggCellV, _aggCellT, _aggFaults);

            return new PbsSystemSnapshot(
                TakenAt: _time.GetUtcNow(),
                Aggregate: aggregate,
                Packs: packs,
                UnaddressedPacks: new Dictionary<ulong, DateTimeOffset>(_unaddressed),
                FramesProcessed: _framesProcessed,
                UnknownFrames: _unknownFrames,
                MalformedFrames: _malformedFrames);
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _packs.Clear();
            _unaddressed.Clear();
            _slaveFromPayloadLogged.Clear();
            _aggStatus = null;
            _aggOpInfo = null;
            _aggLimits = null;
            _aggCellV = null;
            _aggCellT = null;
            _aggFaults = null;
            _framesProcessed = _unknownFrames = _malformedFrames = 0;
        }
    }

    // ---------------- frame application (under _lock) ----------------

    private bool ApplyAggregate(PbsFrameKind kind, byte[] data, DateTimeOffset now) => kind switch
    {
        PbsFrameKind.AggregateSystemStatus => Set(PbsDecoders.DecodeAggregateStatus(data), now, ref _aggStatus),
        PbsFrameKind.AggregateOperationInfo => Set(PbsDecoders.DecodeAggregateOperationInfo(data), now, ref _aggOpInfo),
        PbsFrameKind.AggregateOpLimits => Set(PbsDecoders.DecodeAggregateLimits(data), now, ref _aggLimits),
        PbsFrameKind.AggregateCellVoltageSummary => Set(PbsDecoders.DecodeAggregateCellVoltageSummary(data), now, ref _aggCellV),
        PbsFrameKind.AggregateCellTempSummary => Set(PbsDecoders.DecodeAggregateCellTempSummary(data), now, ref _aggCellT),
        PbsFrameKind.AggregateErrorWarning => Set(PbsDecoders.DecodeAggregateFaults(data), now, ref _aggFaults),
        _ => false
    };

    private bool ApplySeeking(byte[] data, DateTimeOffset now)
    {
        var serial = PbsDecoders.DecodeSerialNumber(data);
        if (serial == null) return false;
        _unaddressed[serial.Value] = now;
        return true;
    }

    private bool ApplyPerPack(PbsFrameInfo info, byte[] data, DateTimeOffset now)
    {
        // Resolve must supply NodeId for every per-pack kind; reading Value of a null nullable
        // throws InvalidOperationException.
        var node = info.NodeId!.Value;

        switch (info.Kind)
        {
            case PbsFrameKind.Serial:
                var serial = PbsDecoders.DecodeSerialNumber(data);
                if (serial == null) return false;
                // Pack creates the node entry on the first frame from that node.
                Pack(node, now).SerialNumber = serial;
                _unaddressed.Remove(serial.Value);
                return true;

            case PbsFrameKind.EventStatus:
                // Arguments are evaluated left to right, so Pack runs after decoding but before
                // Set checks for null; a frame that fails to decode still creates the node entry
                // and updates LastSeen.
                return Set(PbsDecoders.DecodeEventStatus(data), now, ref Pack(node, now).EventStatus);

            case PbsFrameKind.OperationInfo:
                return Set(PbsDecoders.DecodeOperationInfo(data), now, ref Pack(node, now).OperationInfo);

            case PbsFrameKind.OperationLimits:
                return Set(PbsDecoders.DecodeOperationLimits(data), now, ref Pack(node, now).OperationLimits);

            case PbsFrameKind.CellVoltageSummary:
                return Set(PbsDecoders.DecodeCellVoltageSummary(data), now, ref Pack(node, now).CellVoltageSummary);

            case PbsFrameKind.CellTemperatureSummary:
                return Set(PbsDecoders.DecodeCellTemperatureSummary(data), now, ref Pack(node, now).CellTemperatureSummary);

            case PbsFrameKind.ErrorWarning:
                return Set(PbsDecoders.DecodePackFaults(data), now, ref Pack(node, now).Faults);

            case PbsFrameKind.SlavePresence:
                return Set(PbsDecoders.DecodeSlavePresence(data), now, ref Pack(node, now).SlavePresence);

            case PbsFrameKind.CellVoltageInfo:
                return ApplyCellVoltage(node, info.SlaveId!.Value, data, now);

            case PbsFrameKind.CellTemperatureInfo:
                return ApplyCellTemperature(node, info.SlaveId!.Value, data, now);

            default:
                return false;
        }
    }

    private bool ApplyCellVoltage(byte node, byte idSlave, byte[] data, DateTimeOffset now)
    {
        var block = PbsDecoders.DecodeCellVoltageBlock(data);
        if (block == null) return false;

        // ResolveSlaveBlock combines the slave taken from the CAN ID with the slave ID and block
        // index carried in the payload; the slave it returns can differ from idSlave.
        var (slave, blockIndex) = PbsFrameResolver.ResolveSlaveBlock(
            idSlave, block.PayloadSlaveId, block.BlockIndex, PbsCanConfig.CellVoltageBlocksPerSlave);
        LogSlaveFromPayload(node, idSlave, slave);

        var s = Slave(node, slave, now);
        // Block 4 writes CellMv[12..14] and sets mask bit 0x10. Cells outside the block keep
        // their previous values.
        var offset = blockIndex * PbsCanConfig.CellsPerBlock;
        // Only block.Mv.Length cells starting at offset are written.
        for (var i = 0; i < block.Mv.Length; i++)
            s.CellMv[offset + i] = block.Mv[i];
        // Block index 2, for example, ORs in 1 << 2 = 0x04.
        s.VoltageMask |= (byte)(1 << blockIndex);
        // This is the time of the latest block of any index, not of a complete set.
        s.VoltageAt = now;
        return true;
    }

    private bool ApplyCellTemperature(byte node, byte idSlave, byte[] data, DateTimeOffset now)
    {
        var block = PbsDecoders.DecodeCellTemperatureBlock(data);
        if (block == null) return false;

        var (slave, blockIndex) = PbsFrameResolver.ResolveSlaveBlock(
            idSlave, block.PayloadSlaveId, block.BlockIndex, PbsCanConfig.TempBlocksPerSlave);
        LogSlaveFromPayload(node, idSlave, slave);

        var s = Slave(node, slave, now);
        // Block 1 writes TempC[3..5] and sets mask bit 0x02.
        var offset = blockIndex * PbsCanConfig.TempsPerBlock;
        // This follows the same slicing as the voltage blocks, using TempsPerBlock.
        for (var i = 0; i < block.TempC.Length; i++)
            s.TempC[offset + i] = block.TempC[i];
        s.TempMask |= (byte)(1 << blockIndex);
        s.TempAt = now;
        return true;
    }

    // ---------------- helpers ----------------

    private static bool Set<T>(T? value, DateTimeOffset now, ref Timed<T>? target) where T : class
    {
        // On null the previous value stays in place, so a frame that fails to decode does not
        // erase the last good data.
        if (value == null) return false;
        target = new Timed<T>(value, now);
        return true;
    }

    private PackState Pack(byte node, DateTimeOffset now)
    {
        // Node entries are created on demand and are never removed except by Reset.
        if (!_packs.TryGetValue(node, out var p))
        {
            p = new PackState();
            _packs[node] = p;
        }
        p.LastSeen = now;
        return p;
    }

    private SlaveState Slave(byte node, byte slaveId, DateTimeOffset now)
    {
        var p = Pack(node, now);
        // Slave entries are likewise created on demand; the Pack call above also refreshes the
        // node's LastSeen.
        if (!p.Slaves.TryGetValue(slaveId, out var s))
        {
            s = new SlaveState();
            p.Slaves[slaveId] = s;
        }
        return s;
    }

    /// <summary>One-shot per (node, idSlave, derivedSlave).</summary>
    private void LogSlaveFromPayload(byte node, byte idSlave, byte slaveId)
    {
        // A message is logged only when the payload moved the data to a different slave than the
        // CAN ID named.
        if (idSlave == slaveId) return;
        // HashSet.Add returns false for a triple already seen, which suppresses repeats; Reset
        // clears the set, so messages can appear again afterwards.
        if (_slaveFromPayloadLogged.Add((node, idSlave, slaveId)))
            _logger?.LogInformation(
                "PBS: node {Node} cell data on the slave-{IdSlave} CAN ID belongs to slave {Slave} (from payload)",
                node, idSlave, slaveId);
    }
}
