/*
 * Builds the cloud realtime payload from a dashboard snapshot. The timestamp comes from the
 * device, the envelope fields are shared with the debug payload, and the data section holds values
 * converted from hundredths into rounded units. Snapshot collections are copied into new arrays.
 */
using System;
using System.Linq;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.UartCloudSync.Models;

namespace BMS.Desktop.Core.UartCloudSync.Mappers;

public static class UartRealtimeMapper
{
    public static UartRealtimePayload Map(DashboardSnapshotResponse snapshot, string deviceUuid)
    {
        // Uses the device RTC time converted to UTC when BmsRtcTime.ToUtc returns a value, and
        // falls back to the host clock when it returns null.
        var timestamp = BmsRtcTime.ToUtc(snapshot.DeviceTimestamp) ?? DateTime.UtcNow;

        var payload = new UartRealtimePayload
        {
            DeviceUuid = deviceUuid,
            Source = "desktop",
            SchemaVersion = 1,
            Timestamp = timestamp
        };

        // Temperatures, current, pack voltage and both capacities arrive in hundredths and are
        // divided by 100 and rounded to two places, so a raw current of -1234 becomes -12.34; cell
        // voltages stay raw. BmsStateHelper receives the scaled but unrounded current.
        // ActiveSystemErrors is null, and so left out of the JSON, when the snapshot has no
        // SystemError value.
        var data = new UartRealtimeData
        {
            PackNumber = snapshot.PackNumber,
            XbbProtocolVersion = snapshot.EltelioProtocolVersion,
            CellVoltages = snapshot.CellVoltages,
            Temperatures = snapshot.Temperatures.Select(t => (float)Math.Round(t / 100.0, 2)).ToArray(),
            Current = (float)Math.Round(snapshot.Current / 100.0, 2),
            PackVoltage = (float)Math.Round(snapshot.PackVoltage / 100.0, 2),
            StoredCapacity = (float)Math.Round(snapshot.StoredCapacity / 100.0, 2),
            FullCapacity = (float)Math.Round(snapshot.FullCapacity / 100.0, 2),
            NumberOfCycles = snapshot.CycleCount,
            Soc = snapshot.Soc,
            Soh = snapshot.Soh,
            CellsBalancing = snapshot.BalancingCells.ToArray(),
            ActiveWarnings = snapshot.ActiveWarnings.ToArray(),
            ActiveProtections = snapshot.ActiveProtections.ToArray(),
            ActivePermanentFaults = snapshot.ActivePermanentFaults.ToArray(),
            ActiveAutoProtections = snapshot.ActiveAutoProtections.ToArray(),
            ActiveInfo = snapshot.ActiveInfo.ToArray(),
            ActiveErrors = snapshot.ActiveErrors.ToArray(),
            ActiveSystemErrors = snapshot.SystemError.HasValue ? snapshot.ActiveSystemErrors.ToArray() : null,
            BmsState = BmsStateHelper.GetStateString(snapshot.BmsState, snapshot.Current / 100.0),
            InverterChargeLimit = snapshot.InverterChargeLimit,
            InverterDischargeLimit = snapshot.InverterDischargeLimit,
            DischargeThroughputAs = snapshot.DischargeThroughputAs,
            EnergyFlowState = snapshot.EnergyFlowState
        };

        payload.Data = data;
        return payload;
    }
}
