using System.Buffers.Binary;
using System;
using System.Collections.Generic;

namespace BMS.Desktop.Core.Can.Uds
{
    /// <summary>
    /// Configuration for the Diagnostic Service. 
    /// </summary>
    public class UdsConfig
    {
        /// <summary>Source diagnostic address used for requests from this desktop.</summary>
        public ushort SourceAddress { get; set; } = 0xF1;

        /// <summary>Target diagnostic address (the ECU we talk to).</summary>
        public ushort TargetAddress { get; set; } = 0x06;

        /// <summary>Timeout for local wait.</summary>
        public uint RequestTimeoutMs { get; set; } = 1200;
        
        /// <summary>Timeout for response data.</summary>
        public uint ResponseTimeoutMs { get; set; } = 1200;

        /// <summary>
        /// Time between dashboard polls; defaults to 2 seconds.
        /// </summary>
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Extended diagnostic session sub-function to enter once after the
        /// connection is established. null = do not enter extended session.
        ///
        /// Default = 0x03 (extendedDiagnosticSession).
        /// </summary>
        public byte? ExtendedDiagnosticSession { get; set; } = 0x03;

        // ---------- Flash-download options (Firmware Update collection) ----------

        /// <summary>Download address for the firmware image.</summary>
        public uint FirmwareDownloadAddress { get; set; } = 0x00590000;

        /// <summary>Download address of the recovery partition.</summary>
        public uint RecoveryFirmwareDownloadAddress { get; set; } = 0x00480000;

        /// <summary>Expected boot mode after resetting into the bootloader.</summary>
        public byte ExpectedBootloaderEcuMode { get; set; } = 0x01;

        /// <summary>Bytes per TransferData block.</summary>
        public ushort FirmwareTransferPayloadBytes { get; set; } = 128;

        /// <summary>Routine identifiers for erase preparation and verify/install.</summary>
        public ushort RoutineErasePrep { get; set; } = 0xFF00;
        public ushort RoutineVerifyInstall { get; set; } = 0xFF01;

        /// <summary>Security access seed-request sub-function (UDS 0x27 seed).</summary>
        public byte SecurityAccessSeedLevel { get; set; } = 1;

        /// <summary>Key-send sub-function is seed+1.</summary>
        public byte SecurityAccessKeyLevel => (byte)(SecurityAccessSeedLevel + 1);

        /// <summary>Programming session sub-function.</summary>
        public byte ProgrammingSession { get; set; } = 0x02;

        /// <summary>Reset type for 0x11 (1=hard, 2=key-off-on, 3=soft per ISO 14229).</summary>
        public byte EcuResetType { get; set; } = 0x01;

        /// <summary>
        /// Block size advertised by the ECU in 30 00 BS STmin.
        /// </summary>
        public byte BlockSize { get; set; }

        /// <summary>
        /// Separation time min advertised by the ECU in 30 00 BS STmin.
        /// 0 ms = sender can blast CF frames as fast as the wire allows.
        /// </summary>
        public byte SeparationTimeMs { get; set; } = 0x00;
    }

