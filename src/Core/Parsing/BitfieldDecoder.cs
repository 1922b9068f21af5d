/*
 * Turns raw status registers from the battery management system into lists of readable labels:
 * warnings, protections, info flags, errors, system errors, PF flags and auto-protection locks,
 * with base, extended and EV variants whose bit layouts differ. Each decoder tests a fixed set of
 * bit positions in ascending order and appends one label per set bit, so list order follows bit
 * order and untested bits are dropped without notice. The methods share no state. Only
 * DecodeProtectionsExtended builds on another decoder, appending to the list DecodeProtections
 * returns. The caller must pick the variant that matches the payload's layout.
 */
using System.Collections.Generic;

namespace BMS.Desktop.Core.Parsing
{
    /// <summary>
    /// Holds no fields, so nothing needs initialising and the decoders can be called in any order.
    /// </summary>
    public static class BitfieldDecoder
    {
        /// <summary>
        /// Decodes the base warnings word, bits 0 to 18. Example: 0x00000005 has bits 0 and 2 set,
        /// giving ["Cell over voltage warning", "Pack voltage over voltage warning"] in that order.
        /// A value of 0 gives an empty list, and bits 19 to 31 never add anything.
        /// </summary>
        public static List<string> DecodeWarnings(uint warnings)
        {
            // A new list is built per call, so callers can modify the result without affecting
            // later calls.
            var list = new List<string>();
            // Each test ANDs the word with a single-bit mask, so the checks are independent and
            // several labels can come from one word.
            if ((warnings & (1 << 0)) != 0) list.Add("Cell over voltage warning");
            if ((warnings & (1 << 1)) != 0) list.Add("Cell under voltage warning");
            if ((warnings & (1 << 2)) != 0) list.Add("Pack voltage over voltage warning");
            if ((warnings & (1 << 3)) != 0) list.Add("Pack voltage under voltage warning");
            if ((warnings & (1 << 4)) != 0) list.Add("Charging over current warning");
            if ((warnings & (1 << 5)) != 0) list.Add("Discharge over current warning");
            if ((warnings & (1 << 6)) != 0) list.Add("Cell Over temp during Charging Warning");
            if ((warnings & (1 << 7)) != 0) list.Add("Cell Under temp during Charging Warning");
            if ((warnings & (1 << 8)) != 0) list.Add("Cell Over temp during Discharging Warning");
            if ((warnings & (1 << 9)) != 0) list.Add("Cell Under temp during Discharging Warning");
            if ((warnings & (1 << 10)) != 0) list.Add("PCB Over temp Warning");
            if ((warnings & (1 << 11)) != 0) list.Add("PCB Under temp Warning");
            if ((warnings & (1 << 12)) != 0) list.Add("MOSFET Over temp Warning");
            if ((warnings & (1 << 13)) != 0) list.Add("MOSFET Under temp Warning");
            // From bit 14 on, this layout differs from DecodeWarningsExtended. Here bits 14 and 15
            // are cell high/low temperature, and Low SOC sits at bit 16 rather than 14, so the
            // same raw word decodes differently under the two methods.
            if ((warnings & (1 << 14)) != 0) list.Add("Cell high-temperature warning");
            if ((warnings & (1 << 15)) != 0) list.Add("Cell low-temperature warning");
            if ((warnings & (1 << 16)) != 0) list.Add("Low SOC Alarm_warning");
            if ((warnings & (1 << 17)) != 0) list.Add("Voltage difference warning");
            // Bit 18 is the highest bit this layout tests; for example 0x00040000 yields only the
            // balancing label.
            if ((warnings & (1 << 18)) != 0) list.Add("Balancing stopped due to high temperature");
            return list;
        }

