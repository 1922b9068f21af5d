namespace BMS.Desktop.Core.Parsing
{
    /// <summary>
    /// EV Factory Reset levels.
    /// </summary>
    public enum EvFactoryResetLevel : byte
    {
        /// <summary>
        /// Level 1: SOC, SOE, SOC calibration status, display history, SOC virtual limits,
        /// and SOC calibration & INA gain/offset thresholds.
        /// </summary>
        Level1 = 0x01,

        /// <summary>
        /// Level 2: Level 1 + restore defaults of parameter configuration.
        /// </summary>
        Level2 = 0x02,

        /// <summary>
        /// Full Reset: Level 2 + UUID, provisioning info, production data.
        /// </summary>
        Full = 0x04
    }

    /// <summary>
    /// Reset levels are the single values 1, 2 and 4, not combinable flags. Each higher level
    /// includes the lower ones.
    /// </summary>
    public static class EvFactoryResetLevelExtensions
    {
        public static string GetDisplayName(this EvFactoryResetLevel level)
        {
            return level switch
            {
                EvFactoryResetLevel.Level1 => "Level 1 — SOC, SOE & Calibration",
                EvFactoryResetLevel.Level2 => "Level 2 — Parameters + Level 1",
                EvFactoryResetLevel.Full => "Full Reset — SOC + Parameters + Provisioning",
                _ => $"Unknown (0x{(byte)level:X2})"
            };
        }

        public static string GetDescription(this EvFactoryResetLevel level)
        {
            return level switch
            {
                EvFactoryResetLevel.Level1 => "Resets SOC, SOE, SOC calibration status, display history, SOC virtual limits, and SOC calibration & INA gain/offset thresholds",
                EvFactoryResetLevel.Level2 => "Includes Level 1 and restores parameter configuration to default",
                EvFactoryResetLevel.Full => "Includes Level 2 and clears UUID, provisioning info, and production data",
                _ => "Unknown reset level"
            };
        }

        /// <summary>
        /// Whether this level is the destructive full wipe.
        /// </summary>
        public static bool IsDangerous(this EvFactoryResetLevel level)
        {
            // Only Full counts as dangerous, although Level2 also restores the parameter
            // configuration.
            return level == EvFactoryResetLevel.Full;
        }

        /// <summary>
        /// Validate that a raw byte value is a valid factory reset level.
        /// </summary>
        public static bool IsValid(byte value)
        {
            // Accepts exactly the three defined values. Worked number: 0x03 is rejected even
            // though it equals 1 | 2.
            return value == 0x01 || value == 0x02 || value == 0x04;
        }

        /// <summary>
        /// Validate the enum is within the known range.
        /// </summary>
        public static bool IsValid(this EvFactoryResetLevel level)
        {
            // A cast enum can hold any byte, so this checks the underlying value instead of
            // relying on the type.
            return IsValid((byte)level);
        }
    }
}
