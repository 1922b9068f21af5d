/*
 * Collects decoded CAN telemetry messages into one lock-guarded store that the UI reads as a
 * consistent snapshot. Each Apply overload takes one decoded message type, converts its readings
 * to integer centi-units, writes them into fixed-size arrays or scalar fields, and stamps the
 * matching LastUpdated time. Multiplexed chunk messages for cell voltages, temperatures and PCB
 * temperatures are tracked by mux index so that a dataset can be flagged complete, and a UI
 * readiness flag is raised at that moment. The Reset methods clear tracking or readiness so a
 * fresh cycle can start. GetSnapshot copies everything under the same lock, so readers never see a
 * half-applied update.
 */
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.State;

public sealed class BmsStateStore
{
    /// <summary>
    /// Optional; every log call uses ?., so the store works without a logger.
    /// </summary>
    private readonly ILogger<BmsStateStore>? _logger;

    /// <summary>
    /// UTC time of the most recent Apply of the matching message kind; it keeps the default
    /// DateTime value until the first such message arrives.
    /// </summary>
    public DateTime LastUpdated_PackValues { get; private set; }
    public DateTime LastUpdated_CellVoltages { get; private set; }
    public DateTime LastUpdated_Temperatures { get; private set; }
    public DateTime LastUpdated_AuxiliaryTemps { get; private set; }
    public DateTime LastUpdated_PcbTemperatures { get; private set; }
    public DateTime LastUpdated_State { get; private set; }
    public DateTime LastUpdated_PackLimits { get; private set; }

    /// <summary>
    /// Guards every field below. Each Apply, query, reset and GetSnapshot takes it, so writes from
    /// the receive path and reads from the UI never interleave.
    /// </summary>
    private readonly object _lock = new();

    // ── CAN telemetry (canonical units: cA, mV, cV) ──────────────────────────
    private short  _currentCentiA;
    private uint   _packVoltageCentiV;
    private byte   _soc;
    private byte   _soh;
    /// <summary>
    /// Fixed capacity of 216 cells; chunk entries whose index falls at or beyond this are dropped.
    /// </summary>
    private readonly ushort[] _voltages = new ushort[216];
    private readonly bool[]   _cellVoltageConsidered = new bool[216];
    /// <summary>
    /// Number of leading slots covered by the highest chunk end seen so far. It only grows, and it
    /// bounds the copy in GetSnapshot.
    /// </summary>
    private int    _cellCount;
    private bool   _voltagesComplete;
    // UI readiness flags — set once when dataset is first complete, cleared on connect.
    private bool   _cellVoltageUiReady;
    /// <summary>
    /// Distinct mux indices seen since the last ResetVoltagesMuxTracking; together with
    /// _highestVoltagesMux it decides completeness.
    /// </summary>
    private readonly HashSet<int> _receivedVoltagesMux = [];
    /// <summary>
    /// -1 means no chunk yet. ResetVoltagesMuxTracking does not clear it, so after a reset the same
    /// number of distinct mux frames is needed again.
    /// </summary>
    private int    _highestVoltagesMux = -1;

    private readonly short[]  _temps = new short[180]; // centi-°C (×100)
    private readonly bool[]   _tempConsidered = new bool[180];
    private int    _tempCount;
    private bool   _tempsComplete;
    private bool   _temperatureUiReady;
    private readonly HashSet<int>  _receivedTempsMux = [];
    private int    _highestTempsMux = -1;

    // ── Auxiliary temperature sensors (centi-°C) ──────────────────────────────
    private short? _coolantInTempCentiC;
    private short? _coolantOutTempCentiC;
    private short? _envTemp0CentiC;
    private short? _envTemp1CentiC;
    private short? _minPcbTempCentiC;
    private short? _maxPcbTempCentiC;

    // ── Per-unit PCB temperatures (12 sensors, centi-°C) ─────────────────────
    private const int PcbSensorCount = 12;
    private readonly short[] _pcbTemps = new short[PcbSensorCount];
    private readonly bool[]  _pcbTempConsidered = new bool[PcbSensorCount];
    private int     _pcbTempCount;
    private bool    _pcbTempsComplete;
    private bool    _pcbTemperatureUiReady;

