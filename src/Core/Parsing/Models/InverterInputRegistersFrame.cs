namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents an inverter input registers frame (command 0x71).
/// Contains PV power, voltage, battery SOC, and other telemetry data.
/// </summary>
public class InverterInputRegistersFrame : IParsedFrame
{
    /// <summary>
    /// Command ID for this frame type
    /// </summary>
    public byte CommandId => 0x71;

    /// <summary>
    /// Pack number (0-7)
    /// </summary>
    public byte PackNumber { get; set; }

    /// <summary>
    /// PV1 power in Watts [0..~10kW], scaling 1W
    /// </summary>
    public ushort Ppv1Raw { get; set; }

    /// <summary>
    /// PV1 DC voltage, Volts ×10 [0..1000.0V]
    /// </summary>
    public ushort Vpv1Raw { get; set; }

    /// <summary>
    /// PV2 power in Watts [0..~10kW], scaling 1W
    /// </summary>
    public ushort Ppv2Raw { get; set; }

    /// <summary>
    /// PV2 DC voltage, Volts ×10 [0..1000.0V]
    /// </summary>
    public ushort Vpv2Raw { get; set; }

    /// <summary>
    /// Battery State of Charge, percentage [0..100%]
    /// </summary>
    public byte SOC { get; set; }

    /// <summary>
    /// Battery State of Health, percentage [0..100%]
    /// </summary>
    public byte SOH { get; set; }

    /// <summary>
    /// Battery voltage, Volts ×10 [0..1000.0V]
    /// </summary>
    public ushort VbatRaw { get; set; }

    /// <summary>
    /// Battery charging power in Watts [0..~10kW], scaling 1W
    /// </summary>
    public ushort PchargeRaw { get; set; }

    /// <summary>
    /// Battery discharging power in Watts [0..~10kW], scaling 1W
    /// </summary>
    public ushort PdischargeRaw { get; set; }

    /// <summary>
    /// AC grid voltage, Volts ×10 [0..1000.0V]
    /// </summary>
    public ushort VacRRaw { get; set; }

    /// <summary>
    /// Grid frequency, Hertz ×100 [0..99.99Hz]
    /// </summary>
    public ushort FacRaw { get; set; }

    /// <summary>
    /// Power purchased from grid in Watts [0..~10kW], scaling 1W
    /// </summary>
    public ushort PtouserRaw { get; set; }

    /// <summary>
    /// Power outputted from inverter in Watts [0..~10kW], scaling 1W
    /// </summary>
    public ushort PinvRaw { get; set; }

    // Computed properties with proper scaling
    public double Ppv1 => Ppv1Raw; // 1W per unit
    /// <summary>
    /// Volts are raw / 10. For example, 2345 gives 234.5 V. Nothing clamps the result: a raw 65535
    /// gives 6553.5 V, above the documented 1000.0 V range.
    /// </summary>
    public double Vpv1 => Vpv1Raw / 10.0; // Volts with 1 decimal place
    public double Ppv2 => Ppv2Raw; // 1W per unit
    public double Vpv2 => Vpv2Raw / 10.0; // Volts with 1 decimal place
    public double Vbat => VbatRaw / 10.0; // Volts with 1 decimal place
    public double Pcharge => PchargeRaw; // 1W per unit
    public double Pdischarge => PdischargeRaw; // 1W per unit
    public double VacR => VacRRaw / 10.0; // Volts with 1 decimal place
    /// <summary>
    /// Hertz are raw / 100. For example, 5002 gives 50.02 Hz, and the maximum raw 65535 gives
    /// 655.35 Hz.
    /// </summary>
    public double Fac => FacRaw / 100.0; // Hz with 2 decimal places
    public double Ptouser => PtouserRaw; // 1W per unit
    public double Pinv => PinvRaw; // 1W per unit

    /// <summary>
    /// Voltages use one decimal (F1) and frequency uses two (F2), matching their scaling. Power
    /// values are printed as whole watts with no format, since they are 1 W per unit.
    /// </summary>
    public override string ToString()
    {
        return $"InverterInputRegistersFrame [Pack: {PackNumber}, " +
               $"PV1: {Ppv1}W @ {Vpv1:F1}V, PV2: {Ppv2}W @ {Vpv2:F1}V, " +
               $"Battery: SOC={SOC}% SOH={SOH}% {Vbat:F1}V, " +
               $"Charge: {Pcharge}W, Discharge: {Pdischarge}W, " +
               $"Grid: {VacR:F1}V @ {Fac:F2}Hz, Import: {Ptouser}W, Output: {Pinv}W]";
    }
}
