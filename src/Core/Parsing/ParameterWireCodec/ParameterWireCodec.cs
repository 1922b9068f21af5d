using System;

namespace BMS.Desktop.Core.Parsing.ParameterWireCodec
{
    /// <summary>
    /// EV110 parameter payload codec.
    /// The V1 layout is 207 bytes. The V2 layout is 4 bytes longer: the fields
    /// after AllInstPowerLimitCheckGap are wider and an extra trailing byte follows
    /// the parameter id.
    /// </summary>
    public class Ev110ParameterWireCodec : IParameterWireCodec
    {
        /// <summary>
        /// The V2 tail is 13 bytes against 9 in V1 (u32+u16+u16+1+1+u16+1 versus
        /// u16+u16+1+1+u16+1), which gives the extra 4 bytes.
        /// </summary>
        private const int V1PayloadSize = 207;
        private const int V2PayloadSize = V1PayloadSize + 4;
        /// <summary>
        /// values[0] is never read or written, so every array needs one slot more than the
        /// parameter count.
        /// </summary>
        private const int V1ParameterCount = 108; // values[1]..values[108]
        private const int V2ParameterCount = 109; // values[1]..values[109]

        private readonly bool _useV2Layout;

        /// <summary>
        /// The layout is fixed at construction. A codec built for one layout rejects payloads of
        /// the other layout's size instead of trying to detect it.
        /// </summary>
        public Ev110ParameterWireCodec(bool useV2Layout = false)
        {
            _useV2Layout = useV2Layout;
        }

        public int WritePayloadSize => _useV2Layout ? V2PayloadSize : V1PayloadSize;
        /// <summary>
        /// This is one byte longer than Decode accepts, so a block read from the device must be cut
        /// back to WritePayloadSize before it is decoded. For example, 208 bytes in V1 must become
        /// 207.
        /// </summary>
        public int ReadPayloadSize => WritePayloadSize + 1;
        public int ParameterCount => _useV2Layout ? V2ParameterCount : V1ParameterCount;
        public int MinArraySize => ParameterCount + 1;