    private readonly HashSet<int> _receivedPcbTempsMux = [];
    private int    _highestPcbTempsMux = -1;

    // ── Cell balancing status ─────────────────────────────────────────────────
    private readonly bool[] _balancingBits    = new bool[144];
    private bool            _balancingComplete;
    private bool            _balancingUiReady;

    private readonly HashSet<int> _receivedBalancingMux = [];

    // ── BMS state summary ─────────────────────────────────────────────────────
    private byte _bmsStateRaw;
    /// <summary>
    /// Last state message as received; _bmsStateRaw holds its raw byte alongside it.
    /// </summary>
    private BmsStateData? _bmsState;

    // ── Dynamic pack limits ───────────────────────────────────────────────────
    private PackLimitsData? _packLimits;

    public BmsStateStore(ILogger<BmsStateStore>? logger = null)
    {
        _logger = logger;
    }

    public void Apply(PackValues v)
    {
        lock (_lock)
        {
            // Scaled to centi-amps, rounded to the nearest count and clamped to the short range
            // before the cast, so it cannot wrap. For example, 12.345 A becomes 1234, -9.870 A
            // becomes -987, and 400 A would be 40000 and is clamped to 32767.
            _currentCentiA = (short)Math.Clamp(Math.Round(v.CurrentA * 100.0), short.MinValue, short.MaxValue);
            // Rounded the same way; negative voltages are floored to 0 because the field is
            // unsigned. For example, 812.34 V becomes 81234 cV.
            _packVoltageCentiV = (uint)Math.Max(0.0, Math.Round(v.VoltageV * 100.0));
            LastUpdated_PackValues = DateTime.UtcNow;
        }
        _logger?.LogTrace("BmsStateStore.Apply(PackValues): Voltage={V}cV Current={C}cA", _packVoltageCentiV, _currentCentiA);
    }

    public void Apply(PackStateEstimation s)
    {
        lock (_lock)
        {
            // Clamped to 0–100 and then cast, which drops the fraction, so 87.9 % becomes 87 and
            // 104 % becomes 100.
            _soh = (byte)Math.Clamp(s.SohPercent, 0.0, 100.0);
        }
        _logger?.LogTrace("BmsStateStore.Apply(PackStateEstimation): SOH={Soh}%", _soh);
    }

    public void Apply(StringStateSoc s)
    {
        lock (_lock)
        {
            // Same clamp and truncation as SOH; for example, -2.5 % becomes 0.
            _soc = (byte)Math.Clamp(s.SocPercent, 0.0, 100.0);
        }
        _logger?.LogTrace("BmsStateStore.Apply(StringStateSoc): SOC={Soc}%", _soc);
    }