        /// <summary>Base decoder for Extended Set 0x50 Warnings (18 bits).</summary>
        public static List<string> DecodeWarningsExtended(uint warnings)
        {
            // Bits 0 to 13 carry the same labels as DecodeWarnings, and the two layouts split at
            // bit 14. Example: 0x00004000 gives "Low SOC Alarm_warning" here but "Cell
            // high-temperature warning" from DecodeWarnings. Bits 18 to 31 are not tested.
            var list = new List<string>();
            if ((warnings & (1 << 0)) != 0) list.Add("Cell over voltage warning");
            if ((warnings & (1 << 1)) != 0) list.Add("Cell under voltage warning");
            if ((warnings & (1 << 2)) != 0) list.Add("Pack voltage over voltage warning");
            if ((warnings & (1 << 3)) != 0) list.Add("Pack voltage under voltage warning");
            if ((warnings & (1 << 4)) != 0) list.Add("Charging over current warning");
            if ((warnings & (1 << 5)) != 0) list.Add("Discharge over current warning");
            if ((warnings & (1 << 6)) != 0) list.Add("Cell Over temp during Charging Warning");
            if ((warnings & (1 << 7)) != 0) list.Add("Cell Under temp during Charging Warning");
            if ((warnings & (1 << 8)) != 0) list.Add("Cell Over temp during Discharging Warning");
            if ((warnings & (1 << 9)) != 0) list.Add("Cell Under temp during Discharging Warning");
            if ((warnings & (1 << 10)) != 0) list.Add("PCB Over temp Warning");
            if ((warnings & (1 << 11)) != 0) list.Add("PCB Under temp Warning");
            if ((warnings & (1 << 12)) != 0) list.Add("MOSFET Over temp Warning");
            if ((warnings & (1 << 13)) != 0) list.Add("MOSFET Under temp Warning");
            if ((warnings & (1 << 14)) != 0) list.Add("Low SOC Alarm_warning");
            if ((warnings & (1 << 15)) != 0) list.Add("Voltage difference warning");
            if ((warnings & (1 << 16)) != 0) list.Add("Balancing stopped due high temperature warning");
            // Bit 17 is the top of this layout and has no counterpart in DecodeWarnings.
            if ((warnings & (1 << 17)) != 0) list.Add("LPF filter temperature warning");
            return list;
        }

        /// <summary>
        /// Decodes the base protections word, bits 0 to 21. Unlike the warning layouts, bit 0 is
        /// voltage difference, so the cell and pack voltage flags sit one position higher. For
        /// example, 0x00000002 is cell over voltage here but cell under voltage in the warnings
        /// decoders.
        /// </summary>
        public static List<string> DecodeProtections(uint protections)
        {
            var list = new List<string>();
            if ((protections & (1 << 0)) != 0) list.Add("Voltage difference protection");
            if ((protections & (1 << 1)) != 0) list.Add("Cell over voltage protection");
            if ((protections & (1 << 2)) != 0) list.Add("Cell under voltage protection");
            if ((protections & (1 << 3)) != 0) list.Add("Pack over voltage protection");
            if ((protections & (1 << 4)) != 0) list.Add("Pack under voltage protection");
            if ((protections & (1 << 5)) != 0) list.Add("Charging over current protection");
            if ((protections & (1 << 6)) != 0) list.Add("Discharge over current protection");
            if ((protections & (1 << 7)) != 0) list.Add("Short circuit in discharge protection");
            if ((protections & (1 << 8)) != 0) list.Add("Cell Over temp during Charging Protection");
            if ((protections & (1 << 9)) != 0) list.Add("Cell Under temp during Charging Protection");
            if ((protections & (1 << 10)) != 0) list.Add("Cell Over temp during Discharging Protection");
            if ((protections & (1 << 11)) != 0) list.Add("Cell Under temp during Discharging Protection");
            if ((protections & (1 << 12)) != 0) list.Add("PCB Over temp Protection");
            if ((protections & (1 << 13)) != 0) list.Add("PCB Under temp Protection");
            if ((protections & (1 << 14)) != 0) list.Add("MOSFET Over temp Protection");
            if ((protections & (1 << 15)) != 0) list.Add("MOSFET Under temp Protection");
            // Bits 16 and 17 both report precharge aborts, told apart by cause (voltage or
            // current); bit 19 reports the main fuse.
            if ((protections & (1 << 16)) != 0) list.Add("Precharge Aborted Due to voltage protection");
            if ((protections & (1 << 17)) != 0) list.Add("Precharge Aborted Due to Current protection");
            if ((protections & (1 << 18)) != 0) list.Add("Deep Discharge Protection");
            if ((protections & (1 << 19)) != 0) list.Add("Main Fuse protection");
            if ((protections & (1 << 20)) != 0) list.Add("Low SOC protection");
            // Short circuit is split by direction: bit 7 is the discharge case and bit 21 the
            // charge case. A word with both set (0x00200080) therefore yields two separate labels.
            if ((protections & (1 << 21)) != 0) list.Add("Short circuit in charge protection");
            return list;
        }