        /// <summary>
        /// Decode EV110 207/211-byte payload into values[] array.
        /// </summary>
        public void Decode(ReadOnlySpan<byte> payload, int[] values, Endianness endian)
        {
            // Only the exact write size is accepted. A 208/212-byte read block still carrying its
            // extra byte is rejected here.
            if (payload.Length != WritePayloadSize) // EV110 payload
            {
                throw new ArgumentException($"Expected {WritePayloadSize}-byte payload, got {payload.Length}", nameof(payload));
            }
            if (values.Length < MinArraySize)
            {
                throw new ArgumentException($"Values array must have at least {MinArraySize} elements, got {values.Length}", nameof(values));
            }

            // The field order below is the wire order. Moving, widening or narrowing any field
            // shifts every later offset, and the check at the end then throws.
            int offset = 0;

            // values[1] = swCommDbgEnable
            values[1] = payload[offset++];
            values[2] = payload[offset++]; // Type
            values[3] = payload[offset++]; // Y_Pack
            values[4] = payload[offset++]; // Y_PTemp
            values[5] = payload[offset++]; // Y_Relay
            values[6] = payload[offset++]; // Y_ChgDsE
            values[7] = payload[offset++]; // Y_OnboardSOC
            // The byte is reinterpreted as signed, so 0xFF becomes -1. Encode casts back through
            // sbyte to restore the same byte.
            values[8] = (sbyte)payload[offset++]; // ShiftTemper

            // values[9] = u16: DA_CellReportInterval
            values[9] = ReadU16(payload, ref offset, endian);

            values[10] = payload[offset++]; // SleepDelayTime
            values[11] = payload[offset++]; // PollingCommTime

            // values[12..15] = 4x u16 AFE resistance (Rdiv)
            for (int i = 12; i <= 15; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[16..19] = 4x u32
            values[16] = (int)ReadU32(payload, ref offset, endian);
            values[17] = (int)ReadU32(payload, ref offset, endian);
            values[18] = (int)ReadU32(payload, ref offset, endian);
            values[19] = (int)ReadU32(payload, ref offset, endian);

            // values[20..31] = 12x s8 OCD/OTD protections
            for (int i = 20; i <= 31; i++)
            {
                values[i] = (sbyte)payload[offset++];
            }

            // values[32..33] = 2x s8 temp limits (ChgTemp_high, DsgTemp_high)
            values[32] = (sbyte)payload[offset++];
            values[33] = (sbyte)payload[offset++];

            // values[34..37] = 4x u32 capacity/threshold
            for (int i = 34; i <= 37; i++)
            {
                values[i] = (int)ReadU32(payload, ref offset, endian);
            }

            // values[38..47] = 10x u16
            for (int i = 38; i <= 47; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[48] = 1x byte (byPackXCnt)
            values[48] = payload[offset++];

            // values[49] = u32
            values[49] = (int)ReadU32(payload, ref offset, endian);

            // values[50] = u16
            values[50] = ReadU16(payload, ref offset, endian);

            // values[51..52] = 2x u32
            values[51] = (int)ReadU32(payload, ref offset, endian);
            values[52] = (int)ReadU32(payload, ref offset, endian);

            // values[53] = u16
            values[53] = ReadU16(payload, ref offset, endian);

            // values[54] = u32
            values[54] = (int)ReadU32(payload, ref offset, endian);

            // values[55..62] = 8x s8 (IO enables + contactor)
            for (int i = 55; i <= 62; i++)
            {
                values[i] = (sbyte)payload[offset++];
            }

            // values[63] = byte
            values[63] = payload[offset++];

            // values[64..66] = 3x s8
            for (int i = 64; i <= 66; i++)
            {
                values[i] = (sbyte)payload[offset++];
            }

            // values[67] = byte
            values[67] = payload[offset++];

            // values[68..70] = 3x s8 (time/unit)
            for (int i = 68; i <= 70; i++)
            {
                values[i] = (sbyte)payload[offset++];
            }

            // values[71] = u32: MCursXVol
            values[71] = (int)ReadU32(payload, ref offset, endian);

            // values[72] = u32: dwPackage_MaxVoltageDiff
            values[72] = (int)ReadU32(payload, ref offset, endian);

            // values[73] = u16: wCAN_PackageSOC_CheckTime
            values[73] = ReadU16(payload, ref offset, endian);

            // values[74] = u32: bmsSourceVol
            values[74] = (int)ReadU32(payload, ref offset, endian);

            // values[75] = byte: SpareIO_En4
            values[75] = payload[offset++];

            // values[76..80] = u16, u32, u32, u16, u32
            values[76] = ReadU16(payload, ref offset, endian);
            values[77] = (int)ReadU32(payload, ref offset, endian);
            values[78] = (int)ReadU32(payload, ref offset, endian);
            values[79] = ReadU16(payload, ref offset, endian);
            values[80] = (int)ReadU32(payload, ref offset, endian);

            // values[81] = byte: ByCustomer_BmsType
            values[81] = payload[offset++];

            // values[82..85] = 2 pairs (u16 + u32)
            for (int i = 0; i < 2; i++)
            {
                values[82 + i * 2] = ReadU16(payload, ref offset, endian);
                values[83 + i * 2] = (int)ReadU32(payload, ref offset, endian);
            }

            // values[86] = byte: BMS_WorkMode
            values[86] = payload[offset++];

            // values[87] = u32: AHrEnLimit
            values[87] = (int)ReadU32(payload, ref offset, endian);

            // values[88] = byte: DemoBits
            values[88] = payload[offset++];

            // values[89..91] = 3x u16
            for (int i = 89; i <= 91; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[92] = byte: wBMSVersion
            values[92] = payload[offset++];

            // values[93] = u16: Manufacture_date
            values[93] = ReadU16(payload, ref offset, endian);

            // values[94] = byte: BMS_FactoryNum
            values[94] = payload[offset++];

            // values[95] = byte: Dev605_IsUseRawData
            values[95] = payload[offset++];

            // values[96] = s8: Dev605_RawDataInteval
            values[96] = (sbyte)payload[offset++];

            // values[97] = byte: RawDataMinuteSaveNum
            values[97] = payload[offset++];

            // values[98..99] = 2x u16: capacity resync
            for (int i = 98; i <= 99; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[100] = u32: CheckFET2PreChg_Timeout
            values[100] = (int)ReadU32(payload, ref offset, endian);

            // values[101] = u16: CheckFET2PreChg_TimeScale
            values[101] = ReadU16(payload, ref offset, endian);

            // values[102] = u16: AllInstPowerLimitCheckGap
            values[102] = ReadU16(payload, ref offset, endian);

            // From here the two layouts diverge. In V2 the parameter id moves from values[108] to
            // values[108] as a u16, and values[109] exists only in V2.
            if (_useV2Layout)
            {
                // V2 layout: values[103] is a u32 here.
                values[103] = (int)ReadU32(payload, ref offset, endian);
                values[104] = ReadU16(payload, ref offset, endian);

                // values[105] = u16, values[106..107] = 2 contiguous bytes
                values[105] = ReadU16(payload, ref offset, endian);
                values[106] = payload[offset++];
                values[107] = payload[offset++];

                // values[108] = u16: ParameterID
                values[108] = ReadU16(payload, ref offset, endian);

                // values[109] = byte: ModifyParaIndex
                values[109] = payload[offset++];
            }
            else
            {
                // values[103] = u16
                values[103] = ReadU16(payload, ref offset, endian);

                // values[104] = u16
                values[104] = ReadU16(payload, ref offset, endian);

                // values[105..106] = 2 contiguous bytes
                values[105] = payload[offset++];
                values[106] = payload[offset++];

                // values[107] = u16
                values[107] = ReadU16(payload, ref offset, endian);

                // values[108] = byte: ParameterID
                values[108] = payload[offset++];
            }

            // This is a guard against layout mistakes: the sum of all field widths must land
            // exactly on the payload size.
            var expectedOffset = _useV2Layout ? V2PayloadSize : V1PayloadSize;
            if (offset != expectedOffset)
            {
                throw new InvalidOperationException($"Decode offset mismatch: expected {expectedOffset}, got {offset}");
            }
        }

        /// <summary>
        /// Encode values[] array into EV110 207/211-byte payload.
        /// </summary>
        public byte[] Encode(int[] values, Endianness endian)
        {
            if (values.Length < MinArraySize)
            {
                throw new ArgumentException($"Values array must have at least {MinArraySize} elements, got {values.Length}", nameof(values));
            }

            // Any value wider than its field is truncated without an error. For example, 300
            // written to a byte field is stored as 44.
            var payload = new byte[WritePayloadSize];
            int offset = 0;

            payload[offset++] = (byte)values[1]; // swCommDbgEnable
            payload[offset++] = (byte)values[2]; // Type
            payload[offset++] = (byte)values[3]; // Y_Pack
            payload[offset++] = (byte)values[4]; // Y_PTemp
            payload[offset++] = (byte)values[5]; // Y_Relay
            payload[offset++] = (byte)values[6]; // Y_ChgDsE
            payload[offset++] = (byte)values[7]; // Y_OnboardSOC
            // Negative values such as -1 are written as 0xFF. Positive values above 127 also keep
            // only their low 8 bits.
            payload[offset++] = (byte)(sbyte)values[8]; // ShiftTemper

            // values[9] = DA_CellReportInterval
            WriteU16(payload, ref offset, (ushort)values[9], endian);

            payload[offset++] = (byte)values[10]; // SleepDelayTime
            payload[offset++] = (byte)values[11]; // PollingCommTime

            // values[12..15] = 4x u16 AFE resistance values
            for (int i = 12; i <= 15; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[16..19] = 4x u32
            WriteU32(payload, ref offset, (uint)values[16], endian);
            WriteU32(payload, ref offset, (uint)values[17], endian);
            WriteU32(payload, ref offset, (uint)values[18], endian);
            WriteU32(payload, ref offset, (uint)values[19], endian);

            // values[20..31] = 12x s8 OCD/OTD protection values
            for (int i = 20; i <= 31; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            // values[32..33] = 2x s8 temp limits
            payload[offset++] = (byte)(sbyte)values[32];
            payload[offset++] = (byte)(sbyte)values[33];

            // values[34..37] = 4x u32 capacity/threshold
            for (int i = 34; i <= 37; i++)
            {
                WriteU32(payload, ref offset, (uint)values[i], endian);
            }

            // values[38..47] = 10x u16
            for (int i = 38; i <= 47; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[48] = 1x byte
            payload[offset++] = (byte)values[48];

            // values[49] = u32
            WriteU32(payload, ref offset, (uint)values[49], endian);

            // values[50] = u16
            WriteU16(payload, ref offset, (ushort)values[50], endian);

            // values[51..52] = 2x u32
            WriteU32(payload, ref offset, (uint)values[51], endian);
            WriteU32(payload, ref offset, (uint)values[52], endian);

            // values[53] = u16
            WriteU16(payload, ref offset, (ushort)values[53], endian);

            // values[54] = u32
            WriteU32(payload, ref offset, (uint)values[54], endian);

            // values[55..62] = 8x s8
            for (int i = 55; i <= 62; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            // values[63] = byte
            payload[offset++] = (byte)values[63];

            // values[64..66] = 3x s8
            for (int i = 64; i <= 66; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            // values[67] = byte
            payload[offset++] = (byte)values[67];

            // values[68..70] = 3x s8
            for (int i = 68; i <= 70; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            // values[71] = u32
            WriteU32(payload, ref offset, (uint)values[71], endian);

            // values[72] = u32
            WriteU32(payload, ref offset, (uint)values[72], endian);

            // values[73] = u16
            WriteU16(payload, ref offset, (ushort)values[73], endian);

            // values[74] = u32
            WriteU32(payload, ref offset, (uint)values[74], endian);

            // values[75] = byte
            payload[offset++] = (byte)values[75];

            // values[76..80] = u16, u32, u32, u16, u32
            WriteU16(payload, ref offset, (ushort)values[76], endian);
            WriteU32(payload, ref offset, (uint)values[77], endian);
            WriteU32(payload, ref offset, (uint)values[78], endian);
            WriteU16(payload, ref offset, (ushort)values[79], endian);
            WriteU32(payload, ref offset, (uint)values[80], endian);

            // values[81] = byte
            payload[offset++] = (byte)values[81];

            // values[82..85] = 2 pairs (u16 + u32)
            for (int i = 0; i < 2; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[82 + i * 2], endian);
                WriteU32(payload, ref offset, (uint)values[83 + i * 2], endian);
            }

            // values[86] = byte
            payload[offset++] = (byte)values[86];

            // values[87] = u32
            WriteU32(payload, ref offset, (uint)values[87], endian);

            // values[88] = byte
            payload[offset++] = (byte)values[88];

            // values[89..91] = 3x u16
            for (int i = 89; i <= 91; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[92] = byte
            payload[offset++] = (byte)values[92];

            // values[93] = u16
            WriteU16(payload, ref offset, (ushort)values[93], endian);

            // values[94] = byte
            payload[offset++] = (byte)values[94];

            // values[95] = byte
            payload[offset++] = (byte)values[95];

            // values[96] = s8
            payload[offset++] = (byte)(sbyte)values[96];

            // values[97] = byte
            payload[offset++] = (byte)values[97];

            // values[98..99] = 2x u16
            for (int i = 98; i <= 99; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[100] = u32
            WriteU32(payload, ref offset, (uint)values[100], endian);

            // values[101] = u16
            WriteU16(payload, ref offset, (ushort)values[101], endian);

            // values[102] = u16
            WriteU16(payload, ref offset, (ushort)values[102], endian);

            if (_useV2Layout)
            {
                // See Decode above: V2 layout has values[103] as a u32.
                WriteU32(payload, ref offset, (uint)values[103], endian);
                WriteU16(payload, ref offset, (ushort)values[104], endian);

                // values[105] = u16, values[106..107] = 2 contiguous bytes
                WriteU16(payload, ref offset, (ushort)values[105], endian);
                payload[offset++] = (byte)values[106];
                payload[offset++] = (byte)values[107];

                // values[108] = u16: ParameterID
                WriteU16(payload, ref offset, (ushort)values[108], endian);

                // values[109] = byte: ModifyParaIndex
                payload[offset++] = (byte)values[109];
            }
            else
            {
                // values[103] = u16
                WriteU16(payload, ref offset, (ushort)values[103], endian);

                // values[104] = u16
                WriteU16(payload, ref offset, (ushort)values[104], endian);

                // values[105..106] = 2 contiguous bytes
                payload[offset++] = (byte)values[105];
                payload[offset++] = (byte)values[106];

                // values[107] = u16
                WriteU16(payload, ref offset, (ushort)values[107], endian);

                // values[108] = byte: ParameterID
                payload[offset++] = (byte)values[108];
            }

            // This is the same layout-sum check as in Decode. Both methods must stay
            // field-for-field in step, or a round trip corrupts values.
            var expectedOffset = _useV2Layout ? V2PayloadSize : V1PayloadSize;
            if (offset != expectedOffset)
            {
                throw new InvalidOperationException($"Encode offset mismatch: expected {expectedOffset}, got {offset}");
            }

            return payload;
        }

        private static ushort ReadU16(ReadOnlySpan<byte> payload, ref int offset, Endianness endian)
        {
            // Any Endianness other than Big is treated as little-endian.
            ushort value = endian == Endianness.Big
                ? (ushort)((payload[offset] << 8) | payload[offset + 1])
                : (ushort)(payload[offset] | (payload[offset + 1] << 8));
            offset += 2;
            return value;
        }

        private static uint ReadU32(ReadOnlySpan<byte> payload, ref int offset, Endianness endian)
        {
            uint value = endian == Endianness.Big
                ? (uint)((payload[offset] << 24) | (payload[offset + 1] << 16) | (payload[offset + 2] << 8) | payload[offset + 3])
                : (uint)(payload[offset] | (payload[offset + 1] << 8) | (payload[offset + 2] << 16) | (payload[offset + 3] << 24));
            offset += 4;
            return value;
        }

        private static void WriteU16(byte[] data, ref int offset, ushort value, Endianness endian)
        {
            if (endian == Endianness.Big)
            {
                data[offset++] = (byte)((value >> 8) & 0xFF);
                data[offset++] = (byte)(value & 0xFF);
            }
            else
            {
                data[offset++] = (byte)(value & 0xFF);
                data[offset++] = (byte)((value >> 8) & 0xFF);
            }
        }

        private static void WriteU32(byte[] data, ref int offset, uint value, Endianness endian)
        {
            if (endian == Endianness.Big)
            {
                data[offset++] = (byte)((value >> 24) & 0xFF);
                data[offset++] = (byte)((value >> 16) & 0xFF);
                data[offset++] = (byte)((value >> 8) & 0xFF);
                data[offset++] = (byte)(value & 0xFF);
            }
            else
            {
                data[offset++] = (byte)(value & 0xFF);
                data[offset++] = (byte)((value >> 8) & 0xFF);
                data[offset++] = (byte)((value >> 16) & 0xFF);
                data[offset++] = (byte)((value >> 24) & 0xFF);
            }
        }
    }

    public static class ParameterWireCodecFactory
    {
        public static IParameterWireCodec For(BmsCommunicationConfig config)
        {
            if (config.ParameterProtocol == ParameterProtocol.Ev110)
            {
                // When no device type code is known, the V1 layout is chosen.
                var useV2Layout = config.DeviceTypeCode.HasValue && BmsCommunicationConfig.IsEv110V2TypeCode(config.DeviceTypeCode.Value);
                return new Ev110ParameterWireCodec(useV2Layout);
            }

            // Every protocol other than Ev110 falls through to the standard codec.
            return new StandardParameterWireCodec();
        }
    }
}