    /// <summary>
    /// Writes one multiplexed slice of cell voltages starting at BaseIndex, then updates the mux
    /// bookkeeping. CellVoltageConsidered is read with the same index as VoltagesMv, so it must be
    /// at least as long.
    /// </summary>
    public void Apply(CellVoltageChunk c)
    {
        lock (_lock)
        {
            for (int i = 0; i < c.VoltagesMv.Length; i++)
            {
                int idx = c.BaseIndex + i;
                // Entries past the 216-slot capacity are ignored; with BaseIndex 210 and 8
                // voltages, indices 210–215 are stored and the last two are dropped.
                if (idx < _voltages.Length)
                {
                    _voltages[idx] = c.VoltagesMv[i];
                    _cellVoltageConsidered[idx] = c.CellVoltageConsidered[i];
                }
            }

            // The same example gives end = min(218, 216) = 216, which raises _cellCount if it was
            // lower. Lower slots that were never written then appear as 0 mV in the snapshot.
            int end = Math.Min(c.BaseIndex + c.VoltagesMv.Length, _voltages.Length);
            if (end > _cellCount) _cellCount = end;

            // Track received mux indices
            _receivedVoltagesMux.Add(c.MuxIndex);
            if (c.MuxIndex > _highestVoltagesMux)
                _highestVoltagesMux = c.MuxIndex;

            // All mux frames from 0 to _highestVoltagesMux must be received to consider complete
            int expectedMuxCount = _highestVoltagesMux + 1;
            bool wasComplete = _voltagesComplete;
            // Completion compares the count of distinct mux indices with the highest index plus
            // one. If mux 0 arrives alone the check passes (1 of 1). When mux 2 arrives it drops
            // back to false (2 of 3), and it becomes true again once mux 1 arrives.
            _voltagesComplete = _receivedVoltagesMux.Count >= expectedMuxCount;
            LastUpdated_CellVoltages = DateTime.UtcNow;
            
            // The readiness flag is raised only on a false-to-true transition and is never lowered
            // here; only ResetMuxUiReadiness clears it.
            if (_voltagesComplete && !wasComplete)
            {
                _cellVoltageUiReady = true; // dataset complete – UI can render
                _logger?.LogInformation("[CAN][CellVoltages] dataset complete → {Count}/{Expected} mux frames received",
                    _receivedVoltagesMux.Count, expectedMuxCount);
            }
            else
                _logger?.LogTrace("[CAN][CellVoltages] mux {Mux}/{Expected} received (base={Base}, cellCount={CellCount})",
                    c.MuxIndex, expectedMuxCount, c.BaseIndex, _cellCount);
        }
    }

    /// <summary>
    /// Same slice, capacity and completion logic as the cell-voltage overload, applied to the 180
    /// temperature slots.
    /// </summary>
    public void Apply(TemperatureChunk t)
    {
        lock (_lock)
        {
            for (int i = 0; i < t.TempsC.Length; i++)
            {
                int idx = t.BaseIndex + i;
                if (idx < _temps.Length)
                {
                    // The product is cast to short, which truncates toward zero, so 23.456 °C
                    // becomes 2345 centi-°C and -5.5 °C becomes -550.
                    _temps[idx] = (short)(t.TempsC[i] * 100); // °C → centi-°C
                    _tempConsidered[idx] = t.TempConsidered[i];
                }
            }

            int end = Math.Min(t.BaseIndex + t.TempsC.Length, _temps.Length);
            if (end > _tempCount) _tempCount = end;

            // Track received mux indices
            _receivedTempsMux.Add(t.MuxIndex);
            if (t.MuxIndex > _highestTempsMux)
                _highestTempsMux = t.MuxIndex;

            // All mux frames from 0 to _highestTempsMux must be received to consider complete
            int expectedMuxCount = _highestTempsMux + 1;
            bool wasComplete = _tempsComplete;
            _tempsComplete = _receivedTempsMux.Count >= expectedMuxCount;
            LastUpdated_Temperatures = DateTime.UtcNow;
            
            if (_tempsComplete && !wasComplete)
            {
                _temperatureUiReady = true; // dataset complete – UI can render
                _logger?.LogInformation("[CAN][Temperatures] dataset complete → {Count}/{Expected} mux frames received",
                    _receivedTempsMux.Count, expectedMuxCount);
            }
            else
                _logger?.LogTrace("[CAN][Temperatures] mux {Mux}/{Expected} received (base={Base}, tempCount={TempCount})",
                    t.MuxIndex, expectedMuxCount, t.BaseIndex, _tempCount);
        }
    }

    /// <summary>
    /// Replaces the previous state wholesale. The raw byte and the object are set together inside
    /// the lock, so a snapshot never pairs values from different messages.
    /// </summary>
    public void Apply(BmsStateData b)
    {
        lock (_lock)
        {
            _bmsStateRaw = b.StateRaw;
            _bmsState = b;
            LastUpdated_State = DateTime.UtcNow;
        }
        _logger?.LogTrace("BmsStateStore.Apply(BmsStateData): raw={Raw} warn={Warn} err={Err}",
            _bmsStateRaw, b.HasWarning, b.HasError);
    }

