/*
 * Byte-backed enum with two battery kinds: LFP (0) and NMC (1).
 */
namespace BMS.Desktop.Core.Parsing.Models;

public enum BatteryType : byte
{
    LFP,
    NMC
}
