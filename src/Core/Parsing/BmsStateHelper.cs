/*
 * Derives a state label and charging, discharging, idle and error checks from a BMS state code,
 * falling back to a signed current reading when no code is available. A present code always wins,
 * even if the current disagrees. Codes 6 to 255 give "Unknown" and make all four predicates false.
 */
using System;

namespace BMS.Desktop.Core.Parsing
{
    public static class BmsStateHelper
    {
        public static string GetStateString(byte? bmsState, double? current = null)
        {
            if (bmsState.HasValue)
            {
                return bmsState.Value switch
                {
                    0 => "Idle",
                    1 => "Standby",
                    2 => "Precharge",
                    3 => "Charging",
                    4 => "Discharging",
                    5 => "Error",
                    _ => "Unknown"
                };
            }
            // The current fallback uses a ±0.01 deadband with positive meaning charging: 0.5 gives
            // "Charging" and -0.005 gives "Idle". IsError has no current fallback.
            if (current.HasValue)
            {
                if (current.Value > 0.01) return "Charging";
                if (current.Value < -0.01) return "Discharging";
                return "Idle";
            }
            return "Unknown";
        }

        public static bool IsCharging(byte? bmsState, double? current = null)
        {
            if (bmsState.HasValue) return bmsState.Value == 3;
            if (current.HasValue) return current.Value > 0.01;
            return false;
        }

        public static bool IsDischarging(byte? bmsState, double? current = null)
        {
            if (bmsState.HasValue) return bmsState.Value == 4;
            if (current.HasValue) return current.Value < -0.01;
            return false;
        }

        public static bool IsIdle(byte? bmsState, double? current = null)
        {
            if (bmsState.HasValue) return bmsState.Value == 0;
            if (current.HasValue) return Math.Abs(current.Value) <= 0.01;
            return false;
        }

        public static bool IsError(byte? bmsState)
        {
            return bmsState.HasValue && bmsState.Value == 5;
        }
    }
}
