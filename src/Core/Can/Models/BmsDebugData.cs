using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BMS.Desktop.Core.Can.Models;

/// <summary>
/// Public data model for the BMS debug CAN message.
/// Includes signals whose Receiver/Multiplex_Indicator includes BMS.
/// </summary>
public record BmsDebugData
{
    /// <summary>
    /// Outer multiplexer selector. MUX 0 contains task/data signals; MUX 1 contains comms/fault/contactor/xbb signals.
    /// </summary>
    public required Byte MuxId { get; init; }

    /// <summary>
    /// MUX 0 - Signal Pack_Num: Pack Number 0= PACK0, 1=PACK1 [-] [-]
    /// </summary>
    public Byte? PackNum { get; init; }

    /// <summary>
    /// Both 2.0 - Signal No_Tasks: Number of tasks running in the pack [-] [-]
    /// </summary>
    public Byte? NoTasks { get; init; }

    /// <summary>
    /// Both 2.0 - Signal No_Uarts: Number of UART instances available [-] [-]
    /// </summary>
    public Byte? NoUarts { get; init; }

    /// <summary>
    /// Both 2.0 - Signal No_Spis: Number of SPI instances available [-] [-]
    /// </summary>
    public Byte? NoSpis { get; init; }

    /// <summary>
    /// Both 2.0 - Signal No_Cans: Number of CAN peripherals available [-] [-]
    /// </summary>
    public Byte? NoCans { get; init; }

    /// <summary>
    /// Both 2.0 - Signal No_I2cs: Number of I2C instances available [-] [-]
    /// </summary>
    public Byte? NoI2cs { get; init; }

