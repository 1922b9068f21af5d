/*
 * Immutable records carrying decoded CAN frame contents: pack temperature extremes, state of
 * health, string state of charge, pack voltage and current, and multiplexed chunks of cell and PCB
 * temperatures.
 */
namespace BMS.Desktop.Core.Can.Models
{
    /// <summary>
    /// Temperatures are nullable signed bytes, so each one may be absent and otherwise lies between
    /// -128 and 127.
    /// </summary>
    public record PackMinimumMaximumValuesData(
        int MuxIndex,
        sbyte? MinCellTemperature,
        sbyte? MaxCellTemperature,
        sbyte? CoolantInTemperature,
        sbyte? CoolantOutTemperature,
        sbyte? EnvTemperature0,
        sbyte? EnvTemperature1,
        sbyte? MinPcbTemperature,
        sbyte? MaxPcbTemperature);

    public record PackStateEstimation(double SohPercent);
    public record StringStateSoc(double SocPercent);
    public record PackValues(double VoltageV, double CurrentA);
    /// <summary>
    /// TempsC and TempConsidered line up by position.
    /// </summary>
    public record TemperatureChunk(int MuxIndex, int BaseIndex, sbyte[] TempsC, bool[] TempConsidered);
    public record PcbTemperatureChunk(int MuxIndex, int BaseIndex, sbyte[] TempsC, bool[] TempConsidered);
}
