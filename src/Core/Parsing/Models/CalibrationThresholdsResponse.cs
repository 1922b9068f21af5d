/*
 * Holds a pack's calibration reply (command 0x57): cell voltage limits and averages as raw
 * unsigned values, a one-byte charge delta, and the gain and offset floats for the current sensor;
 * the two HV sense values are nullable and stay null unless set.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class CalibrationThresholdsResponse : IParsedFrame
{
    public byte CommandId => 0x57;
    public byte PackNumber { get; set; }
    public ushort CellOvervoltageThreshold { get; set; }
    public ushort CellUndervoltageThreshold { get; set; }
    public ushort AvgCellVoltageCharge { get; set; }
    public ushort AvgCellVoltageDischarge { get; set; }
    public byte DeltaVoltageCharge { get; set; }
    public float InaGain { get; set; }
    public float InaOffset { get; set; }
    public float? HvSenseGain { get; set; }
    public float? HvSenseOffset { get; set; }

    /// <summary>
    /// The summary shows only the OV and UV limits with an mV suffix and the gain and offset to six
    /// decimals; the averages, the delta and the HV sense values are left out.
    /// </summary>
    public override string ToString()
    {
        return $"CalibrationThresholdsResponse [Pack: {PackNumber}, OV: {CellOvervoltageThreshold}mV, " +
               $"UV: {CellUndervoltageThreshold}mV, Gain: {InaGain:F6}, Offset: {InaOffset:F6}]";
    }
}
