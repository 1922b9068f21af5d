/*
 * Decodes the pack-limits frame into a PackLimitsData. The low nibble of byte 0 is a mux index,
 * and the other fields are single-bit flags read MSB-first through Unsigned, where position n is
 * bit n%8 of byte n/8. The mux index is stored but does not change which bits are read, so every
 * frame fills the same set of flags.
 */
using BMS.Desktop.Core.Can.Models;
using Microsoft.Extensions.Logging;
using static BMS.Desktop.Core.Can.Decoders.CanBitExtractor;
namespace BMS.Desktop.Core.Can.Decoders;
public static class PackLimitsDecoder
{
    /// <summary>
    /// The highest bit read is 63, the top bit of byte 7, so eight bytes are needed.
    /// </summary>
    private const int MinLength = 8;
    public static PackLimitsData? Decode(byte[] data, ILogger? logger = null)
    {
        if (data == null || data.Length < MinLength) { logger?.LogWarning("PackLimitsDecoder: invalid frame length {Len} (expected >= {Min})", data?.Length ?? -1, MinLength); return null; }
        // Reads bits 3 down to 0 of byte 0. For data[0]=0x82 this gives mux 2, and bit 7 of the
        // same byte sets DeepDischargeError to true.
        byte mux = (byte)CanBitExtractor.Unsigned(data, 3, 4);
        // Bytes 1, 2 and 3 repeat one eight-flag layout for MSL errors, MOL warnings and RSL
        // warnings in turn. Each runs from overtemperature charge at bit 0 of its byte to
        // undervoltage at bit 7. From bit 32 the layout has gaps: positions 36, 38, 40, 42, 47, 50
        // and 56 to 62 are not read, nor are bits 4 to 6 of byte 0.
        var r = new PackLimitsData
        {
            MuxIndex = mux,
            DeepDischargeError = Unsigned(data, 7, 1) != 0,
            OvertemperatureChargeMslError = Unsigned(data, 8, 1) != 0,
            UndertemperatureChargeMslError = Unsigned(data, 9, 1) != 0,
            OvertemperatureDischargeMslError = Unsigned(data, 10, 1) != 0,
            UndertemperatureDischargeMslError = Unsigned(data, 11, 1) != 0,
            CellOvercurrentChargeMslError = Unsigned(data, 12, 1) != 0,
            CellOvercurrentDischargeMslError = Unsigned(data, 13, 1) != 0,
            OvervoltageMslError = Unsigned(data, 14, 1) != 0,
            UndervoltageMslError = Unsigned(data, 15, 1) != 0,
            OvertemperatureChargeMolWarning = Unsigned(data, 16, 1) != 0,
            UndertemperatureChargeMolWarning = Unsigned(data, 17, 1) != 0,
            OvertemperatureDischargeMolWarning = Unsigned(data, 18, 1) != 0,
            UndertemperatureDischargeMolWarning = Unsigned(data, 19, 1) != 0,
            CellOvercurrentChargeMolWarning = Unsigned(data, 20, 1) != 0,
            CellOvercurrentDischargeMolWarning = Unsigned(data, 21, 1) != 0,
            OvervoltageMolWarning = Unsigned(data, 22, 1) != 0,
            UndervoltageMolWarning = Unsigned(data, 23, 1) != 0,
            OvertemperatureChargeRslWarning = Unsigned(data, 24, 1) != 0,
            UndertemperatureChargeRslWarning = Unsigned(data, 25, 1) != 0,
            OvertemperatureDischargeRslWarning = Unsigned(data, 26, 1) != 0,
            UndertemperatureDischargeRslWarning = Unsigned(data, 27, 1) != 0,
            CellOvercurrentChargeRslWarning = Unsigned(data, 28, 1) != 0,
            CellOvercurrentDischargeRslWarning = Unsigned(data, 29, 1) != 0,
            OvervoltageRslWarning = Unsigned(data, 30, 1) != 0,
            UndervoltageRslWarning = Unsigned(data, 31, 1) != 0,
            PositiveContactorError = Unsigned(data, 32, 1) != 0,
            NegativeContactorError = Unsigned(data, 33, 1) != 0,
            SlaveHardwareError = Unsigned(data, 34, 1) != 0,
            DaisyChainBaseCommunicationError = Unsigned(data, 35, 1) != 0,
            DaisyChainBaseCrcError = Unsigned(data, 37, 1) != 0,
            DaisyChainBaseVoltMeasOorError = Unsigned(data, 39, 1) != 0,
            DaisyChainBaseTempMeasOorError = Unsigned(data, 41, 1) != 0,
            StringCurrentMeasurementError = Unsigned(data, 43, 1) != 0,
            CoulombCountingMeasurementError = Unsigned(data, 44, 1) != 0,
            EnergyCountingMeasurementError = Unsigned(data, 45, 1) != 0,
            StringVoltageMeasurementError = Unsigned(data, 46, 1) != 0,
            PackVoltageMeasurementError = Unsigned(data, 48, 1) != 0,
            OpenWireError = Unsigned(data, 49, 1) != 0,
            CellTemperaturePlausibilityError = Unsigned(data, 51, 1) != 0,
            CellVoltagePlausibilityError = Unsigned(data, 52, 1) != 0,
            StringVoltagePlausibilityError = Unsigned(data, 53, 1) != 0,
            TemperatureSpreadPlausibilityError = Unsigned(data, 54, 1) != 0,
            VoltageSpreadPlausibilityError = Unsigned(data, 55, 1) != 0,
            StringOvercurrentError = Unsigned(data, 63, 1) != 0,
        };
        // Only the mux is logged; the flags are returned without any summary.
        logger?.LogDebug("PackLimitsDecoder: Mux={Mux}", mux);
        return r;
    }
}
