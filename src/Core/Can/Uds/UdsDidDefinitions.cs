/*
 * Defines the DID numbers and byte layouts for the dashboard's UDS reads and writes. The two
 * fixed-length lists are each one batch read. UdsDidParser.ParseFixedResponse walks a list in
 * order and takes two DID bytes and then Length data bytes per entry, so list order must match
 * request order. Variable-length definitions set Length to 0 and are read one DID per request
 * through ParseVariableResponse, which takes every byte after the DID.
 */
using System.Collections.Generic;

namespace BMS.Desktop.Core.Can.Uds
{
    /// <summary>
    /// The lists are static readonly, but List is still mutable. Every caller shares the same
    /// instances, so a change made by one caller is seen by all.
    /// </summary>
    public static class UdsDidDefinitions
    {
        // Write/control DIDs that the dashboard view needs.
        public const ushort DidBmsModeControl = 0x4061;
        /// <summary>
        /// These write and control DIDs are only identifiers and belong to no read group here.
        /// </summary>
        public const ushort DidForceTrueSoc = 0x4079;
        public const ushort DidVirtualSocLimits = 0x4080;
        public const ushort DidSocCalibThresholds = 0x4081;
        public const ushort DidSocCalibDetails = 0x4089;
        public const ushort DidFactoryReset = 0x408A;

        /// <summary>History info and per-cycle data DIDs.</summary>
        public const ushort DID_HISTORY_INFO = 0x408D;
        public const ushort DID_HISTORY_DATA = 0x408E;

        /// <summary>
        /// Dashboard DID groups with their names. Each group is a batch-read unit.
        /// </summary>
        public static IEnumerable<(string GroupName, List<DidDefinition> Dids)> GetNamedDashboardGroups()
        {
            // Yields the same list instances as GetDashboardGroups, in the same order, with a
            // label added.
            yield return ("DashboardCoreDids", DashboardCoreDids);
            yield return ("DashboardCapacityFaultDids", DashboardCapacityFaultDids);
        }

        /// <summary>
        /// Must list the same groups as GetNamedDashboardGroups, so any new group goes into both.
        /// </summary>
        public static IEnumerable<List<DidDefinition>> GetDashboardGroups()
        {
            yield return DashboardCoreDids;
            yield return DashboardCapacityFaultDids;
        }

        /// <summary>Request-1: SOC, SOH, pack voltage, pack current, BMS mode (fixed-length).</summary>
        public static readonly List<DidDefinition> DashboardCoreDids = new()
        {
            new DidDefinition { Did = 0x4001, Length = 1, Name = "SOC",            Kind = DidKind.U8_PCT_HALF },
            new DidDefinition { Did = 0x4002, Length = 1, Name = "SOH",            Kind = DidKind.U8_PCT_HALF },
            new DidDefinition { Did = 0x4003, Length = 2, Name = "Pack_Voltage",   Kind = DidKind.U16_VOLT_0_1 },
            new DidDefinition { Did = 0x4004, Length = 2, Name = "Pack_Current",   Kind = DidKind.I16_CURR_0_1 },
            new DidDefinition { Did = 0x4062, Length = 1, Name = "BMS_State",      Kind = DidKind.U8_ENUM_MODE },
        };

        /// <summary>Request-2: Capacity + fault bits (fixed-length).</summary>
        public static readonly List<DidDefinition> DashboardCapacityFaultDids = new()
        {
            new DidDefinition { Did = 0x4083, Length = 8, Name = "CAN_uds_Errors",       Kind = DidKind.U64_BITFIELD },
            new DidDefinition { Did = 0x4084, Length = 8, Name = "CAN_uds_Warnings",     Kind = DidKind.U64_BITFIELD },
            new DidDefinition { Did = 0x4052, Length = 2, Name = "Remaining_Capacity",   Kind = DidKind.U16_AH_0_01 },
            new DidDefinition { Did = 0x4053, Length = 2, Name = "Full_Charge_Capacity", Kind = DidKind.U16_AH_0_01 },
        };

        /// <summary>Request-3: Per-cell DIDs (variable-length).</summary>
        public static readonly DidDefinition CellVoltagesAll = new()
        {
            Did = 0x4030,
            Length = 0, // Variable
            Name = "Cell_Voltages_All",
            Kind = DidKind.VAR_ARRAY_U16_MV
        };

        /// <summary>
        /// Shares the offset-40 temperature kind. Each byte becomes (raw - 40) × 100, so raw 65
        /// gives 2500, which is 25.00 °C.
        /// </summary>
        public static readonly DidDefinition CellTempsAll = new()
        {
            Did = 0x4031,
            Length = 0, // Variable
            Name = "Cell_Temps_All",
            Kind = DidKind.VAR_ARRAY_U8_TEMP_OFF40
        };

        /// <summary>
        /// Uses the same per-byte decoding as CellTempsAll. The sensor count is simply the payload
        /// length after the DID.
        /// </summary>
        public static readonly DidDefinition PcbTempsAll = new()
        {
            Did = 0x4032,
            Length = 0, // Variable
            Name = "PCB_Temps_All",
            Kind = DidKind.VAR_ARRAY_U8_TEMP_OFF40
        };

        /// <summary>
        /// Uses the same offset-40 decoding. A raw byte below 40 gives a negative value, for
        /// example raw 30 gives -1000.
        /// </summary>
        public static readonly DidDefinition EnvTempsAll = new()
        {
            Did = 0x4033,
            Length = 0, // Variable
            Name = "ENV_Temps_All",
            Kind = DidKind.VAR_ARRAY_U8_TEMP_OFF40
        };

        /// <summary>
        /// The first payload byte is the global enable flag. The remaining bytes are a bitmap read
        /// low bit first, where bit i marks cell i + 1, so a byte of 0x05 flags cells 1 and 3.
        /// </summary>
        public static readonly DidDefinition BalancingStatusAll = new()
        {
            Did = 0x4034,
            Length = 0, // Variable
            Name = "Balancing_Status_All",
            Kind = DidKind.VAR_BALANCING_STATUS_ALL
        };

        /// <summary>Debug info DID 0x4082 — variable-length, read on-demand.</summary>
        public static readonly DidDefinition DebugInfoDid = new()
        {
            Did = 0x4082,
            Length = 0, // Variable
            Name = "BMS_XBB_Debug_Info",
            Kind = DidKind.VARIABLE_DEBUG_INFO
        };

        /// <summary>Array format DIDs — one request per DID.</summary>
        public static readonly DidDefinition[] VariableDashboardDids = new[]
        {
            CellVoltagesAll,
            CellTempsAll,
            PcbTempsAll,
            EnvTempsAll,
            BalancingStatusAll
        };
    }
}