        /// <summary>Extended fields for Protections command 0x80: base protections plus bits 24 and 25.</summary>
        public static List<string> DecodeProtectionsExtended(uint protections)
        {
            // Reuses DecodeProtections for bits 0 to 21 and appends to its list, so base labels
            // come first and the two extra labels, if any, follow in bit order. Example:
            // 0x01000001 gives ["Voltage difference protection", "Balance temperature
            // protection"]. Bits 22, 23 and 26 to 31 are tested by neither method and produce
            // nothing.
            var list = DecodeProtections(protections);
            // Unsigned shifts are used for these two positions; the resulting masks 0x01000000 and
            // 0x02000000 select bits 24 and 25.
            if ((protections & (1u << 24)) != 0) list.Add("Balance temperature protection");
            if ((protections & (1u << 25)) != 0) list.Add("LPF filter temperature protection");
            return list;
        }

        /// <summary>
        /// Decodes the 16-bit base info word, bits 0 to 12, where bits 0 and 1 report the discharge
        /// and charge MOSFETs separately. Example: 0x0003 gives ["Discharge MOSFET ON", "Charge
        /// MOSFET ON"]. Bits 13 to 15 are ignored.
        /// </summary>
        public static List<string> DecodeInfo(ushort info)
        {
            var list = new List<string>();
            if ((info & (1 << 0)) != 0) list.Add("Discharge MOSFET ON");
            if ((info & (1 << 1)) != 0) list.Add("Charge MOSFET ON");
            if ((info & (1 << 2)) != 0) list.Add("Pre-charge FET ON");
            if ((info & (1 << 3)) != 0) list.Add("Charger connected");
            if ((info & (1 << 4)) != 0) list.Add("Battery Fully charged");
            // Peripherals come in enabled/active pairs: heater 5–6, fan 7–8, buzzer 9–10 and LED
            // 11–12. A device that is enabled but idle sets only the lower bit of its pair.
            if ((info & (1 << 5)) != 0) list.Add("Heater enabled");
            if ((info & (1 << 6)) != 0) list.Add("Heater active");
            if ((info & (1 << 7)) != 0) list.Add("Fan enabled");
            if ((info & (1 << 8)) != 0) list.Add("Fan active");
            if ((info & (1 << 9)) != 0) list.Add("Buzzer enabled");
            if ((info & (1 << 10)) != 0) list.Add("Buzzer active");
            if ((info & (1 << 11)) != 0) list.Add("LED enabled");
            if ((info & (1 << 12)) != 0) list.Add("LED active");
            return list;
        }

        /// <summary>Extended Info command 0x90 fields (bits 0 and 2–7).</summary>
        public static List<string> DecodeInfoExtended(ushort info)
        {
            // Bit 1 is never tested here, so a value of 0x0002 yields an empty list, and bit 0
            // alone reports the combined MOSFET state. Bits 2 to 4 match DecodeInfo. Bits 5 to 7
            // are inverter flags where DecodeInfo has heater and fan flags, and bits 8 to 15 are
            // ignored.
            var list = new List<string>();
            if ((info & (1 << 0)) != 0) list.Add("Charge_Discharge MOSFET ON");
            if ((info & (1 << 2)) != 0) list.Add("Pre-charge FET ON");
            if ((info & (1 << 3)) != 0) list.Add("Charger connected");
            if ((info & (1 << 4)) != 0) list.Add("Battery Fully charged");
            if ((info & (1 << 5)) != 0) list.Add("Inverter connected");
            if ((info & (1 << 6)) != 0) list.Add("Inverter charge ON");
            if ((info & (1 << 7)) != 0) list.Add("Inverter discharge ON");
            return list;
        }