    /// <summary>
    /// Stateless parser for BMS DID responses.
    /// Extracts DID values from concatenated multi-DID responses.
    /// </summary>
    public static class UdsDidParser
    {
        /// <summary>
        /// Parse a multi-DID concatenated response (e.g., 0x22 batch of dashboard DIDs).
        /// Response format: [0x62] [DID1_MSB] [DID1_LSB] [DID1_data...] [DID2_MSB] [DID2_LSB] [DID2_data...] ...
        /// Length is trusted from DID definitions, not from response framing.
        /// </summary>
        /// <param name="response">Raw response bytes from ECU, starting with the 0x62 positive response byte</param>
        /// <param name="expectedDids">DIDs sent in the request, in order</param>
        /// <returns>Parsed values; IsPositive is false if the response is negative or malformed</returns>
        public static ParsedDidResponse ParseFixedResponse(byte[] response, List<DidDefinition> expectedDids)
        {
            var result = new ParsedDidResponse();

            // A null or empty reply counts as negative with no NRC, so callers can't tell it from
            // a malformed reply.
            if (response == null || response.Length == 0)
            {
                result.IsPositive = false;
                return result;
            }

            // Check for NRC (0x7F = NegativeResponse)
            if (response.Length >= 3 && response[0] == 0x7F)
            {
                result.IsPositive = false;
                result.NegativeResponseCode = response[2];
                return result;
            }

            // Check for positive response (0x62)
            if (response.Length < 1 || response[0] != 0x62)
            {
                result.IsPositive = false;
                return result;
            }

            // IsPositive is set before the DID walk so a truncated reply still returns as positive
            // with the values read so far.
            result.IsPositive = true;
            int offset = 1; // Skip 0x62 positive response byte

            // Walk through expected DIDs in order
            foreach (var didDef in expectedDids)
            {
                // Each DID needs 2 ID bytes plus its declared Length. For DashboardCoreDids that
                // is 3+3+4+4+3, so a full reply is 1+17 = 18 bytes. A short reply stops the walk,
                // leaves later DIDs out of Values and keeps IsPositive true.
                if (offset + 2 + didDef.Length > response.Length)
                {
                    // Not enough bytes for this DID; response may be truncated
                    break;
                }

                // Read DID (2 bytes big-endian)
                ushort receivedDid = (ushort)((response[offset] << 8) | response[offset + 1]);
                offset += 2;

                // Verify DID matches expected
                if (receivedDid != didDef.Did)
                {
                    // Unexpected DID in response; response is malformed
                    result.IsPositive = false;
                    return result;
                }

                // Parse based on DID kind and trusted length
                var dataSpan = new ReadOnlySpan<byte>(response, offset, didDef.Length);
                // An unsupported Kind throws NotSupportedException out of this method instead of
                // giving a negative result.
                result.Values[receivedDid] = ParseDidValue(didDef, dataSpan);

                offset += didDef.Length;
            }

            return result;
        }

        /// <summary>
        /// Parse a variable-length DID response (e.g., DID 0x4030).
        /// The value is taken from all bytes following the DID.
        /// </summary>
        public static ParsedDidResponse ParseVariableResponse(byte[] response, DidDefinition expectedDid)
        {
            var result = new ParsedDidResponse();

            if (response == null || response.Length == 0)
            {
                result.IsPositive = false;
                return result;
            }

            // Check for NRC
            if (response.Length >= 3 && response[0] == 0x7F)
            {
                result.IsPositive = false;
                result.NegativeResponseCode = response[2];
                return result;
            }

            // Check for positive response (0x62)
            if (response.Length < 3 || response[0] != 0x62)
            {
                result.IsPositive = false;
                return result;
            }

            result.IsPositive = true;

            // Extract DID from response and verify
            ushort receivedDid = (ushort)((response[1] << 8) | response[2]);
            if (receivedDid != expectedDid.Did)
            {
                result.IsPositive = false;
                return result;
            }

            // Parse variable-length value
            var dataSpan = new ReadOnlySpan<byte>(response, 3, response.Length - 3);
            result.Values[receivedDid] = ParseVariableLengthDid(expectedDid, dataSpan);

            return result;
        }

        /// <summary>
        /// Parse a single DID value based on its declared kind.
        /// </summary>
        public static object ParseDidValue(DidDefinition def, ReadOnlySpan<byte> data)
        {
            return def.Kind switch
            {
                // Single-byte types
                DidKind.U8 => data[0],
                DidKind.U8_PCT_HALF => (byte)(data[0] * 0.5), // 0-100% in 0.5% steps
                DidKind.U8_TEMP_OFF40 => (short)((data[0] - 40) * 100), // Temperature in C, scaled ×100
                DidKind.U8_ENUM_HVIL => data[0], // Enum: 0=Open, 1=Closed, 2=Fault
                DidKind.U8_ENUM_CONTACTOR => data[0], // Enum: 0=Open, 1=Welded, 2=Closed, 3=Fault
                DidKind.U8_ENUM_RELAY => data[0], // Enum: 0=Open, 1=Closed, 2=Fault
                DidKind.U8_ENUM_MODE => data[0], // Enum: 0=Standby, 1=Drive, 2=Charge, 3=Balance, 4=Fault

                // Two-byte types (big-endian)
                DidKind.U16 => ParseBigEndianU16(data),
                DidKind.U16_VOLT_0_1 => ParseBigEndianU16(data) * 10u, // 1 bit = 0.1V
                DidKind.I16_CURR_0_1 => (short)(ParseBigEndianI16(data) * 10), // 1 bit = 0.1A
                DidKind.U16_MV => ParseBigEndianU16(data),
                DidKind.U16_KOHM => ParseBigEndianU16(data),
                DidKind.U16_AH_0_01 => ParseBigEndianU16(data), // Scale factor: 0.01 Ah per bit

                // Four- and eight-byte types (big-endian)
                DidKind.U32_BITFIELD => ParseBigEndianU32(data),
                DidKind.U64_BITFIELD => ParseBigEndianU64(data),

                _ => throw new NotSupportedException($"DID kind {def.Kind} not supported for fixed-length parsing")
            };
        }

