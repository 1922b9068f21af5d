using System;
using System.Collections.Generic;

namespace BMS.Desktop.Core.Calibration;

public static class LeastSquaresHelper
{
    /// <summary>
    /// Fits reference = gain × captured − offset/1000 by ordinary least squares over (reference A,
    /// captured A) pairs, so that the BMS correction raw_mA × gain − offset gives the reference.
    /// Returns the gain and the offset in mA.
    /// </summary>
    public static (double Gain, double Offset) ComputeGainOffset(IReadOnlyList<(double ReferenceA, double CapturedA)> points)
    {
        if (points.Count < 2)
            throw new ArgumentException("At least 2 points are needed");

        double meanX = 0, meanY = 0;
        foreach (var (reference, captured) in points)
        {
            meanX += captured;
            meanY += reference;
        }
        meanX /= points.Count;
        meanY /= points.Count;

        double sxx = 0, sxy = 0;
        foreach (var (reference, captured) in points)
        {
            sxx += (captured - meanX) * (captured - meanX);
            sxy += (captured - meanX) * (reference - meanY);
        }
        if (sxx == 0)
            throw new InvalidOperationException("Captured readings are all equal; capture points at different currents");

        var gain = sxy / sxx;
        var interceptA = meanY - gain * meanX;
        return (gain, -interceptA * 1000.0);
    }
}