    /// <summary>
    /// Keeps only the latest limits message whatever mux it carries, so a message for one mux
    /// replaces data from another.
    /// </summary>
    public void Apply(PackLimitsData limits)
    {
        lock (_lock)
        {
            _packLimits = limits;
            LastUpdated_PackLimits = DateTime.UtcNow;
        }
        _logger?.LogTrace("BmsStateStore.Apply(PackLimitsData): mux={Mux}", limits.MuxIndex);
    }

    public void Apply(PackMinimumMaximumValuesData data)
    {
        lock (_lock)
        {
            // Mux 0 carries the coolant inlet and outlet readings, and mux 1 carries the
            // environment and PCB min/max readings. Any other mux index changes nothing and leaves
            // the timestamp alone, though it is still traced below.
            if (data.MuxIndex == 0)
            {
                // A missing reading overwrites any earlier value with null rather than keeping it.
                // Present values are scaled by 100 and truncated like the chunk temperatures.
                _coolantInTempCentiC = data.CoolantInTemperature.HasValue
                    ? (short)(data.CoolantInTemperature.Value * 100) : null;
                _coolantOutTempCentiC = data.CoolantOutTemperature.HasValue
                    ? (short)(data.CoolantOutTemperature.Value * 100) : null;
                LastUpdated_AuxiliaryTemps = DateTime.UtcNow;
            }
            else if (data.MuxIndex == 1)
            {
                _envTemp0CentiC  = data.EnvTemperature0.HasValue    ? (short)(data.EnvTemperature0.Value  * 100) : null;
                _envTemp1CentiC  = data.EnvTemperature1.HasValue    ? (short)(data.EnvTemperature1.Value  * 100) : null;
                _minPcbTempCentiC = data.MinPcbTemperature.HasValue ? (short)(data.MinPcbTemperature.Value * 100) : null;
                _maxPcbTempCentiC = data.MaxPcbTemperature.HasValue ? (short)(data.MaxPcbTemperature.Value * 100) : null;
                LastUpdated_AuxiliaryTemps = DateTime.UtcNow;
            }
        }
        _logger?.LogTrace("BmsStateStore.Apply(PackMinimumMaximumValuesData): mux={Mux}", data.MuxIndex);
    }

    /// <summary>
    /// Same pattern as the temperature overload, but writing into the 12 PCB sensor slots.
    /// </summary>
    public void Apply(PcbTemperatureChunk t)
    {
        lock (_lock)
        {
            for (int i = 0; i < t.TempsC.Length; i++)
            {
                int idx = t.BaseIndex + i;
                if (idx < _pcbTemps.Length)
                {
                    _pcbTemps[idx] = (short)(t.TempsC[i] * 100);
                    _pcbTempConsidered[idx] = t.TempConsidered[i];
                }
            }

            int end = Math.Min(t.BaseIndex + t.TempsC.Length, _pcbTemps.Length);
            if (end > _pcbTempCount) _pcbTempCount = end;

            // Track received mux indices
            _receivedPcbTempsMux.Add(t.MuxIndex);
            if (t.MuxIndex > _highestPcbTempsMux)
                _highestPcbTempsMux = t.MuxIndex;

            // All mux frames from 0 to _highestPcbTempsMux must be received to consider complete
            int expectedMuxCount = _highestPcbTempsMux + 1;
            bool wasComplete = _pcbTempsComplete;
            _pcbTempsComplete = _receivedPcbTempsMux.Count >= expectedMuxCount;
            LastUpdated_PcbTemperatures = DateTime.UtcNow;
            
            if (_pcbTempsComplete && !wasComplete)
            {
                _pcbTemperatureUiReady = true; // dataset complete – UI can render
                _logger?.LogInformation("[CAN][PcbTemperatures] dataset complete → {Count}/{Expected} mux frames received",
                    _receivedPcbTempsMux.Count, expectedMuxCount);
            }
            else
                _logger?.LogTrace("[CAN][PcbTemperatures] mux {Mux}/{Expected} received (base={Base}, pcbCount={PcbCount})",
                    t.MuxIndex, expectedMuxCount, t.BaseIndex, _pcbTempCount);
        }
    }

