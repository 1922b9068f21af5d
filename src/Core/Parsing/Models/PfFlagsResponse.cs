namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a PF flags + auto protection response (0x46 - command 70)
/// bit0 - short circuit PF
/// bit1 - Thermal runaway PF
/// bit2 - deep discharge PF
/// bit3-7 - Reserved
/// 
/// Bit0: Over Current Charge auto protection
/// Bit1: Over Current Discharge auto protection
/// Bit2: Cell Overvoltage auto protection
/// Bit3: Cell Undervoltage auto protection
/// Bit4: Pack Overvoltage auto protection
/// Bit5: Pack Undervoltage auto protection
/// Bit6-11: Reserved
/// Bit12-15: Unused
/// </summary>
public class PfFlagsResponse : IParsedFrame
{
    /// <summary>
    /// Four bytes is pack (1) + PfFlags (1) + AutoProtection (2).
    /// </summary>
    public const int ExpectedPayloadLength = 4;

    public byte CommandId => 0x46; // 70
    public byte PackNumber { get; set; }
    public byte PfFlags { get; set; }
    public ushort AutoProtection { get; set; }

    /// <summary>
    /// Only bits 0 to 2 of PfFlags are exposed. The reserved bits 3 to 7 are ignored here but still
    /// show in ToString.
    /// </summary>
    public bool IsShortCircuitPf => (PfFlags & (1 << 0)) != 0;
    public bool IsThermalRunawayPf => (PfFlags & (1 << 1)) != 0;
    public bool IsDeepDischargePf => (PfFlags & (1 << 2)) != 0;

    /// <summary>
    /// For example, AutoProtection 0x0021 sets bit 0 and bit 5, giving overcurrent-charge and
    /// pack-undervoltage locked. Bits 6 to 15 have no property.
    /// </summary>
    public bool IsOvercurrentChargeAutoLocked => (AutoProtection & (1 << 0)) != 0;
    public bool IsOvercurrentDischargeAutoLocked => (AutoProtection & (1 << 1)) != 0;
    public bool IsCellOvervoltageAutoLocked => (AutoProtection & (1 << 2)) != 0;
    public bool IsCellUndervoltageAutoLocked => (AutoProtection & (1 << 3)) != 0;
    public bool IsPackOvervoltageAutoLocked => (AutoProtection & (1 << 4)) != 0;
    public bool IsPackUndervoltageAutoLocked => (AutoProtection & (1 << 5)) != 0;

    public override string ToString()
    {
        return $"PfFlagsResponse [Pack: {PackNumber}, PfFlags: 0x{PfFlags:X2}, AutoProtection: 0x{AutoProtection:X4}]";
    }
}
