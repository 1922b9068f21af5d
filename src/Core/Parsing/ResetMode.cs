/*
 * Defines the reset modes of standard boards as byte codes 0x01-0x06. Extension methods give each
 * mode a display name, a description, and a flag for the modes that clear provisioning.
 */
namespace BMS.Desktop.Core.Parsing
{
    /// <summary>
    /// Factory reset modes of standard boards (0x58). Each mode clears one data group.
    /// </summary>
    public enum ResetMode : byte
    {
        RuntimeEnergy = 0x01,
        MeasurementCalib = 0x02,
        CriticalFlags = 0x03,
        Diagnostics = 0x04,
        ProductionProvision = 0x05,
        AllClear = 0x06
    }

    public static class ResetModeExtensions
    {
        /// <summary>
        /// Undefined codes fall to the last arm, so (ResetMode)0x07 displays as "Unknown (0x07)"
        /// instead of throwing.
        /// </summary>
        public static string GetDisplayName(this ResetMode mode)
        {
            return mode switch
            {
                ResetMode.RuntimeEnergy => "Runtime & Energy",
                ResetMode.MeasurementCalib => "Measurement Calibration",
                ResetMode.CriticalFlags => "Critical Flags",
                ResetMode.Diagnostics => "Diagnostics",
                ResetMode.ProductionProvision => "Production / Provision",
                ResetMode.AllClear => "All Clear",
                _ => $"Unknown (0x{(byte)mode:X2})"
            };
        }

        /// <summary>
        /// Like GetDisplayName, this covers every defined mode and returns a fixed fallback text
        /// for any other byte.
        /// </summary>
        public static string GetDescription(this ResetMode mode)
        {
            return mode switch
            {
                ResetMode.RuntimeEnergy => "Clears runtime counters and energy data",
                ResetMode.MeasurementCalib => "Clears measurement calibration",
                ResetMode.CriticalFlags => "Clears critical (permanent failure) flags",
                ResetMode.Diagnostics => "Clears diagnostic data",
                ResetMode.ProductionProvision => "Clears UUID, provisioning info and production data",
                ResetMode.AllClear => "Clears every data group",
                _ => "Unknown reset mode"
            };
        }

        /// <summary>
        /// The modes that clear provisioning and need re-provisioning.
        /// </summary>
        public static bool IsDangerous(this ResetMode mode)
        {
            // Only 0x05 and 0x06 return true. AllClear is included because it clears every group,
            // and ProductionProvision is one of those groups.
            return mode == ResetMode.ProductionProvision || mode == ResetMode.AllClear;
        }
    }
}