    /// <summary>
    /// Both 2.0 - Signal No_Afes: Number of AFEs [-] [-]
    /// </summary>
    public Byte? NoAfes { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_00: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_01: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_02: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur02 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_03: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur03 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_04: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur04 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_05: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur05 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_06: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur06 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_07: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur07 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_08: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur08 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Dur_09: Rolling average task tick superloop execution duration [ms*1] [-]
    /// </summary>
    public UInt16? TaskDur09 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_00: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_01: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_02: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr02 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_03: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr03 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_04: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr04 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_05: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr05 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_06: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr06 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_07: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr07 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_08: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr08 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Task_Err_09: Superloop flow failure event [-] [-]
    /// </summary>
    public UInt16? TaskErr09 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Uart_Fail_00: UART error code [-] [-]
    /// </summary>
    public UInt16? UartFail00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Uart_Fail_01: UART error code [-] [-]
    /// </summary>
    public UInt16? UartFail01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Spi_Fail_00: SPI error code [-] [-]
    /// </summary>
    public UInt16? SpiFail00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Spi_Fail_01: SPI error code [-] [-]
    /// </summary>
    public UInt16? SpiFail01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Can_Rx_00: No of CAN messages received [-] [-]
    /// </summary>
    public UInt16? CanRx00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Can_Rx_01: No of CAN messages received [-] [-]
    /// </summary>
    public UInt16? CanRx01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Can_Rx_02: No of CAN messages received [-] [-]
    /// </summary>
    public UInt16? CanRx02 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Can_Fail_00: CAN error code [-] [-]
    /// </summary>
    public UInt16? CanFail00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Can_Fail_01: CAN error code [-] [-]
    /// </summary>
    public UInt16? CanFail01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Can_Fail_02: CAN error code [-] [-]
    /// </summary>
    public UInt16? CanFail02 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal I2c_Fail_00: I2C error code [-] [-]
    /// </summary>
    public UInt16? I2cFail00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal I2c_Fail_01: I2C error code [-] [-]
    /// </summary>
    public UInt16? I2cFail01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Isol_Fail_cnt: Insulation fault count [-] [-]
    /// </summary>
    public UInt16? IsolFailCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Can_Uds_Req_cnt: CAN diagnostic request counter [-] [-]
    /// </summary>
    public UInt16? CanUdsReqCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Contactor_Fail_cnt: Contactor failure count [-] [-]
    /// </summary>
    public UInt16? ContactorFailCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Rtc_Fail_cnt: RTC failure count [-] [-]
    /// </summary>
    public UInt16? RtcFailCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Eeprom_Fail_cnt: EEPROM failure count [-] [-]
    /// </summary>
    public UInt16? EepromFailCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Sbc_Fail_cnt: SBC failure count [-] [-]
    /// </summary>
    public UInt16? SbcFailCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Load_SW_Fail_cnt: Load switch fault count [-] [-]
    /// </summary>
    public UInt16? LoadSwFailCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Ext_Flash_fail_cnt: External Flash failure count [-] [-]
    /// </summary>
    public UInt16? ExtFlashFailCnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Fail_665_Cnt: DTC 665 fault count [-] [-]
    /// </summary>
    public UInt16? Fail665Cnt { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Afe_Fail_00: AFE fault count [-] [-]
    /// </summary>
    public UInt16? AfeFail00 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Afe_Fail_01: AFE fault count [-] [-]
    /// </summary>
    public UInt16? AfeFail01 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Afe_Fail_02: AFE fault count [-] [-]
    /// </summary>
    public UInt16? AfeFail02 { get; init; }

    /// <summary>
    /// Both 2.0 - Signal Afe_Fail_03: AFE fault count [-] [-]
    /// </summary>
    public UInt16? AfeFail03 { get; init; }

    /// <summary>
    /// MUX 1 - Signal Contactor_state_for_Charger: Contactor state for charger [-] [-]
    /// </summary>
    public Byte? ContactorState { get; init; }

    /// <summary>
    /// MUX 1 - Signal XBB_Req_Cnt: Count of XBB Requests [-] [-]
    /// </summary>
    public UInt16? XbbReqCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal Charger_Trig_cnt: Charger trigger count [-] [-]
    /// </summary>
    public UInt16? ChargerTrigCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal Dischrage_Trig_cnt: Discharge trigger count [-] [-]
    /// </summary>
    public UInt16? DischargeTrigCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal No_Cmus: CMU Count [-] [-]
    /// </summary>
    public Byte? NoCmus { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_00: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert00 { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_01: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert01 { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_02: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert02 { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_03: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert03 { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_04: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert04 { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_05: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert05 { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_06: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert06 { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Alert_07: CMU alert counter [-] [-]
    /// </summary>
    public UInt16? CmuAlert07 { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Rst_Raw_LO: MCU reset counter saved in RTC data [-] [-]
    /// </summary>
    public UInt16? McuRstRawLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Rst_Raw_HI: MCU reset counter saved in RTC data [-] [-]
    /// </summary>
    public UInt16? McuRstRawHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Rst_total_cnt: MCU reset count [-] [-]
    /// </summary>
    public UInt16? McuRstTotalCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Por_Cnt: MCU POR count [-] [-]
    /// </summary>
    public UInt16? McuPorCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Extpin_Cnt: MCU External pin counter (SBC / Privilege violation level 3) [-] [-]
    /// </summary>
    public UInt16? McuExtpinCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_WDT_Cnt: MCU WDT counter [-] [-]
    /// </summary>
    public UInt16? McuWdtCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Multi_Rst_Cnt: MCU multiple reset count (Investigate) [-] [-]
    /// </summary>
    public UInt16? McuMultiRstCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Undef_Cnt: MCU undefined reset count (Investigate) [-] [-]
    /// </summary>
    public UInt16? McuUndefCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Rst_time_LO: MCU reset time saved in RTC data [ms] [-]
    /// </summary>
    public UInt16? McuRstTsLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal MCU_Rst_time_HIGH: MCU reset time saved in RTC data [ms] [-]
    /// </summary>
    public UInt16? McuRstTsHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal SOC_Calib_status: Cell voltages used to determine True SOC [-] [-]
    /// </summary>
    public Byte? SocCalibStatus { get; init; }

    /// <summary>
    /// MUX 1 - Signal TrueSOC: SOC as per given input [-] [-]
    /// </summary>
    public Byte? TrueSoc { get; init; }

    /// <summary>
    /// MUX 1 - Signal OcvSoc_from_latest_comes_from_NVRAM: Latest OCV SOC comes from NVRAM [-] [-]
    /// </summary>
    public Byte? OcvSoc { get; init; }

    /// <summary>
    /// MUX 1 - Signal CMU_Reinit_Cnt: Count of CMU reinitialisations after errors [-] [-]
    /// </summary>
    public UInt16? CmuReinitCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal Err_Retry_Cnt: Count of retries post-errors [-] [-]
    /// </summary>
    public UInt16? ErrRetryCnt { get; init; }

    /// <summary>
    /// MUX 1 - Signal Isol_Res_LO: Latest insulation resistance value [-] [-]
    /// </summary>
    public UInt16? IsolResLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal Isol_Res_HI: Latest insulation resistance value [-] [-]
    /// </summary>
    public UInt16? IsolResHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal HV_Sense_LO: Latest SBC high voltage value [-] [-]
    /// </summary>
    public UInt16? HvSenseLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal HV_Sense_HI: Latest SBC high voltage value [-] [-]
    /// </summary>
    public UInt16? HvSenseHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal Load_Sense_LO: Latest load voltage value [-] [-]
    /// </summary>
    public UInt16? LoadSenseLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal Load_Sense_HI: Latest load voltage value [-] [-]
    /// </summary>
    public UInt16? LoadSenseHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal Batt_Sense_LO: Latest batt voltage value [-] [-]
    /// </summary>
    public UInt16? BattSenseLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal Batt_Sense_HI: Latest batt voltage value [-] [-]
    /// </summary>
    public UInt16? BattSenseHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal NTC_Beta_LO: LUT Beta [-] [-]
    /// </summary>
    public UInt16? NtcBetaLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal NTC_Beta_HI: LUT Beta [-] [-]
    /// </summary>
    public UInt16? NtcBetaHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal Shunt_Val_LO: LUT/Non-LUT Shunt Valid [-] [-]
    /// </summary>
    public UInt16? ShuntValLo { get; init; }

    /// <summary>
    /// MUX 1 - Signal Shunt_Val_HI: LUT/Non-LUT Shunt Valid [-] [-]
    /// </summary>
    public UInt16? ShuntValHi { get; init; }

    /// <summary>
    /// MUX 1 - Signal Pyro_Fuse_GPIO: Pyro Fuse GPIO Status [-] [-]
    /// </summary>
    public Byte? PyroFuseGpio { get; init; }

    /// <summary>
    /// MUX 1 - Signal Sys_Func_Status: Bit field where each bit represents a system function state (1=Normal, 0=Failure) [-] [-]
    /// </summary>
    public Byte? SysFuncStatus { get; init; }
}
