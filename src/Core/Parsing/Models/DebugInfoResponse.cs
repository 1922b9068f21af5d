using System;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a debug info response (0x54)
/// Contains diagnostic and statistical information about BMS operation
/// Frame size: Variable, typically ~120+ bytes with scalar and variable fields
/// </summary>
public class DebugInfoResponse : IParsedFrame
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
    /// INA219 SPI read/write fail counter
    /// </summary>
    public ushort InaSpiFailCounter { get; set; }

    /// <summary>
    /// INA219 reset counter
    /// </summary>
    public ushort InaResetCounter { get; set; }

    /// <summary>
    /// Real-time clock fail counter
    /// </summary>
    public ushort RtcFailCounter { get; set; }

    /// <summary>
    /// EEPROM fail counter
    /// </summary>
    public ushort EepromFailCounter { get; set; }

    /// <summary>
    /// Gyroscope sensor fail counter
    /// </summary>
    public ushort GyroSensorFailCounter { get; set; }

    /// <summary>
    /// Humidity sensor fail counter
    /// </summary>
    public ushort HumiditySensorFailCounter { get; set; }

    /// <summary>
    /// External flash (MX25R6435F) fail counter
    /// </summary>
    public ushort ExternalFlashFailCounter { get; set; }

    /// <summary>
    /// Sum of individual AFE (BQ76952) filed counters
    /// </summary>
    public ushort AfeFailCounter { get; set; }

    /// <summary>
    /// MOSFET state bit flags
    /// bit0: DDG
    /// bit1: DSG
    /// bit2: PDSG
    /// Others: Reserved
    /// </summary>
    public byte MosfetState { get; set; }

    /// <summary>
    /// Number of INA219 interrupts handled
    /// </summary>
    public ushort InaInterruptCounter { get; set; }

    /// <summary>
    /// Number of CMU interrupt alerts handled
    /// </summary>
    public ushort CmuInterruptAlertCounter { get; set; }

    /// <summary>
    /// Number of gyroscope interrupts handled
    /// </summary>
    public ushort GyroInterruptCounter { get; set; }

    /// <summary>
    /// Short circuit in charge interrupt counter
    /// </summary>
    public ushort ScChgFlagInterruptCounter { get; set; }

    /// <summary>
    /// Short circuit in discharge interrupt counter
    /// </summary>
    public ushort ScDschgFlagInterruptCounter { get; set; }

    /// <summary>
    /// Short circuit in precharge interrupt counter
    /// </summary>
    public ushort ScPrchgFlagInterruptCounter { get; set; }

    /// <summary>
    /// Short circuit in charge setup after protection counter
    /// </summary>
    public ushort ScChgControllerFlagCounter { get; set; }

    /// <summary>
    /// Short circuit in discharge setup after protection counter
    /// </summary>
    public ushort ScDschgControllerFlagCounter { get; set; }

    /// <summary>
    /// Over current in charge interrupt counter
    /// </summary>
    public ushort OcChgFlagInterruptCounter { get; set; }

    /// <summary>
    /// Over current in discharge interrupt counter
    /// </summary>
    public ushort OcDschgFlagInterruptCounter { get; set; }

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
    /// Available battery capacity (mAh)
    /// </summary>
    public ushort RealCapacity { get; set; }
    
    /// <summary>
    /// Real Avg SOC (%)
    /// </summary>
    public byte RealAvgSoc { get; set; }

    /// <summary>
    /// Real Max SOC (%)
    /// </summary>
    public byte RealMaxSoc { get; set; }

    /// <summary>
    /// Real Min SOC (%)
    /// </summary>
    public byte RealMinSoc { get; set; }

    /// <summary>
    /// Number of times CMUs were re-identified and re-initialized
    /// </summary>
    public ushort CmuReinitCounter { get; set; }

    /// <summary>
    /// Telemetry Status (0x00 if disconnected, 0x01 if connected)
    /// </summary>
    public byte TelemetryStatus { get; set; }

    /// <summary>
    /// Total number of times the module IP got assigned to this device
    /// </summary>
    public uint TelemetryConnectCounter { get; set; }

    /// <summary>
    /// Total number of times the module IP got removed from this device
    /// </summary>
    public uint TelemetryDisconnectCounter { get; set; }

    /// <summary>
    /// Signal strength (Integer part)
    /// </summary>
    public ushort SignalStrength { get; set; }

    /// <summary>
    /// Cached Input voltage from VBUS (V)
    /// </summary>
    public byte InaVbusVoltage { get; set; }
    
    /// <summary>
    /// OCV SOC
    /// </summary>
    public byte OcvSoc { get; set; }

    /// <summary>
    /// Overflow count of the timer that keeps track of discharge time
    /// </summary>
    public byte DischargeEnergyOverflowCounter { get; set; }

    /// <summary>
    /// SOC Calibration Status Bitmask
    /// </summary>
    public byte SocCalibrationStatus { get; set; }

    /// <summary>
    /// Number of times the inverter CAN comm was reinitialized by BMS
    /// </summary>
    public ushort? InverterCanCommReinitCounter { get; set; }

    /// <summary>
    /// Inverter CAN Tx pass counter
    /// </summary>
    public ushort? InverterTxPassCounter { get; set; }

    /// <summary>
    /// Inverter CAN Rx error counter
    /// </summary>
    public ushort? InverterRxFailCounter { get; set; }

    /// <summary>
    /// Inverter CAN Rx Packet pass counter
    /// </summary>
    public ushort? InverterRxPassCounter { get; set; }

    /// <summary>
    /// Inverter CAN Rx Packet crc fail counter
    /// </summary>
    public ushort? InverterRxCrcFailCounter { get; set; }

    /// <summary>
    /// Excess energy (J)
    /// </summary>
    public ushort? ExcessEnergy_J { get; set; }


    /// <summary>
    /// Energy check status
    /// 0: Within limit, 1: Limit reached
    /// </summary>
    public bool? EnergyCheck { get; set; }

    /// <summary>
    /// Voltage check status
    /// 0: Within limit, 1: Limit reached
    /// </summary>
    public bool? VoltageCheck { get; set; }

    /// <summary>
    /// Energy overload error status
    /// 0: OFF, 1: Error
    /// </summary>
    public bool? EnergyOverloadError { get; set; }

    /// <summary>
    /// Incomplete error status
    /// 0: OFF, 1: Error
    /// </summary>
    public bool? IncompleteError { get; set; }

    /// <summary>
    /// Intervals between task runs
    /// Length: NumberOfTasks
    /// </summary>
    public ushort[] TaskDurations { get; set; } = Array.Empty<ushort>();



    /// <summary>
    /// Number of errors encountered in each task
    /// Length: NumberOfTasks
    /// </summary>
    public ushort[] TaskErrorCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in uarts
    /// Length: NumberOfUarts
    /// </summary>
    public ushort[] UartFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in spis
    /// Length: NumberOfSpis
    /// </summary>
    public ushort[] SpiFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in cans
    /// Length: NumberOfCans
    /// </summary>
    public ushort[] CanFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Number of errors encountered in i2cs
    /// Length: NumberOfI2cs
    /// </summary>
    public ushort[] I2cFailCounters { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Reserved bytes (should all be 0)
    /// Length: (16 - NumberOfTasks - NumberOfUarts - NumberOfSpis - NumberOfCans - NumberOfI2cs)
    /// </summary>
    public byte[] ReservedBytes { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Summarises only the counts, the MOSFET bits, the reset reason and the SOC calibration byte.
    /// The per-device counters, the nullable inverter fields and the per-task and per-interface
    /// arrays are left out, so a log line never grows with NumberOfTasks or the interface counts.
    /// </summary>
    public override string ToString()
    {
        // The hex widths follow the property sizes: X2 for the byte masks and X8 for the 32-bit
        // reset reason. For example, MosfetState 0x06 means bit1 (DSG) and bit2 (PDSG) are set.
        // ResetReasonRaw 0x00000004 has only bit 2 (Watchdog Reset) set, and 0x00000005 adds bit 0
        // (Power On Reset). Leading zeros are kept, so every bit position stays readable.
        return $"DebugInfoResponse [Pack: {PackNumber}, Tasks: {NumberOfTasks}, " +
               $"UARTs: {NumberOfUarts}, SPIs: {NumberOfSpis}, CANs: {NumberOfCans}, I2Cs: {NumberOfI2cs}, " +
               $"MOSFET: 0x{MosfetState:X2}, ResetReasonRaw: 0x{McuResetReasonRaw:X8}, SocCal: 0x{SocCalibrationStatus:X2}]";
    }
}