    /// <summary>
    /// Balancing bits are sparse: each slice overwrites only its own range and leaves bits from
    /// earlier slices unchanged, so a bit stays set until a later slice for that range clears it.
    /// </summary>
    public void Apply(BalancingStatusChunk chunk)
    {
        lock (_lock)
        {
            // Do NOT clear the array - just update the bits that were received.
            for (int i = 0; i < chunk.Bits.Length; i++)
            {
                int idx = chunk.BaseIndex + i;
                if (idx < _balancingBits.Length)
                    _balancingBits[idx] = chunk.Bits[i];
            }

            // Track received mux indices
            _receivedBalancingMux.Add(chunk.MuxIndex);
            
            // Enable UI readiness immediately on first receipt (for responsive display)
            if (!_balancingUiReady)
            {
                _balancingUiReady = true;
                _logger?.LogInformation("[CAN][BalancingStatus] UI ready after first mux frame (sparse transmission mode)");
            }
            
            // Marked as complete as soon as any frame arrives
            _balancingComplete = true;
            
            _logger?.LogTrace("[CAN][BalancingStatus] mux {Mux} received (base={Base}, total muxes so far: {Count})",
                chunk.MuxIndex, chunk.BaseIndex, _receivedBalancingMux.Count);
        }
    }

    /// <summary>
    /// Each query reads a single flag under the lock; use GetSnapshot for a consistent view of
    /// several values together.
    /// </summary>
    public bool IsVoltagesComplete()
    {
        lock (_lock) return _voltagesComplete;
    }

    public bool IsTemperaturesComplete()
    {
        lock (_lock) return _tempsComplete;
    }

    public bool IsPcbTemperaturesComplete()
    {
        lock (_lock) return _pcbTempsComplete;
    }

    public bool IsBalancingComplete()
    {
        lock (_lock) return _balancingComplete;
    }

    /// <summary>
    /// Clears only the received-mux set and the complete flag. Stored values, counts, the highest
    /// mux index and the UI readiness flag remain, so the UI keeps showing the old data while a new
    /// cycle is gathered.
    /// </summary>
    public void ResetVoltagesMuxTracking()
    {
        lock (_lock)
        {
            _receivedVoltagesMux.Clear();
            _voltagesComplete = false;
        }
    }

    public void ResetTempsMuxTracking()
    {
        lock (_lock)
        {
            _receivedTempsMux.Clear();
            _tempsComplete = false;
        }
    }

    public void ResetPcbTempsMuxTracking()
    {
        lock (_lock)
        {
            _receivedPcbTempsMux.Clear();
            _pcbTempsComplete = false;
        }
    }

    /// <summary>
    /// For balancing, the very next frame sets completion again.
    /// </summary>
    public void ResetBalancingMuxTracking()
    {
        lock (_lock)
        {
            _receivedBalancingMux.Clear();
            _balancingComplete = false;
        }
    }

    /// <summary>
    /// Lowers all four readiness flags together. Each comes back only when its dataset completes
    /// again, or, for balancing, on the next frame.
    /// </summary>
    public void ResetMuxUiReadiness()
    {
        lock (_lock)
        {
            // Clear all UI readiness flags (for connect button)
            _cellVoltageUiReady = false;
            _temperatureUiReady = false;
            _pcbTemperatureUiReady = false;
            _balancingUiReady = false;
        }
    }

    /// <summary>Atomic snapshot of all state — prevents display tearing mid-render.</summary>
    internal BmsStateSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            // Each array is copied into a new one sized to its count, so the snapshot holds only
            // the covered slots and later Apply calls do not change it.
            var voltages = new ushort[_cellCount];
            Array.Copy(_voltages, voltages, _cellCount);

            var voltageConsidered = new bool[_cellCount];
            Array.Copy(_cellVoltageConsidered, voltageConsidered, _cellCount);

            var temps = new short[_tempCount];
            Array.Copy(_temps, temps, _tempCount);

            var tempConsidered = new bool[_tempCount];
            Array.Copy(_tempConsidered, tempConsidered, _tempCount);

