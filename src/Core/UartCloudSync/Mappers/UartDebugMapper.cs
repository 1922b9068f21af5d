/*
 * Turns a parsed BMS debug response into the cloud debug payload, with one overload for the full
 * debug frame and one for the EV debug frame. Both overloads use the same envelope: device id,
 * source "desktop", schema version 1, and a timestamp taken from the host clock at mapping time.
 * They both fill one UartDebugData. Most values are copied unchanged; a few are reshaped: a state
 * bitmask becomes a list of set bit indices, the telemetry status code gains a readable name, a
 * capacity is rescaled, and reserved bytes become hex text.
 */
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.UartCloudSync.Models;

namespace BMS.Desktop.Core.UartCloudSync.Mappers;

public static class UartDebugMapper
{
    /// <summary>
    /// Copies every field of the full debug frame. RealCapacity is divided by 100 and rounded to
    /// two places, so a raw 12345 becomes 123.45. The narrowing casts fit source values into the
    /// payload's ushort and byte widths. ReservedBytes becomes uppercase hex text, so bytes 0x0A
    /// and 0xFF give "0AFF". An empty array gives null, so the JSON leaves the key out.
    /// </summary>
    public static UartDebugPayload Map(DebugInfoResponse debug, string deviceUuid)
    {
        // The timestamp is the moment of mapping on the host, not a time read from the device as
        // the realtime mapper does.
        return new UartDebugPayload
        {
            DeviceUuid = deviceUuid,
            Source = "desktop",
            SchemaVersion = 1,
            Timestamp = DateTime.UtcNow,
            Data = new UartDebugData
            {
                PackNumber = debug.PackNumber,
                NumberOfTasks = debug.NumberOfTasks,

                TaskDurations = debug.TaskDurations,
                TaskErrorCounters = debug.TaskErrorCounters,
                UartFailCounters = debug.UartFailCounters,
                SpiFailCounters = debug.SpiFailCounters,
                CanFailCounters = debug.CanFailCounters,
                I2cFailCounters = debug.I2cFailCounters,

                InaSpiFailCounter = debug.InaSpiFailCounter,
                InaResetCounter = debug.InaResetCounter,
                RtcFailCounter = debug.RtcFailCounter,
                EepromFailCounter = debug.EepromFailCounter,
                GyroSensorFailCounter = debug.GyroSensorFailCounter,
                HumiditySensorFailCounter = debug.HumiditySensorFailCounter,
                ExternalFlashFailCounter = debug.ExternalFlashFailCounter,
                AfeFailCounter = debug.AfeFailCounter,
                ActiveMosfetState = GetActiveBitIndices(debug.MosfetState),

                InaInterruptCounter = debug.InaInterruptCounter,
                CmuInterruptAlertCounter = debug.CmuInterruptAlertCounter,
                GyroInterruptCounter = debug.GyroInterruptCounter,
                ScChgFlagInterruptCounter = debug.ScChgFlagInterruptCounter,
                ScDschgFlagInterruptCounter = debug.ScDschgFlagInterruptCounter,
                ScPrchgFlagInterruptCounter = debug.ScPrchgFlagInterruptCounter,
                ScChgControllerFlagInterruptCounter = debug.ScChgControllerFlagCounter,
                ScDschgControllerFlagInterruptCounter = debug.ScDschgControllerFlagCounter,
                OcChgFlagInterruptCounter = debug.OcChgFlagInterruptCounter,
                OcDschgFlagInterruptCounter = debug.OcDschgFlagInterruptCounter,

                McuResetReasonRaw = (ushort)debug.McuResetReasonRaw,
                McuResetReasonTotalCounter = debug.McuResetTotalCounter,
                McuPowerOnResetCounter = debug.McuPowerOnResetCounter,
                McuExternalPinResetCounter = debug.McuExternalPinResetCounter,
                McuWatchdogResetCounter = debug.McuWatchdogResetCounter,
                McuMultipleResetCounter = debug.McuMultipleResetCounter,
                McuUndefinedResetCounter = debug.McuUndefinedResetCounter,
                McuResetTimestamp = debug.McuResetReasonTimestamp,

                RealCapacity = (float)Math.Round(debug.RealCapacity / 100.0, 2),
                RealAvgSoc = debug.RealAvgSoc,
                RealMaxSoc = debug.RealMaxSoc,
                RealMinSoc = debug.RealMinSoc,

                CmuReinitCounter = debug.CmuReinitCounter,

                TelemetryStatus = debug.TelemetryStatus,
                TelemetryStatusName = GetTelemetryStatusName(debug.TelemetryStatus),
                TelemetryConnectCounter = (ushort)debug.TelemetryConnectCounter,
                TelemetryDisconnectCounter = (ushort)debug.TelemetryDisconnectCounter,
                SignalStrength = (byte)debug.SignalStrength,

                InaVbusVoltage = debug.InaVbusVoltage,
                OcvSoc = debug.OcvSoc,
                DischargeEnergyOverflowCounter = debug.DischargeEnergyOverflowCounter,
                SocCalibrationStatus = debug.SocCalibrationStatus,

                InverterCanCommReinitCounter = debug.InverterCanCommReinitCounter,
                InverterTxPassCounter = debug.InverterTxPassCounter,
                InverterRxFailCounter = debug.InverterRxFailCounter,
                InverterRxPassCounter = debug.InverterRxPassCounter,
                InverterRxCrcFailCounter = debug.InverterRxCrcFailCounter,

                ReservedBytes = debug.ReservedBytes.Length > 0
                    ? Convert.ToHexString(debug.ReservedBytes)
                    : null
            }
        };
    }

