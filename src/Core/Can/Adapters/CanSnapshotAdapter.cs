/*
 * Builds a dashboard snapshot from one GetSnapshot result of the CAN state store. It builds the
 * balancing bitmap and cell list, clamps counts to a byte, and inverts the UI-ready flags into
 * pending flags. Error and warning lists are delegated to CanAlertMapper. It then logs a debug
 * summary and returns the snapshot.
 */
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Adapters;

/// <summary>
/// Turns the accumulated raw-CAN state into the dashboard snapshot the UART path also produces,
/// in the same units: centi-amps, centi-volts, mV and centi-°C.
/// </summary>
public static class CanSnapshotAdapter
{
    public static DashboardSnapshotResponse ToSnapshot(BmsStateStore store, ILogger logger)
    {
        // Every field below is read from this single result s, not from the store.
        var s = store.GetSnapshot();

        // Balancing bits cover the known cells; bit i of byte i / 8 is cell i + 1, as on UART.
        int balancingCount = Math.Min(s.CellCount, s.BalancingBits.Length);
        // The byte count is rounded up, so 10 cells need 2 bytes. Cells beyond the shorter of
        // CellCount and BalancingBits are never marked.
        var bitmap = new byte[(balancingCount + 7) / 8];
        var balancingCells = new List<int>();
        for (int i = 0; i < balancingCount; i++)
        {
            if (!s.BalancingBits[i]) continue;
            // For example, i = 9 sets bit 1 of byte 1 and lists cell 10.
            bitmap[i / 8] |= (byte)(1 << (i % 8));
            balancingCells.Add(i + 1);
        }

        // Counts above 255 are clamped, so 300 cells report 255. BmsState carries the raw value
        // only when a decoded state exists.
        var snapshot = new DashboardSnapshotResponse
        {
            PackNumber = 1,
            Soc = s.Soc,
            Soh = s.Soh,
            PackVoltage = s.PackVoltageCentiV,
            Current = s.CurrentCentiA,
            CellCount = (byte)Math.Min(s.CellCount, 255),
            CellVoltages = s.CellVoltages,
            CellVoltageConsidered = s.CellVoltageConsidered,
            MuxCellVoltagesPending = !s.CellVoltageUiReady,
            Temperatures = s.Temperatures,
            TemperatureSensorCount = (byte)Math.Min(s.TempCount, 255),
            MuxTemperaturesPending = !s.TemperatureUiReady,
            PcbTemperatures = s.PcbTemperatures,
            PcbTempConsidered = s.PcbTempConsidered,
            MuxPcbTemperaturesPending = !s.PcbTemperatureUiReady,
            CoolantInTemperature = s.CoolantInTempCentiC,
            CoolantOutTemperature = s.CoolantOutTempCentiC,
            EnvTemperature0 = s.EnvTemp0CentiC,
            EnvTemperature1 = s.EnvTemp1CentiC,
            MinPcbTemperature = s.MinPcbTempCentiC,
            MaxPcbTemperature = s.MaxPcbTempCentiC,
            BalancingBitmap = bitmap,
            BalancingCells = balancingCells,
            BmsState = s.BmsState is null ? null : s.BmsStateRaw,
            ActiveErrors = CanAlertMapper.BuildErrorList(s.BmsState, s.PackLimits),
            ActiveWarnings = CanAlertMapper.BuildWarningList(s.BmsState, s.PackLimits),
        };

        // The log is written after the snapshot is built, so it shows the clamped counts.
        logger.LogDebug("CanSnapshotAdapter: SOC={Soc}% V={V}cV I={I}cA cells={Cells} temps={Temps} errors={Errors}",
            snapshot.Soc, snapshot.PackVoltage, snapshot.Current, snapshot.CellCount, snapshot.TemperatureSensorCount, snapshot.ActiveErrors.Count);
        return snapshot;
    }
}