        /// <summary>
        /// Decodes the base errors word, bits 0 to 13; bits 14 to 31 are ignored. Example:
        /// 0x00000300 sets bits 8 and 9, giving ["Charge Mosfet Error", "Analog Front End Error"].
        /// </summary>
        public static List<string> DecodeErrors(uint errors)
        {
            var list = new List<string>();
            if ((errors & (1 << 0)) != 0) list.Add("Cell Voltage Invalid Error");
            if ((errors & (1 << 1)) != 0) list.Add("Cell Voltage Difference Error");
            if ((errors & (1 << 2)) != 0) list.Add("Over Current Charging Error");
            if ((errors & (1 << 3)) != 0) list.Add("Cell Temperature Error");
            if ((errors & (1 << 4)) != 0) list.Add("Environment Temperature Error");
            if ((errors & (1 << 5)) != 0) list.Add("FET Temperature Error");
            if ((errors & (1 << 6)) != 0) list.Add("GSNR Error");
            if ((errors & (1 << 7)) != 0) list.Add("Discharge Mosfet Error");
            if ((errors & (1 << 8)) != 0) list.Add("Charge Mosfet Error");
            if ((errors & (1 << 9)) != 0) list.Add("Analog Front End Error");
            if ((errors & (1 << 10)) != 0) list.Add("Real time clock Error");
            if ((errors & (1 << 11)) != 0) list.Add("Flash memory Communication Error");
            if ((errors & (1 << 12)) != 0) list.Add("EEPROM Communication Error");
            if ((errors & (1 << 13)) != 0) list.Add("System Initialization error");
            return list;
        }

        /// <summary>Decode SYSTEM_ERROR bitmask (32-bit) into human-readable strings.</summary>
        public static List<string> DecodeSystemError(uint systemError)
        {
            // Only bits 0 to 10 are tested, so higher system-error bits produce no label. Example:
            // 0x00000011 sets bits 0 and 4, giving the hardware check and CMU init failure labels.
            var list = new List<string>();
            if ((systemError & (1 << 0)) != 0) list.Add("HW check (TEMP&H, GYRO) Failed");
            if ((systemError & (1 << 1)) != 0) list.Add("RTC init Failed");
            if ((systemError & (1 << 2)) != 0) list.Add("EEPROM init Failed");
            if ((systemError & (1 << 3)) != 0) list.Add("Balancing init Failed");
            if ((systemError & (1 << 4)) != 0) list.Add("CMU init Failed");
            if ((systemError & (1 << 5)) != 0) list.Add("CMU first measurement Failed");
            if ((systemError & (1 << 6)) != 0) list.Add("INA229 init Failed");
            if ((systemError & (1 << 7)) != 0) list.Add("INA229 first measurement Failed");
            if ((systemError & (1 << 8)) != 0) list.Add("Current sensor Failed");
            if ((systemError & (1 << 9)) != 0) list.Add("IMD init Failed");
            if ((systemError & (1 << 10)) != 0) list.Add("BMS init Failed");
            return list;
        }

        // ============================================================================
        // EV MODE DECODE METHODS
        // ============================================================================