        /// <summary>
        /// Parse a variable-length DID (cell arrays, balancing status, debug info).
        /// </summary>
        private static object ParseVariableLengthDid(DidDefinition def, ReadOnlySpan<byte> data)
        {
            return def.Kind switch
            {
                DidKind.VAR_ARRAY_U16_MV => ParseCellVoltagesArray(data),
                DidKind.VAR_ARRAY_U8_TEMP_OFF40 => ParseTemperatureArray(data),
                DidKind.VAR_BALANCING_STATUS_ALL => ParseBalancingStatusAll(data),
                DidKind.VARIABLE_DEBUG_INFO => ParseDebugInfoDid(data.ToArray()),
                _ => throw new NotSupportedException($"DID kind {def.Kind} not supported for variable-length parsing")
            };
        }

        /// <summary>Parse the variable debug info DID 0x4082 into a typed model. Layout: 1B packNum + 1B noTasks + noTasks×2B TASK_DURATIONS + noTasks×2B TASK_ERRORS + 1B noUarts + noUarts×2B + 1B noSpis + noSpis×2B + 1B noCans + noCans×2B rx queue fail + noCans×2B fail + 1B noI2cs + noI2cs×2B + 2B ISOL_FAIL_CNT + 2B CAN_UDS_REQ_CNT + 2B CONTACTOR_FAIL_CNT + 2B RTC_FAIL_CNT + 2B EEPROM_FAIL_CNT + 2B SBC_FAIL_CNT + 2B LOAD_SW_FAIL_CNT + 2B EXT_FLASH_FAIL_CNT + 1B noAfes + noAfes×2B + 2B 665_FAIL_CNT + 1B CONTACTOR_STATE + 2B XBB_REQ_CNT + 2B CHARGER_TRIG_CNT + 2B DISCHARGE_TRIG_CNT + 1B noCmus + noCmus×2B CMU_ALERTS + 4B MCU_RST_RAW + 2B MCU_RST_TOTAL_CNT + 2B MCU_POR_CNT + 2B MCU_EXTPIN_CNT + 2B MCU_WDT_CNT + 2B MCU_MULTI_RST_CNT + 2B MCU_UNDEF_CNT + 4B MCU_RST_TS + 1B SOC_CALIB_STATUS + 1B TRUE_SOC + 1B OCV_SOC + 2B CMU_REINIT_CNT + 2B ERR_RETRY_CNT + 4B ISOL_RES + 4B HV_SENSE + 4B LOAD_SENSE + 4B BATT_SENSE + 2B NTC_BETA + 2B SHUNT_VAL + 1B PYRO_FUSE_GPIO + 1B SYS_FUNC_STATUS.</summary>
        public static BMS.Desktop.Core.Can.State.DebugStateSnapshot ParseDebugInfoDid(byte[] payload)
        {
            int p = 0;
            byte packNum = payload[p++];
            byte noTasks = payload[p++];
            var taskDurations = new ushort[noTasks];
            for (int i = 0; i < noTasks; i++) { taskDurations[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            var taskErrors = new ushort[noTasks];
            for (int i = 0; i < noTasks; i++) { taskErrors[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            byte noUarts = payload[p++];
            var uartFails = new ushort[noUarts];
            for (int i = 0; i < noUarts; i++) { uartFails[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            byte noSpis = payload[p++];
            var spiFails = new ushort[noSpis];
            for (int i = 0; i < noSpis; i++) { spiFails[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            byte noCans = payload[p++];
            // canRxFail and canFail share noCans and are read back to back: all receive-queue
            // counts first, then all fail counts.
            var canRxFail = new ushort[noCans];
            for (int i = 0; i < noCans; i++) { canRxFail[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            var canFail = new ushort[noCans];
            for (int i = 0; i < noCans; i++) { canFail[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            byte noI2cs = payload[p++];
            var i2cFails = new ushort[noI2cs];
            for (int i = 0; i < noI2cs; i++) { i2cFails[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            ushort isolFailCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort canUdsReqCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort contactorFailCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort rtcFailCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort eepromFailCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort sbcFailCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort loadSwFailCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort extFlashFailCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            byte noAfes = payload[p++];
            var afeFails = new ushort[noAfes];
            for (int i = 0; i < noAfes; i++) { afeFails[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            ushort fail665Cnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            byte contactorState = payload[p++];
            ushort xbbReqCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort chargerTrigCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort dischargeTrigCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            byte noCmus = payload[p++];
            var cmuAlerts = new ushort[noCmus];
            for (int i = 0; i < noCmus; i++) { cmuAlerts[i] = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2; }
            uint mcuRstRaw = ParseBigEndianU32(new ReadOnlySpan<byte>(payload, p, 4)); p += 4;
            ushort mcuRstTotalCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort mcuPorCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort mcuExtpinCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort mcuWdtCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort mcuMultiRstCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort mcuUndefCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            uint mcuRstTs = ParseBigEndianU32(new ReadOnlySpan<byte>(payload, p, 4)); p += 4;
            byte socCalibStatus = payload[p++];
            byte trueSoc = payload[p++];
            byte ocvSoc = payload[p++];
            ushort cmuReinitCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort errRetryCnt = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            uint isolRes = ParseBigEndianU32(new ReadOnlySpan<byte>(payload, p, 4)); p += 4;
            uint hvSense = ParseBigEndianU32(new ReadOnlySpan<byte>(payload, p, 4)); p += 4;
            uint loadSense = ParseBigEndianU32(new ReadOnlySpan<byte>(payload, p, 4)); p += 4;
            uint battSense = ParseBigEndianU32(new ReadOnlySpan<byte>(payload, p, 4)); p += 4;
            ushort ntcBeta = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            ushort shuntVal = ParseBigEndianU16(new ReadOnlySpan<byte>(payload, p, 2)); p += 2;
            byte pyroFuseGpio = payload[p++];
            byte sysFuncStatus = payload[p++];

            return new BMS.Desktop.Core.Can.State.DebugStateSnapshot
            {
                PackNum = packNum, NoTasks = noTasks, NoUarts = noUarts, NoSpis = noSpis, NoCans = noCans, NoI2cs = noI2cs, NoAfes = noAfes, NoCmus = noCmus,
                TaskDurations = taskDurations, TaskErrors = taskErrors,
                UartFails = uartFails, SpiFails = spiFails, CanRxQueueFail = canRxFail, CanFails = canFail, I2cFails = i2cFails,
                IsolFailCnt = isolFailCnt, CanUdsReqCnt = canUdsReqCnt, ContactorFailCnt = contactorFailCnt, RtcFailCnt = rtcFailCnt, EepromFailCnt = eepromFailCnt, SbcFailCnt = sbcFailCnt, LoadSwFailCnt = loadSwFailCnt, ExtFlashFailCnt = extFlashFailCnt, Fail665Cnt = fail665Cnt,
                AfeFails = afeFails, ContactorState = contactorState, XbbReqCnt = xbbReqCnt, ChargerTrigCnt = chargerTrigCnt, DischargeTrigCnt = dischargeTrigCnt,
                CmuAlerts = cmuAlerts,
                McuRstRaw = mcuRstRaw, McuRstTotalCnt = mcuRstTotalCnt, McuPorCnt = mcuPorCnt, McuExtpinCnt = mcuExtpinCnt, McuWdtCnt = mcuWdtCnt, McuMultiRstCnt = mcuMultiRstCnt, McuUndefCnt = mcuUndefCnt, McuRstTs = mcuRstTs,
                SocCalibStatus = socCalibStatus, TrueSoc = trueSoc, OcvSoc = ocvSoc, CmuReinitCnt = cmuReinitCnt, ErrRetryCnt = errRetryCnt,
                IsolRes = isolRes, HvSense = hvSense, LoadSense = loadSense, BattSense = battSense, NtcBeta = ntcBeta, ShuntVal = shuntVal, PyroFuseGpio = pyroFuseGpio, SysFuncStatus = sysFuncStatus
            };
        }

        /// <summary>
        /// Parse cell voltages array: each value is 2 bytes big-endian (u16, mV).
        /// </summary>
        private static ushort[] ParseCellVoltagesArray(ReadOnlySpan<byte> data)
        {
            // An odd length gives an empty array rather than dropping the last byte, so a single
            // stray byte hides every cell voltage.
            if (data.Length % 2 != 0)
            {
                return Array.Empty<ushort>(); // Invalid length
            }

            int cellCount = data.Length / 2;
            var result = new ushort[cellCount];
            for (int i = 0; i < cellCount; i++)
            {
                result[i] = ParseBigEndianU16(data.Slice(i * 2, 2));
            }
            return result;
        }

        /// <summary>
        /// Parse a temperature array (cell, PCB or environment): each value is 1 byte, offset by -40C (raw 40 = 0C).
        /// </summary>
        private static short[] ParseTemperatureArray(ReadOnlySpan<byte> data)
        {
            int sensorCount = data.Length;
            var result = new short[sensorCount];
            for (int i = 0; i < sensorCount; i++)
            {
                // Raw byte 40 = 0°C, so temp_C = (raw - 40), and we return it scaled ×100
                result[i] = (short)((data[i] - 40) * 100);
            }
            return result;
        }

        /// <summary>
        /// Parse balancing status all: 1 byte global enable flag + bitstream of active cells.
        /// </summary>
        private static UdsBalancingStatus ParseBalancingStatusAll(ReadOnlySpan<byte> data)
        {
            // An empty value gives a default status instead of throwing.
            if (data.Length < 1)
            {
                return new UdsBalancingStatus();
            }

            // Any non-zero first byte counts as enabled.
            bool globalEnabled = data[0] != 0;
            byte[] bitmap = data.Length > 1 ? data.Slice(1).ToArray() : Array.Empty<byte>();

            // Expand bitmap into list of active 1-based cell indices
            var activeCells = new List<int>();
            // Bits are read LSB-first within each byte: bit 0 of bitmap byte 0 is cell 1 and bit 7
            // of byte 1 is cell 16. Every bit is listed, including padding bits past the real cell
            // count.
            for (int i = 0; i < bitmap.Length * 8; i++)
            {
                int byteIdx = i / 8;
                int bitMask = 1 << (i % 8);
                if ((bitmap[byteIdx] & bitMask) != 0)
                {
                    activeCells.Add(i + 1); // 1-based cell index
                }
            }

            return new UdsBalancingStatus
            {
                GlobalEnabled = globalEnabled,
                Bitmap = bitmap,
                ActiveCells = activeCells
            };
        }

        // Helper methods for big-endian parsing

        private static ushort ParseBigEndianU16(ReadOnlySpan<byte> data)
        {
            return (ushort)((data[0] << 8) | data[1]);
        }

        private static short ParseBigEndianI16(ReadOnlySpan<byte> data)
        {
            // Casting the combined 16-bit value to short gives the two's-complement sign: 0xFF
            // 0xF6 gives -10.
            return (short)((data[0] << 8) | data[1]);
        }

        private static uint ParseBigEndianU32(ReadOnlySpan<byte> data)
        {
            // Each byte is widened to uint before shifting so the top byte moves into bits 24-31
            // without an int sign problem.
            return ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];
        }

        private static ulong ParseBigEndianU64(ReadOnlySpan<byte> data)
        {
            return ((ulong)data[0] << 56) | ((ulong)data[1] << 48) | ((ulong)data[2] << 40) | ((ulong)data[3] << 32)
                 | ((ulong)data[4] << 24) | ((ulong)data[5] << 16) | ((ulong)data[6] << 8) | data[7];
        }

        /// <summary>
        /// Map enum values to human-readable strings.
        /// </summary>
        public static string DecodeHvilStatus(byte value) => value switch
        {
            0 => "Open",
            1 => "Closed",
            2 => "Fault",
            _ => "Reserved"
        };

        public static string DecodeContactorState(byte value) => value switch
        {
            0 => "Open",
            1 => "Welded",
            2 => "Closed",
            3 => "Fault",
            _ => "Reserved"
        };

        public static string DecodeRelayState(byte value) => value switch
        {
            0 => "Open",
            1 => "Closed",
            2 => "Fault",
            _ => "Reserved"
        };

        public static string DecodeBmsMode(byte value) => value switch
        {
            0 => "Standby",
            1 => "Drive",
            2 => "Charge",
            3 => "Balance",
            4 => "Fault",
            _ => "Reserved"
        };
    }

    /// <summary>
    /// Container for parsed DID response values.
    /// </summary>
    public class ParsedDidResponse
    {
        /// <summary>True if response was a positive response (0x62).</summary>
        public bool IsPositive { get; set; }

        /// <summary>If response was a negative response (0x7F), contains NRC. Otherwise null.</summary>
        public byte? NegativeResponseCode { get; set; }

        /// <summary>Dictionary of parsed DID values: DID to parsed value (object).</summary>
        public Dictionary<ushort, object> Values { get; set; } = new();
    }
}
