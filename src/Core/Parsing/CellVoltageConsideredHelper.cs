namespace BMS.Desktop.Core.Parsing
{
    /// <summary>
    /// Helper to evaluate if a cell is considered by the BMS logic or bypassed via Cell Telemetry.
    /// When BypassedCellMask bit is 0, the cell should be ignored for max/min capture and MQTT.
    /// </summary>
    public static class CellVoltageConsideredHelper
    {
        /// <summary>
        /// Returns true if the cell at the given index is considered by the BMS algorithm.
        /// </summary>
        public static bool IsConsidered(int index, bool[]? considered)
        {
            // A missing or shorter mask treats the cell as considered, so a mask covering fewer
            // cells only filters the cells it covers.
            if (considered == null || index >= considered.Length) return true; // Default to true if not provided
            return considered[index];
        }

        /// <summary>
        /// Returns the cell voltage in volts, or 0 if the cell is bypassed.
        /// </summary>
        public static double GetCellVoltageVolts(ushort[] voltagesMv, bool[]? considered, int index)
        {
            // Returns 0 both for an index outside the voltage array and for a bypassed cell.
            // Callers cannot tell these apart from a real 0 mV reading. Worked number: 3650 mV
            // gives 3.65 V.
            if (index >= voltagesMv.Length || !IsConsidered(index, considered)) return 0;
            return voltagesMv[index] / 1000.0;
        }

        /// <summary>
        /// Filters a cell to only include it in min/max if it is considered.
        /// </summary>
        public static void GetMinMaxConsidered(
            ushort[] voltages,
            bool[]? considered,
            out ushort minMv,
            out ushort maxMv,
            out int minCellOneBased,
            out int maxCellOneBased)
        {
            // All outputs are zero when there are no cells or when every cell is bypassed. A
            // one-based index of 0 therefore means that no cell was found.
            minMv = 0;
            maxMv = 0;
            minCellOneBased = 0;
            maxCellOneBased = 0;
            if (voltages.Length == 0) return;

            bool hasAny = false;
            ushort minVoltage = ushort.MaxValue;
            ushort maxVoltage = 0;
            int minIndex = -1;
            int maxIndex = -1;

            for (int i = 0; i < voltages.Length; i++)
            {
                if (!IsConsidered(i, considered)) continue;

                hasAny = true;
                // Strict comparisons keep the first index on ties. The minIndex < 0 check makes sure
                // the first considered cell seeds both the min and the max.
                if (minIndex < 0 || voltages[i] < minVoltage) { minVoltage = voltages[i]; minIndex = i; }
                if (maxIndex < 0 || voltages[i] > maxVoltage) { maxVoltage = voltages[i]; maxIndex = i; }
            }

            if (!hasAny) return;

            minMv = minVoltage;
            maxMv = maxVoltage;
            // Converts the index to one-based. Worked number: array index 0 is reported as cell 1.
            minCellOneBased = minIndex + 1;
            maxCellOneBased = maxIndex + 1;
        }
    }
}