        /// <summary>
        /// EV Warnings (0x50): 16-bit warnings bitfield.
        /// Cell/pack voltage, current, cell temp, PCB temp, Low SOC, voltage difference warnings.
        /// </summary>
        public static List<string> DecodeWarningsEV(uint warnings)
        {
            // EV 0x50 bit order:
            // 0 Cell over voltage, 1 Cell under voltage, 2 Pack over voltage, 3 Pack under voltage,
            // 4 Charging over current, 5 Discharge over current,
            // 6–9 cell temp charge/discharge, 10 PCB overtemp, 11 PCB undertemp,
            // 12–13 cell overtemp/undertemp, 14 Low SOC, 15 Voltage difference.
            // FET/MOSFET temp warnings do NOT exist on EV 0x50.
            var list = new List<string>();
            // Bits 0 to 11 match DecodeWarnings apart from label spelling, but bits 12 and 13 here
            // take the cell high/low temperature meaning that DecodeWarnings puts at 14 and 15.
            // Example: 0x00001000 is "Cell high-temperature warning" here and "MOSFET Over temp
            // Warning" from DecodeWarnings.
            if ((warnings & (1 << 0)) != 0) list.Add("Cell over-voltage warning");
            if ((warnings & (1 << 1)) != 0) list.Add("Cell under-voltage warning");
            if ((warnings & (1 << 2)) != 0) list.Add("Pack over-voltage warning");
            if ((warnings & (1 << 3)) != 0) list.Add("Pack under-voltage warning");
            if ((warnings & (1 << 4)) != 0) list.Add("Charging over-current warning");
            if ((warnings & (1 << 5)) != 0) list.Add("Discharge over-current warning");
            if ((warnings & (1 << 6)) != 0) list.Add("Cell over-temperature during charging warning");
            if ((warnings & (1 << 7)) != 0) list.Add("Cell under-temperature during charging warning");
            if ((warnings & (1 << 8)) != 0) list.Add("Cell over-temperature during discharging warning");
            if ((warnings & (1 << 9)) != 0) list.Add("Cell under-temperature during discharging warning");
            if ((warnings & (1 << 10)) != 0) list.Add("PCB over-temperature warning");
            if ((warnings & (1 << 11)) != 0) list.Add("PCB under-temperature warning");
            if ((warnings & (1 << 12)) != 0) list.Add("Cell high-temperature warning");
            if ((warnings & (1 << 13)) != 0) list.Add("Cell low-temperature warning");
            if ((warnings & (1 << 14)) != 0) list.Add("Low SOC warning");
            if ((warnings & (1 << 15)) != 0) list.Add("Voltage difference warning");
            // Bits 16 to 31 are not tested, so the result covers a 16-bit field even though the
            // parameter is 32-bit.
            return list;
        }

        /// <summary>
        /// EV Protections (0x80): 19-bit protections bitfield.
        /// Cell/pack voltage, charging/discharge current, short circuit, cell and PCB temperature,
        /// pre-charge aborts, Deep Discharge, Main Fuse, Low SOC.
        /// </summary>
        public static List<string> DecodeProtectionsEV(uint protections)
        {
            // EV 0x80 protections bitfield:
            // Bits 0–15 voltage/current/temperature protections; 16 deep discharge; 17 Main Fuse; 18 Low SOC.
            // FET/MOSFET temperature protection bits do NOT exist on EV 0x80.
            var list = new List<string>();
            // Bits 0 to 13 follow DecodeProtections. With no MOSFET flags, the precharge, deep
            // discharge, main fuse and Low SOC flags move two positions down. Example: 0x00004000
            // is "Precharge aborted (voltage)" here but "MOSFET Over temp Protection" from
            // DecodeProtections.
            if ((protections & (1 << 0)) != 0) list.Add("Voltage difference protection");
            if ((protections & (1 << 1)) != 0) list.Add("Cell over-voltage protection");
            if ((protections & (1 << 2)) != 0) list.Add("Cell under-voltage protection");
            if ((protections & (1 << 3)) != 0) list.Add("Pack over-voltage protection");
            if ((protections & (1 << 4)) != 0) list.Add("Pack under-voltage protection");
            if ((protections & (1 << 5)) != 0) list.Add("Charging over-current protection");
            if ((protections & (1 << 6)) != 0) list.Add("Discharge over-current protection");
            // Bit 7 is a single short-circuit flag; there is no separate charge-direction bit like
            // bit 21 in DecodeProtections.
            if ((protections & (1 << 7)) != 0) list.Add("Short circuit protection");
            if ((protections & (1 << 8)) != 0) list.Add("Cell over-temperature during charging protection");
            if ((protections & (1 << 9)) != 0) list.Add("Cell under-temperature during charging protection");
            if ((protections & (1 << 10)) != 0) list.Add("Cell over-temperature during discharging protection");
            if ((protections & (1 << 11)) != 0) list.Add("Cell under-temperature during discharging protection");
            if ((protections & (1 << 12)) != 0) list.Add("PCB over-temperature protection");
            if ((protections & (1 << 13)) != 0) list.Add("PCB under-temperature protection");
            if ((protections & (1 << 14)) != 0) list.Add("Precharge aborted (voltage)");
            if ((protections & (1 << 15)) != 0) list.Add("Precharge aborted (current)");
            if ((protections & (1 << 16)) != 0) list.Add("Deep discharge detected");
            if ((protections & (1 << 17)) != 0) list.Add("Main fuse protection");
            if ((protections & (1 << 18)) != 0) list.Add("Low SOC protection");
            // Bit 18 is the highest tested; bits 19 to 31 are ignored.
            return list;
        }

