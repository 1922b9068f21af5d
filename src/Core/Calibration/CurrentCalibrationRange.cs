using System;
using System.Collections.Generic;

namespace BMS.Desktop.Core.Calibration;

/// <summary>
/// Reference currents for the current-calibration wizard. Positive current is charging and
/// negative is discharging, the sign the BMS reports.
/// </summary>
public static class CurrentCalibrationRange
{
    /// <summary>Discharge points from -start to -end in steps of step amps; -end is always included.</summary>
    public static IReadOnlyList<double> GenerateDischargePoints(double startA, double endA, int stepA)
    {
        var points = new List<double>();
        foreach (var magnitude in Magnitudes(startA, endA, stepA))
            points.Add(magnitude == 0 ? 0 : -magnitude);
        return points;
    }

    /// <summary>The discharge points followed by the same magnitudes charging (0 A only once).</summary>
    public static IReadOnlyList<double> GenerateCombinedPoints(double startA, double endA, int stepA)
    {
        var points = new List<double>(GenerateDischargePoints(startA, endA, stepA));
        foreach (var magnitude in Magnitudes(startA, endA, stepA))
        {
            if (magnitude != 0)
                points.Add(magnitude);
        }
        return points;
    }

    private static List<double> Magnitudes(double startA, double endA, int stepA)
    {
        if (stepA <= 0)
            throw new ArgumentException("Step must be greater than 0 A");
        if (startA < 0 || endA <= startA)
            throw new ArgumentException("Range must satisfy 0 ≤ start < end");

        var magnitudes = new List<double>();
        for (var i = 0; startA + i * stepA < endA; i++)
            magnitudes.Add(startA + i * stepA);
        magnitudes.Add(endA);
        return magnitudes;
    }
}
