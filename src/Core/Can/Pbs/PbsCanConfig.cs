namespace BMS.Desktop.Core.Can.Pbs
{
    /// <summary>
    /// PBS CAN 2.0B extended-frame constants.
    ///
    /// Frame ID layout (29-bit):
    ///   [28:24]  General purpose  = 0b11000 (24)  → top byte = 0x18
    ///   [23:16]  Function group ID = 240–246
    ///   [15:8]   Function ID
    ///   [7:0]    Node / Slave ID
    /// </summary>
    public static class PbsCanConfig
    {
        // ── General purpose field ─────────────────────────────────────────────
        public const uint IdPrefix = 0x18;

        // ── Function group IDs ────────────────────────────────────────────────
        public const byte FamilySerialAndAggregate = 0xF0;
        public const byte FamilyPackStatus        = 0xF1;
        public const byte FamilyCellSummary       = 0xF2;
        public const byte FamilyErrorWarning      = 0xF3;
        public const byte FamilyCellVoltageInfo   = 0xF4;
        public const byte FamilyCellTemperatureInfo = 0xF5;
        public const byte FamilySlavePresence     = 0xF6;

        // ── Node ID conventions ───────────────────────────────────────────────
        public const byte UnaddressedNode    = 255;   // broadcast / unaddressed
        /// <summary>
        /// 255 is kept for the unaddressed node, so 254 is the highest node ID that can be used.
        /// </summary>
        public const byte MaxNodeId          = 254;   // last valid node ID
        public const byte MaxSlaveId         = 69;     // last assigned slave number
        public const int  CellsPerSlave      = 18;
        public const int  CellsPerBlock      = 3;
        /// <summary>
        /// 6 blocks × 3 cells = 18 cells per slave; likewise 2 blocks × 3 temperatures = 6
        /// temperatures per slave.
        /// </summary>
        public const int  CellVoltageBlocksPerSlave = 6;
        public const int  TempsPerSlave      = 6;
        public const int  TempsPerBlock      = 3;
        public const int  TempBlocksPerSlave = 2;
        public const int  SlavePresenceBits  = 64;

        // ── Known aggregate (BMU-level) Frame IDs ────────────────────────────
        public static class AggregateIds
        {
            public const uint SystemStatus       = 0x18F0F000;
            public const uint SystemOperationInfo = 0x18F0F100;
            public const uint SystemOpLimits     = 0x18F0F200;
            public const uint CellVoltageSummary = 0x18F0F300;
            public const uint CellTempSummary    = 0x18F0F400;
            public const uint ErrorWarningSummary = 0x18F0F500;
        }

        // ── Serial seeking ID ─────────────────────────────────────────────────
        public const uint SerialSeekingId = 0x18F0FFFF;

        // ── Helper: true if a frame ID belongs to PBS system ────────────────
        public static bool IsPbsId(uint id)
        {
            // The top byte must be 0x18. For example, 0x18F0F000 has 0x18 as its top byte and
            // family 0xF0, so it passes.
            if ((id >> 24) != IdPrefix) return false;
            byte family = (byte)(id >> 16);
            // Only families 0xF0 to 0xF6 count as PBS IDs. The node byte and the function byte are
            // not checked.
            return family >= FamilySerialAndAggregate && family <= FamilySlavePresence;
        }
    }
}