        /// <summary>
        /// EV Info (0x90): 11-bit info bitfield.
        /// NO DISCHARGE_FET, CHARGE_FET, INVERTER bits.
        /// </summary>
        public static List<string> DecodeInfoEV(ushort info)
        {
            // EV 0x90 info bitfield:
            // bit 0 Charger, 1 Fully charged,
            // bit 2 Heater enabled, 3 Heater active, 4 LED enabled, 5 LED active,
            // 6 Buzzer enabled, 7 Buzzer active, 8 Fan enabled, 9 Fan active,
            // 10 Pre-charge FET.
            var list = new List<string>();
            // No position from 0 to 10 has the same meaning as in DecodeInfo. Bit 0 here is
            // charger connected, while DecodeInfo reads bit 0 as the discharge MOSFET. The
            // peripheral pairs run heater, LED, buzzer, fan rather than heater, fan, buzzer, LED.
            // Example: 0x0001 gives "Charger connected" here and "Discharge MOSFET ON" from
            // DecodeInfo.
            if ((info & (1 << 0)) != 0) list.Add("Charger connected");
            if ((info & (1 << 1)) != 0) list.Add("Battery fully charged");
            if ((info & (1 << 2)) != 0) list.Add("Heater enabled");
            if ((info & (1 << 3)) != 0) list.Add("Heater active");
            if ((info & (1 << 4)) != 0) list.Add("LED enabled");
            if ((info & (1 << 5)) != 0) list.Add("LED active");
            if ((info & (1 << 6)) != 0) list.Add("Buzzer enabled");
            if ((info & (1 << 7)) != 0) list.Add("Buzzer active");
            if ((info & (1 << 8)) != 0) list.Add("Fan enabled");
            if ((info & (1 << 9)) != 0) list.Add("Fan active");
            // Pre-charge FET is at bit 10 here, against bit 2 in DecodeInfo; bits 11 to 15 are
            // ignored.
            if ((info & (1 << 10)) != 0) list.Add("Pre-charge FET ON");
            return list;
        }

