using System;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a debug info response (0x54)
/// Contains diagnostic and statistical information about BMS operation
/// Frame size: Variable, typically ~120+ bytes with scalar and variable fields
/// </summary>
public class EvDebugInfoResponse : IParsedFrame
{
    /// <summary>
    /// Command ID for debug info
    /// </summary>
    public byte CommandId => 0x54; // 84

    /// <summary>
    /// Pack number (0-7) indicating which battery pack this is from
    /// </summary>
    public byte PackNumber { get; set; }

    /// <summary>
    /// Nullable, so it stays null unless a value is assigned. It is not part of ToString.
    /// </summary>
    public byte? PackVersion { get; set; }

    /// <summary>
    /// Number of active RTOS tasks
    /// </summary>
    public byte NumberOfTasks { get; set; }

    /// <summary>
    /// Number of UART interfaces
    /// </summary>
    public byte NumberOfUarts { get; set; }

    /// <summary>
    /// Number of SPI interfaces
    /// </summary>
    public byte NumberOfSpis { get; set; }

    /// <summary>
    /// Number of CAN interfaces
    /// </summary>
    public byte NumberOfCans { get; set; }

    /// <summary>
    /// Number of I2C interfaces
    /// </summary>
    public byte NumberOfI2cs { get; set; }

    /// <summary>
    /// Isolation monitoring IC (ADM) read/write fail counter
    /// </summary>
    public ushort IsolationFailCounter { get; set; }

    /// <summary>
    /// Has no doc of its own. It is stored as a 16-bit counter like the fail counters around it, so
    /// it is limited to 0 to 65535.
    /// </summary>
    public ushort CanUdsRequestCounter { get; set; }

    /// <summary>
    /// Contactor driver fail counter
    /// </summary>
    public ushort ContactorDriverFailCounter { get; set; }

    /// <summary>
    /// Real-time clock fail counter
    /// </summary>
    public ushort RtcFailCounter { get; set; }

    /// <summary>
    /// EEPROM fail counter
    /// </summary>
    public ushort EepromFailCounter { get; set; }

    /// <summary>
    /// Safety system controller (SBC) read/write fail counter
    /// </summary>
    public ushort SbcFailCounter { get; set; }

    /// <summary>
    /// Load switch read/write fail counter
    /// </summary>
    public ushort LoadSwitchFailCounter { get; set; }

    /// <summary>
    /// External flash (MX25R6435F) fail counter
    /// </summary>
    public ushort ExternalFlashFailCounter { get; set; }

    /// <summary>
    /// Number of AFEs (Analog Front-End / BQ76952)
    /// </summary>
    public byte NumberOfAfes { get; set; }

    /// <summary>
    /// Sum of individual AFE (BQ76952) filed counters or module status flags.
    /// </summary>
    public ushort SixSixFiveFailCounter { get; set; }

    /// <summary>
    /// Bit 0: POS
    /// Bit 1: NEG
    /// Bit 2: PRE
    /// Bit 3: FAST_CHG
    /// </summary>
    public byte ContactorState { get; set; }

    /// <summary>
    /// One's counter about XBB requests through CAN
    /// </summary>
    public ushort XbbRequestCounter { get; set; }

    /// <summary>
    /// One's counter about charger and AC Trigger through IMD or User
    /// </summary>
    public ushort ChargerTriggerCounter { get; set; }

    /// <summary>
    /// One's counter about Discharge Trigger through User
    /// </summary>
    public ushort DischargeTriggerCounter { get; set; }

    /// <summary>
    /// Number of CMUs
    /// </summary>
    public byte NumberOfCmus { get; set; }

    /// <summary>
    /// MCU Reset Reason Raw u32
    /// Bit 0: Power On Reset
    /// Bit 1: External Pin Reset
    /// Bit 2: Watchdog Reset
    /// Bit 3: Multiple Reset
    /// </summary>
    public uint McuResetReasonRaw { get; set; }

    /// <summary>
    /// Total MCU reset counter
    /// </summary>
    public ushort McuResetTotalCounter { get; set; }

    /// <summary>
    /// MCU power-on reset counter
    /// </summary>
    public ushort McuPowerOnResetCounter { get; set; }

    /// <summary>
    /// MCU external pin reset counter
    /// </summary>
    public ushort McuExternalPinResetCounter { get; set; }

    /// <summary>
    /// MCU watchdog reset counter
    /// </summary>
    public ushort McuWatchdogResetCounter { get; set; }

    /// <summary>
    /// MCU multiple reset counter
    /// </summary>
    public ushort McuMultipleResetCounter { get; set; }

    /// <summary>
    /// MCU undefined reset counter
    /// </summary>
    public ushort McuUndefinedResetCounter { get; set; }