            var pcbTemps = new short[_pcbTempCount];
            Array.Copy(_pcbTemps, pcbTemps, _pcbTempCount);

            var pcbTempConsidered = new bool[_pcbTempCount];
            Array.Copy(_pcbTempConsidered, pcbTempConsidered, _pcbTempCount);

            // Balancing bits have no count, so they are cloned at the full 144 length.
            var balancingBits = (bool[])_balancingBits.Clone();

            // BmsState and PackLimits are passed on as the stored references.
            return new BmsStateSnapshot
            {
                CurrentCentiA = _currentCentiA,
                PackVoltageCentiV = _packVoltageCentiV,
                Soc = _soc,
                Soh = _soh,
                CellVoltages = voltages,
                CellVoltageConsidered = voltageConsidered,
                Temperatures = temps,
                TemperatureConsidered = tempConsidered,
                CellCount = _cellCount,
                TempCount = _tempCount,
                VoltagesComplete = _voltagesComplete,
                TempsComplete = _tempsComplete,
                CellVoltageUiReady = _cellVoltageUiReady,
                TemperatureUiReady = _temperatureUiReady,
                CoolantInTempCentiC = _coolantInTempCentiC,
                CoolantOutTempCentiC = _coolantOutTempCentiC,
                EnvTemp0CentiC = _envTemp0CentiC,
                EnvTemp1CentiC = _envTemp1CentiC,
                MinPcbTempCentiC = _minPcbTempCentiC,
                MaxPcbTempCentiC = _maxPcbTempCentiC,
                PcbTemperatures = pcbTemps,
                PcbTempConsidered = pcbTempConsidered,
                PcbTempCount = _pcbTempCount,
                PcbTempsComplete = _pcbTempsComplete,
                PcbTemperatureUiReady = _pcbTemperatureUiReady,
                BalancingBits = balancingBits,
                BalancingComplete = _balancingComplete,
                BalancingUiReady = _balancingUiReady,
                BmsStateRaw = _bmsStateRaw,
                BmsState = _bmsState,
                PackLimits = _packLimits,
            };
        }
    }
}

/// <summary>Atomic snapshot returned by BmsStateStore.GetSnapshot() for consistent UI rendering.</summary>
internal readonly struct BmsStateSnapshot
{
    public short CurrentCentiA { get; init; }
    public uint PackVoltageCentiV { get; init; }
    public byte Soc { get; init; }
    public byte Soh { get; init; }
    /// <summary>
    /// Its length equals CellCount at snapshot time, and CellVoltageConsidered has the same length;
    /// Temperatures and TempCount pair the same way.
    /// </summary>
    public ushort[] CellVoltages { get; init; }
    public bool[] CellVoltageConsidered { get; init; }
    public short[] Temperatures { get; init; }
    public bool[] TemperatureConsidered { get; init; }
    public int CellCount { get; init; }
    public int TempCount { get; init; }
    public bool VoltagesComplete { get; init; }
    public bool TempsComplete { get; init; }
    public bool CellVoltageUiReady { get; init; }
    public bool TemperatureUiReady { get; init; }
    public short? CoolantInTempCentiC { get; init; }
    public short? CoolantOutTempCentiC { get; init; }
    public short? EnvTemp0CentiC { get; init; }
    public short? EnvTemp1CentiC { get; init; }
    public short? MinPcbTempCentiC { get; init; }
    public short? MaxPcbTempCentiC { get; init; }
    public short[] PcbTemperatures { get; init; }
    public bool[] PcbTempConsidered { get; init; }
    public int PcbTempCount { get; init; }
    public bool PcbTempsComplete { get; init; }
    public bool PcbTemperatureUiReady { get; init; }
    /// <summary>
    /// GetSnapshot always fills this with 144 entries; a default-constructed struct leaves every
    /// array property null.
    /// </summary>
    public bool[] BalancingBits { get; init; }
    public bool BalancingComplete { get; init; }
    public bool BalancingUiReady { get; init; }
    public byte BmsStateRaw { get; init; }
    public BmsStateData? BmsState { get; init; }
    public PackLimitsData? PackLimits { get; init; }
}