        /// <summary>
        /// EV Errors (0x60): 23-bit errors bitfield.
        /// </summary>
        public static List<string> DecodeErrorsEV(uint errors)
        {
            // EV 0x60 errors bitfield:
            // bit 0 voltage, 1 cell difference, 2 overcurrent charging, 3 cell temp,
            // bit 4 environment temp, 5 crash input, bit 6 service off,
            // 7 interlock feedback, 8 system monitoring, bits 9–10 AFE/RTC,
            // bit 11 Flash communication error, bit 12 EEPROM communication error,
            // 13 Reverse Current, 14 SBC, 15 Insulation Low, bit 16 CAN Communication,
            // bits 17–19 Precharge/Positive/Negative Contactor Feedback, 20 Insulation Ground,
            // bit 21 Open Wire, 22 Contactor Welded.
            var list = new List<string>();
            // Bits 0 to 4 and 9 to 12 keep the meanings of DecodeErrors with different label text,
            // while bits 5 to 8 and 13 upward are EV-only. Example: 0x00000020 gives "Crash input
            // error" here but "FET Temperature Error" from DecodeErrors.
            if ((errors & (1 << 0)) != 0) list.Add("Cell voltage abnormal");
            if ((errors & (1 << 1)) != 0) list.Add("Cell imbalance detected");
            if ((errors & (1 << 2)) != 0) list.Add("Over-current charging error");
            if ((errors & (1 << 3)) != 0) list.Add("Cell temperature error");
            if ((errors & (1 << 4)) != 0) list.Add("Environment temperature error");
            if ((errors & (1 << 5)) != 0) list.Add("Crash input error");
            if ((errors & (1 << 6)) != 0) list.Add("Service off");
            if ((errors & (1 << 7)) != 0) list.Add("Interlock feedback error");
            if ((errors & (1 << 8)) != 0) list.Add("System monitoring error");
            if ((errors & (1 << 9)) != 0) list.Add("AFE fault");
            if ((errors & (1 << 10)) != 0) list.Add("RTC fault");
            if ((errors & (1 << 11)) != 0) list.Add("Flash error");
            if ((errors & (1 << 12)) != 0) list.Add("EEPROM error");
            if ((errors & (1 << 13)) != 0) list.Add("Reverse current detected");
            if ((errors & (1 << 14)) != 0) list.Add("SBC fault");
            if ((errors & (1 << 15)) != 0) list.Add("Low insulation resistance");
            if ((errors & (1 << 16)) != 0) list.Add("CAN fault");
            if ((errors & (1 << 17)) != 0) list.Add("Precharge contactor feedback error");
            if ((errors & (1 << 18)) != 0) list.Add("Positive contactor feedback error");
            if ((errors & (1 << 19)) != 0) list.Add("Negative contactor feedback error");
            if ((errors & (1 << 20)) != 0) list.Add("Insulation ground error");
            if ((errors & (1 << 21)) != 0) list.Add("Open wire detected");
            // Bit 22 is the highest tested; bits 23 to 31 produce nothing.
            if ((errors & (1 << 22)) != 0) list.Add("Contactor welded");
            return list;
        }

        /// <summary>
        /// Decodes PF_FLAGS of 0x80 (Protections):
        /// bit0 short circuit, bit1 thermal runaway, bit2 deep discharge.
        /// </summary>
        public static List<string> DecodePfFlags(byte pfFlags)
        {
            // Only the low three bits of the byte are tested. Example: 0x05 gives ["Short-circuit
            // protection fault", "Deep-discharge protection fault"]; bits 3 to 7 are ignored.
            var list = new List<string>();
            if ((pfFlags & (1 << 0)) != 0) list.Add("Short-circuit protection fault");
            if ((pfFlags & (1 << 1)) != 0) list.Add("Thermal-runaway protection fault");
            if ((pfFlags & (1 << 2)) != 0) list.Add("Deep-discharge protection fault");
            return list;
        }

        /// <summary>
        /// Decodes AUTO_PROTECTION of 0x80 (Protections):
        /// bit0 overcurrent charge auto-locked, bit1 overcurrent discharge auto-locked,
        /// bit2 cell overvoltage, bit3 cell undervoltage,
        /// bit4 pack overvoltage, bit5 pack undervoltage.
        /// </summary>
        public static List<string> DecodeAutoProtection(ushort autoProtection)
        {
            var list = new List<string>();
            // Bits 0 to 5 are tested and bits 6 to 15 ignored. Example: 0x0030 sets bits 4 and 5,
            // giving the pack overvoltage and pack undervoltage auto-locked labels.
            if ((autoProtection & (1 << 0)) != 0) list.Add("Overcurrent charge auto-locked");
            if ((autoProtection & (1 << 1)) != 0) list.Add("Overcurrent discharge auto-locked");
            if ((autoProtection & (1 << 2)) != 0) list.Add("Cell overvoltage auto-locked");
            if ((autoProtection & (1 << 3)) != 0) list.Add("Cell undervoltage auto-locked");
            if ((autoProtection & (1 << 4)) != 0) list.Add("Pack overvoltage auto-locked");
            if ((autoProtection & (1 << 5)) != 0) list.Add("Pack undervoltage auto-locked");
            return list;
        }
    }
}