    /// <summary>
    /// Maps the smaller EV debug frame into the same UartDebugData shape, so the cloud sees one
    /// schema for both frames. Fields not set here keep their defaults: INA, gyro, humidity, AFE,
    /// interrupt, telemetry, capacity and real SOC values serialize as 0, and TelemetryStatusName
    /// as an empty string. The nullable inverter counters and ReservedBytes stay null and are
    /// omitted from the JSON. ActiveMosfetState is filled from ContactorState.
    /// </summary>
    public static UartDebugPayload Map(EvDebugInfoResponse debug, string deviceUuid)
    {
        return new UartDebugPayload
        {
            DeviceUuid = deviceUuid,
            Source = "desktop",
            SchemaVersion = 1,
            Timestamp = DateTime.UtcNow,
            Data = new UartDebugData
            {
                PackNumber       = debug.PackNumber,
                NumberOfTasks    = debug.NumberOfTasks,
                TaskDurations    = debug.TaskDurations,
                TaskErrorCounters= debug.TaskErrorCounters,
                UartFailCounters = debug.UartFailCounters,
                SpiFailCounters  = debug.SpiFailCounters,
                CanFailCounters  = debug.CanFailCounters,
                I2cFailCounters  = debug.I2cFailCounters,

                RtcFailCounter        = debug.RtcFailCounter,
                EepromFailCounter     = debug.EepromFailCounter,
                ExternalFlashFailCounter = debug.ExternalFlashFailCounter,
                ActiveMosfetState     = GetActiveBitIndices(debug.ContactorState),

                McuResetReasonRaw         = (ushort)debug.McuResetReasonRaw,
                McuResetReasonTotalCounter= debug.McuResetTotalCounter,
                McuPowerOnResetCounter    = debug.McuPowerOnResetCounter,
                McuExternalPinResetCounter= debug.McuExternalPinResetCounter,
                McuWatchdogResetCounter   = debug.McuWatchdogResetCounter,
                McuMultipleResetCounter   = debug.McuMultipleResetCounter,
                McuUndefinedResetCounter  = debug.McuUndefinedResetCounter,
                McuResetTimestamp         = debug.McuResetReasonTimestamp,

                OcvSoc               = debug.OcvSoc,
                CmuReinitCounter     = debug.CmuReinitCounter,
                SocCalibrationStatus = debug.SocCalibrationStatus,
            }
        };
    }

    /// <summary>
    /// Returns the positions of set bits in an 8-bit mask, lowest first: 0b0000_0101 gives [0, 2],
    /// and 0 gives an empty array. Which overload runs depends on the declared type of the field
    /// passed in.
    /// </summary>
    private static int[] GetActiveBitIndices(byte flags)
    {
        var result = new System.Collections.Generic.List<int>();
        for (int i = 0; i < 8; i++)
            if ((flags & (1 << i)) != 0) result.Add(i);
        return result.ToArray();
    }

    /// <summary>
    /// Same scan over all 32 bits, with 1u keeping the bit test in uint; 0x80000001 gives [0, 31].
    /// </summary>
    private static int[] GetActiveBitIndices(uint flags)
    {
        var result = new System.Collections.Generic.List<int>();
        for (int i = 0; i < 32; i++)
            if ((flags & (1u << i)) != 0) result.Add(i);
        return result.ToArray();
    }

    /// <summary>
    /// Codes 0, 1 and 2 get fixed names. Any other code yields "Unknown_" plus its number, such as
    /// "Unknown_7", so an unexpected status still produces a name instead of throwing.
    /// </summary>
    private static string GetTelemetryStatusName(byte status)
    {
        return status switch
        {
            0 => "Disconnected",
            1 => "Connected",
            2 => "Error",
            _ => $"Unknown_{status}"
        };
    }
}