    /// <summary>
    /// Epoch timestamp of last reset
    /// </summary>
    public uint McuResetReasonTimestamp { get; set; }

    /// <summary>
    /// SOC Calibration Status Bitmask
    /// Bit 0 - OCV (Open Circuit Voltage)
    /// Bit 1 - For Charge
    /// Bit 2 - For Discharge
    /// Bit 3 - For SOC Control
    /// Bit 4 - 5 Actual SOC Calc mode:
    ///     0 - Load Line
    ///     1 - Energy counting
    ///     2 - Full Reset
    ///     3 - OCV calc
    /// </summary>
    public byte SocCalibrationStatus { get; set; }

    /// <summary>
    /// True SOC
    /// </summary>
    public byte TrueSoc { get; set; }

    /// <summary>
    /// OCV SOC
    /// </summary>
    public byte OcvSoc { get; set; }

    /// <summary>
    /// Number of times CMUs were re-identified and re-initialized
    /// </summary>
    public ushort CmuReinitCounter { get; set; }

    /// <summary>
    /// Error retry counter
    /// </summary>
    public ushort ErrorRetryCounter { get; set; }

    /// <summary>
    /// Isolation resistance (kΩ)
    /// </summary>
    public uint IsolationResistance { get; set; }

    /// <summary>
    /// HV Sense (mV)
    /// </summary>
    public uint HvSense { get; set; }

    /// <summary>
    /// Load Sense (mV)
    /// </summary>
    public uint LoadSense { get; set; }

    /// <summary>
    /// Battery Sense (mV)
    /// </summary>
    public uint BatterySense { get; set; }

    /// <summary>
    /// NTC Beta Value
    /// </summary>
    public ushort NtcBetaValue { get; set; }

    /// <summary>
    /// Shunt Value
    /// </summary>
    public ushort ShuntValue { get; set; }

    /// <summary>
    /// PyroFuse GPIO status
    /// 
    /// BOARD V1.1:
    /// 0: N/A
    /// 1: PY_IN
    /// 2: G_POS_O
    /// 3: G_NEG_O
    /// 
    /// BOARD V1.2:
    /// 0: N/A
    /// 1: PY_IN
    /// 2: G_POS_O
    /// 3: G_NEG_O
    /// 4: G_PYRO_O
    /// </summary>
    public byte PyroFuseGpioStatus { get; set; }

    /// <summary>
    /// Available power system functions:
    /// 0: N/A
    /// 1: BLE_5V
    /// 2: CELL_COMM
    /// 3: CELL_5V
    /// </summary>
    public byte SystemFunctionStatus { get; set; }

    /// <summary>
    /// Intervals between task runs
    /// Length: NumberOfTasks
    /// V1.1: ushort[11], V1.2: ushort[24]
    /// </summary>
    public ushort[] TaskDurations { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in each task
    /// </summary>
    public ushort[] TaskErrorCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in uarts
    /// V1.1: ushort[2], V1.2: ushort[6]
    /// </summary>
    public ushort[] UartFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in spis
    /// V1.1: ushort[1], V1.2: ushort[5]
    /// </summary>
    public ushort[] SpiFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in can rx queues
    /// V1.2 only: ushort[2]
    /// </summary>
    public ushort[] CanRxQueueFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in cans
    /// V1.1: ushort[1], V1.2: ushort[3]
    /// </summary>
    public ushort[] CanFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in i2cs
    /// V1.1: ushort[1], V1.2: ushort[5]
    /// </summary>
    public ushort[] I2cFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in a cells
    /// V1.1: ushort[1], V1.2: ushort[8]
    /// </summary>
    public ushort[] AfeFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of CMU interrupt alerts
    /// V1.1: ushort[1], V1.2: ushort[8]
    /// </summary>
    public ushort[] CmuInterruptAlertCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Prints the interface, AFE and CMU counts and the two bit masks only. The sense voltages, the
    /// counters and the per-task and per-interface arrays are omitted, whatever their length.
    /// </summary>
    public override string ToString()
    {
        // ContactorState is printed as two hex digits. For example, 0x03 means bit 0 (POS) and bit
        // 1 (NEG) are set, and 0x0C means PRE and FAST_CHG. ResetReasonRaw keeps all eight digits,
        // so high reserved bits still show.
        return $"EvDebugInfoResponse [Pack: {PackNumber}, Tasks: {NumberOfTasks}, " +
               $"UARTs: {NumberOfUarts}, SPIs: {NumberOfSpis}, CANs: {NumberOfCans}, I2Cs: {NumberOfI2cs}, " +
               $"AFEs: {NumberOfAfes}, CMUs: {NumberOfCmus}, " +
               $"Contactor: 0x{ContactorState:X2}, ResetReasonRaw: 0x{McuResetReasonRaw:X8}]";
    }
}
