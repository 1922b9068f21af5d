/*
 * Converts a standard board's parameter block between its byte form and an int array indexed from
 * 1, where values[1] holds the version byte and values[0] is never read or written. V1 and V2
 * blocks are walked field by field in one shared sequence that differs only in its tail. V3 blocks
 * are rebuilt as V2 blocks, run through that same walk, and then remapped into a wider index
 * space. Before any field is read, the version byte and the block length must agree. The V1/V2
 * walk ends by checking that its running offset landed exactly on the layout's size.
 */
using System;

namespace BMS.Desktop.Core.Parsing.ParameterWireCodec
{
    public class StandardParameterWireCodec : IParameterWireCodec
    {
        // ─────────────────────────────────────────────────────────────────────
        // Payload sizes
        // ─────────────────────────────────────────────────────────────────────
        //
        // V1: 197 bytes, values[1..105]
        // V2: 201 bytes, values[1..106] (wider tail after CheckFET2PreChg_TimeScale)
        // V3: 218 bytes, values[1..114] (extra fields near the start, V2 layout for the rest)
        //
        // Byte 0 of every payload holds the parameter version.

        public const int V1PayloadSize = 197;
        public const int V2PayloadSize = 201;
        public const int V3PayloadSize = 218;
        public const int V2ParameterVersion = 2;
        public const int V3ParameterVersion = 3;
        /// <summary>
        /// These read sizes are each one byte larger than the V1 (197) and V3 (218) blocks.
        /// </summary>
        public const int MinUartReadPayloadSize = 198;
        public const int MaxUartReadPayloadSize = 219;

        /// <summary>
        /// These interface sizes are fixed and do not depend on the version. The static methods
        /// below give per-version figures; for example, GetParameterCount(3) is 114 while
        /// ParameterCount stays 106.
        /// </summary>
        public int WritePayloadSize => V3PayloadSize;
        public int ReadPayloadSize => MinUartReadPayloadSize;
        public int ParameterCount => 106;
        /// <summary>
        /// Index 0 of the array is unused, so the array needs one slot more than the highest index:
        /// 106 + 1 = 107.
        /// </summary>
        public int MinArraySize => ParameterCount + 1;

        /// <summary>
        /// Only the exact numbers 2 and 3 match. Any other version, including 1, counts as neither,
        /// which is why Encode falls through to the V1 layout for it.
        /// </summary>
        public static bool UsesV2Layout(int parameterVersion) => parameterVersion == V2ParameterVersion;
        public static bool UsesV3Layout(int parameterVersion) => parameterVersion == V3ParameterVersion;

        /// <summary>
        /// Unknown versions such as 0 or 4 throw ArgumentOutOfRangeException instead of being
        /// mapped to some size.
        /// </summary>
        public static int GetWritePayloadSize(int parameterVersion)
        {
            return parameterVersion switch
            {
                V3ParameterVersion => V3PayloadSize,
                V2ParameterVersion => V2PayloadSize,
                1 => V1PayloadSize,
                _ => throw new ArgumentOutOfRangeException(nameof(parameterVersion), $"Unsupported parameter version: {parameterVersion}")
            };
        }

        /// <summary>
        /// This returns the highest value index each layout fills. V1 stops at 105, V2 adds
        /// values[106], and V3 inserts eight more fields to reach 114.
        /// </summary>
        public static int GetParameterCount(int parameterVersion)
        {
            return parameterVersion switch
            {
                V3ParameterVersion => 114,
                V2ParameterVersion => 106,
                1 => 105,
                _ => throw new ArgumentOutOfRangeException(nameof(parameterVersion), $"Unsupported parameter version: {parameterVersion}")
            };
        }

        /// <summary>
        /// For example, version 3 needs 115 elements, V2 needs 107 and V1 needs 106.
        /// </summary>
        public static int GetMinArraySize(int parameterVersion) => GetParameterCount(parameterVersion) + 1;

        /// <summary>
        /// Only the length is checked here. A 201-byte blob passes whatever its version byte says;
        /// pairing length with version is left to ValidateBlobMatchesVersion.
        /// </summary>
        public static bool IsSupportedParameterBlobSize(int blobSize)
        {
            return blobSize == V1PayloadSize
                || blobSize == V2PayloadSize
                || blobSize == V3PayloadSize;
        }

        /// <summary>
        /// Ensures the stored parameter-version byte matches the physical blob length.
        /// </summary>
        public static void ValidateBlobMatchesVersion(int parameterVersion, int blobSize)
        {
            // The length is tested first, so a blob with both an odd length and a bad version
            // reports the size problem as an ArgumentException.
            if (!IsSupportedParameterBlobSize(blobSize))
            {
                throw new ArgumentException($"Unsupported standard parameter blob size: {blobSize} bytes", nameof(blobSize));
            }

            // Example: version 2 with a 197-byte blob passes the size test, but expected is 201,
            // so it throws InvalidOperationException. Version 5 with 201 bytes throws
            // ArgumentOutOfRangeException from GetWritePayloadSize.
            var expected = GetWritePayloadSize(parameterVersion);
            if (blobSize != expected)
            {
                throw new InvalidOperationException(
                    $"Parameter version {parameterVersion} does not match payload size {blobSize} bytes " +
                    $"(expected {expected} bytes).");
            }
        }

        /// <summary>
        /// Decode standard UART payload into values[] array.
        /// </summary>
        public void Decode(ReadOnlySpan<byte> payload, int[] values, Endianness endian)
        {
            // This runs before payload[0] is read, so an empty span gets an ArgumentException
            // rather than an index error.
            if (!IsSupportedParameterBlobSize(payload.Length)) // V1 / V2 / V3
            {
                throw new ArgumentException($"Expected {V1PayloadSize}-, {V2PayloadSize}-, or {V3PayloadSize}-byte payload, got {payload.Length}", nameof(payload));
            }

            // The same byte later becomes values[1] (or is replaced by 3 on the V3 path).
            byte parameterVersion = payload[0];
            ValidateBlobMatchesVersion(parameterVersion, payload.Length);

            // The array is sized against this version's own count, so a V1 decode accepts a
            // 106-element array that a V2 decode would reject.
            var minArraySize = GetMinArraySize(parameterVersion);
            if (values.Length < minArraySize)
            {
                throw new ArgumentException($"Values array must have at least {minArraySize} elements, got {values.Length}", nameof(values));
            }

            // V3 returns early. Its helper calls this method again on a rebuilt 201-byte V2 block.
            if (UsesV3Layout(parameterVersion))
            {
                DecodeV3(payload, values, endian);
                return;
            }

            // Choosing by length gives the same answer as choosing by version here, because
            // ValidateBlobMatchesVersion has already tied 201 bytes to version 2.
            bool isV2 = payload.Length == V2PayloadSize;

            // A single cursor drives the whole walk. Each field's position is the sum of the
            // widths before it, so resizing or reordering one field moves every later field, and
            // Encode must change in step.
            int offset = 0;

            // values[1..7] = bytes (values[1] = parameter version)
            values[1] = payload[offset++];
            values[2] = payload[offset++];
            values[3] = payload[offset++];
            values[4] = payload[offset++];
            values[5] = payload[offset++];
            values[6] = payload[offset++];
            values[7] = payload[offset++];
            // Signed bytes are sign-extended, so 0xF6 becomes -10 rather than 246.
            values[8] = (sbyte)payload[offset++];

            // values[9] = u16
            values[9] = ReadU16(payload, ref offset, endian);

            // values[10..11] = bytes
            values[10] = payload[offset++];
            values[11] = payload[offset++];

            // values[12..15] = 4x u16
            for (int i = 12; i <= 15; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[16..17] = 2x u32
            values[16] = (int)ReadU32(payload, ref offset, endian);
            // A u32 above int.MaxValue turns negative; for example, 0xFFFFFFFF becomes -1.
            // Encode's (uint) cast restores the same bits, so a decode/encode round trip keeps the
            // bytes.
            values[17] = (int)ReadU32(payload, ref offset, endian);

            // values[18..19] = 2x u16
            for (int i = 18; i <= 19; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[20..31] = 12x s8
            for (int i = 20; i <= 31; i++)
            {
                // Each of these twelve bytes is read as sbyte, so values run from -128 to 127.
                values[i] = (sbyte)payload[offset++];
            }

            // values[32..33] = 2x u16
            for (int i = 32; i <= 33; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[34..37] = 4x u32
            for (int i = 34; i <= 37; i++)
            {
                values[i] = (int)ReadU32(payload, ref offset, endian);
            }

            // values[38..47] = 10x u16
            for (int i = 38; i <= 47; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[48] = byte
            values[48] = payload[offset++];

            values[49] = (int)ReadU32(payload, ref offset, endian);
            values[50] = ReadU16(payload, ref offset, endian);
            values[51] = (int)ReadU32(payload, ref offset, endian);

            // values[52..54] = 3x u16
            for (int i = 52; i <= 54; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            // values[55..62] = 8x s8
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

            // values[68..70] = 3x s8
            for (int i = 68; i <= 70; i++)
            {
                values[i] = (sbyte)payload[offset++];
            }

            values[71] = (int)ReadU32(payload, ref offset, endian);
            values[72] = (int)ReadU32(payload, ref offset, endian);
            values[73] = ReadU16(payload, ref offset, endian);
            values[74] = (int)ReadU32(payload, ref offset, endian);
            values[75] = payload[offset++];

            // values[76..80] = u16, u32, u32, u16, u32
            values[76] = ReadU16(payload, ref offset, endian);
            values[77] = (int)ReadU32(payload, ref offset, endian);
            values[78] = (int)ReadU32(payload, ref offset, endian);
            values[79] = ReadU16(payload, ref offset, endian);
            values[80] = (int)ReadU32(payload, ref offset, endian);

            values[81] = payload[offset++];
            values[82] = ReadU16(payload, ref offset, endian);
            values[83] = (int)ReadU32(payload, ref offset, endian);
            values[84] = ReadU16(payload, ref offset, endian);
            values[85] = (int)ReadU32(payload, ref offset, endian);

            values[86] = payload[offset++];
            values[87] = (int)ReadU32(payload, ref offset, endian);

            values[88] = payload[offset++];
            values[89] = ReadU16(payload, ref offset, endian);
            values[90] = ReadU16(payload, ref offset, endian);
            values[91] = ReadU16(payload, ref offset, endian);

            values[92] = payload[offset++];
            values[93] = ReadU16(payload, ref offset, endian);
            values[94] = payload[offset++];
            values[95] = payload[offset++];
            values[96] = (sbyte)payload[offset++];
            values[97] = payload[offset++];

            // values[98..99] = 2x u16
            for (int i = 98; i <= 99; i++)
            {
                values[i] = ReadU16(payload, ref offset, endian);
            }

            values[100] = (int)ReadU32(payload, ref offset, endian);
            values[101] = ReadU16(payload, ref offset, endian);

            // The V1 tail is 7 bytes (three u16 and a byte), while the V2 tail is 11 bytes (a u32,
            // three u16 and a byte). The 4-byte difference is exactly 201 - 197.
            if (isV2)
            {
                // V2: values[102] = u32, values[103..105] = 3x u16, values[106] = byte
                values[102] = (int)ReadU32(payload, ref offset, endian);
                for (int i = 103; i <= 105; i++)
                {
                    values[i] = ReadU16(payload, ref offset, endian);
                }
                values[106] = payload[offset++];
            }
            else
            {
                // V1: values[102..104] = 3x u16, values[105] = byte
                for (int i = 102; i <= 104; i++)
                {
                    values[i] = ReadU16(payload, ref offset, endian);
                }
                values[105] = payload[offset++];
            }

            // This catches a field table shorter than the block. A table longer than the block
            // would already have failed on an out-of-range index.
            int expectedOffset = isV2 ? V2PayloadSize : V1PayloadSize;
            if (offset != expectedOffset)
            {
                throw new InvalidOperationException($"Decode offset mismatch: expected {expectedOffset}, got {offset}");
            }
        }

        /// <summary>
        /// Encode values[] array into Standard UART payload.
        /// </summary>
        public byte[] Encode(int[] values, Endianness endian)
        {
            // The layout is picked from values[1]; for example, values[1] = 3 produces a 218-byte
            // block via EncodeV3.
            int parameterVersion = values[1];
            if (UsesV3Layout(parameterVersion))
            {
                return EncodeV3(values, endian);
            }

            // Any version other than 2 or 3 gets the V1 size here, and then GetMinArraySize throws
            // for everything except 1.
            bool isV2 = UsesV2Layout(parameterVersion);
            int payloadSize = isV2 ? V2PayloadSize : V1PayloadSize;
            var minArraySize = GetMinArraySize(parameterVersion);
            if (values.Length < minArraySize)
            {
                throw new ArgumentException($"Values array must have at least {minArraySize} elements, got {values.Length}", nameof(values));
            }

            // The array starts zeroed. Every byte is written by the walk below, and the cursor
            // must finish at payloadSize.
            var payload = new byte[payloadSize];
            int offset = 0;

            // values[1..7] = bytes (values[1] = parameter version)
            payload[offset++] = (byte)values[1];
            payload[offset++] = (byte)values[2];
            payload[offset++] = (byte)values[3];
            payload[offset++] = (byte)values[4];
            payload[offset++] = (byte)values[5];
            payload[offset++] = (byte)values[6];
            payload[offset++] = (byte)values[7];
            // Signed fields round-trip through sbyte: -10 is written as 0xF6, which Decode reads
            // back as -10.
            payload[offset++] = (byte)(sbyte)values[8];
            WriteU16(payload, ref offset, (ushort)values[9], endian);
            payload[offset++] = (byte)values[10];
            payload[offset++] = (byte)values[11];

            // values[12..15] = 4x u16
            for (int i = 12; i <= 15; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[16..17] = 2x u32
            WriteU32(payload, ref offset, (uint)values[16], endian);
            WriteU32(payload, ref offset, (uint)values[17], endian);

            // values[18..19] = 2x u16
            for (int i = 18; i <= 19; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[20..31] = 12x s8
            for (int i = 20; i <= 31; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            // values[32..33] = 2x u16
            for (int i = 32; i <= 33; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[34..37] = 4x u32
            for (int i = 34; i <= 37; i++)
            {
                WriteU32(payload, ref offset, (uint)values[i], endian);
            }

            // values[38..47] = 10x u16
            for (int i = 38; i <= 47; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            payload[offset++] = (byte)values[48];

            WriteU32(payload, ref offset, (uint)values[49], endian);
            WriteU16(payload, ref offset, (ushort)values[50], endian);
            WriteU32(payload, ref offset, (uint)values[51], endian);

            // values[52..54] = 3x u16
            for (int i = 52; i <= 54; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            // values[55..62] = 8x s8
            for (int i = 55; i <= 62; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            payload[offset++] = (byte)values[63];

            // values[64..66] = 3x s8
            for (int i = 64; i <= 66; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            payload[offset++] = (byte)values[67];

            // values[68..70] = 3x s8
            for (int i = 68; i <= 70; i++)
            {
                payload[offset++] = (byte)(sbyte)values[i];
            }

            WriteU32(payload, ref offset, (uint)values[71], endian);
            WriteU32(payload, ref offset, (uint)values[72], endian);
            WriteU16(payload, ref offset, (ushort)values[73], endian);
            WriteU32(payload, ref offset, (uint)values[74], endian);
            payload[offset++] = (byte)values[75];

            // values[76..80] = u16, u32, u32, u16, u32
            WriteU16(payload, ref offset, (ushort)values[76], endian);
            WriteU32(payload, ref offset, (uint)values[77], endian);
            WriteU32(payload, ref offset, (uint)values[78], endian);
            WriteU16(payload, ref offset, (ushort)values[79], endian);
            WriteU32(payload, ref offset, (uint)values[80], endian);

            payload[offset++] = (byte)values[81];
            WriteU16(payload, ref offset, (ushort)values[82], endian);
            WriteU32(payload, ref offset, (uint)values[83], endian);
            WriteU16(payload, ref offset, (ushort)values[84], endian);
            WriteU32(payload, ref offset, (uint)values[85], endian);

            payload[offset++] = (byte)values[86];
            WriteU32(payload, ref offset, (uint)values[87], endian);

            payload[offset++] = (byte)values[88];
            WriteU16(payload, ref offset, (ushort)values[89], endian);
            WriteU16(payload, ref offset, (ushort)values[90], endian);
            WriteU16(payload, ref offset, (ushort)values[91], endian);

            payload[offset++] = (byte)values[92];
            WriteU16(payload, ref offset, (ushort)values[93], endian);
            payload[offset++] = (byte)values[94];
            payload[offset++] = (byte)values[95];
            payload[offset++] = (byte)(sbyte)values[96];
            payload[offset++] = (byte)values[97];

            // values[98..99] = 2x u16
            for (int i = 98; i <= 99; i++)
            {
                WriteU16(payload, ref offset, (ushort)values[i], endian);
            }

            WriteU32(payload, ref offset, (uint)values[100], endian);
            WriteU16(payload, ref offset, (ushort)values[101], endian);

            // This is the same tail split as in Decode, but chosen by version rather than by
            // length.
            if (isV2)
            {
                // V2: values[102] = u32, values[103..105] = 3x u16, values[106] = byte
                WriteU32(payload, ref offset, (uint)values[102], endian);
                for (int i = 103; i <= 105; i++)
                {
                    WriteU16(payload, ref offset, (ushort)values[i], endian);
                }
                payload[offset++] = (byte)values[106];
            }
            else
            {
                // V1: values[102..104] = 3x u16, values[105] = byte
                for (int i = 102; i <= 104; i++)
                {
                    WriteU16(payload, ref offset, (ushort)values[i], endian);
                }
                payload[offset++] = (byte)values[105];
            }

            // This throws if the field table does not fill the block exactly.
            if (offset != payloadSize)
            {
                throw new InvalidOperationException($"Encode offset mismatch: expected {payloadSize}, got {offset}");
            }

            return payload;
        }

        /// <summary>
        /// Decode has already checked for a 218-byte block and an array of at least 115 elements.
        /// In the byte map, bytes 0-7, 11-14, 17-36 and 49-217 go to V2 bytes 0-7, 8-11, 12-31 and
        /// 32-200. Bytes 8-10, 15-16 and 37-48 are V3-only: 3 + 2 + 12 = 17 bytes, which is 218 -
        /// 201.
        /// </summary>
        private void DecodeV3(ReadOnlySpan<byte> payload, int[] values, Endianness endian)
        {
            // V3 inserts extra fields near the start; the remaining bytes follow the V2 layout.
            // Rebuild a V2 payload, decode it, and shift the V2 values into the V3 index space.
            var v2Payload = new byte[V2PayloadSize];
            payload[..8].CopyTo(v2Payload.AsSpan(0, 8));
            payload.Slice(11, 4).CopyTo(v2Payload.AsSpan(8, 4));
            payload.Slice(17, 20).CopyTo(v2Payload.AsSpan(12, 20));
            payload.Slice(49).CopyTo(v2Payload.AsSpan(32));
            // Forcing version 2 lets the inner Decode pass ValidateBlobMatchesVersion for 201
            // bytes and take the V1/V2 walk. Without it, the call would reach the V3 branch again
            // or fail validation.
            v2Payload[0] = V2ParameterVersion;

            // This is a scratch array of 107 elements, holding V2 indexes 1-106.
            var v2Values = new int[StandardParameterWireCodec.GetMinArraySize(V2ParameterVersion)];
            Decode(v2Payload, v2Values, endian);

            // The index map is as follows. V2 1-8 stay put, V2 9-11 become 12-14, V2 12-19 become
            // 16-23, and V2 20-106 become 28-114. The V3-only indexes 9-11, 15 and 24-27 are read
            // straight from the V3 bytes.
            values[1] = V3ParameterVersion;
            for (int i = 2; i <= 8; i++) values[i] = v2Values[i];
            values[9] = payload[8];
            values[10] = payload[9];
            values[11] = payload[10];
            for (int i = 9; i <= 11; i++) values[i + 3] = v2Values[i];
            // The V3-only fields sit at fixed positions, so the cursor is set explicitly. ReadU16
            // moves it to 17, and that value is not used afterward.
            var offset = 15;
            values[15] = ReadU16(payload, ref offset, endian);
            for (int i = 12; i <= 19; i++) values[i + 4] = v2Values[i];

            // Offset 37 is where the copied bytes 17-36 end. The four reads cover 2 + 2 + 4 + 4
            // bytes and stop at 49, where the V2 tail copy begins.
            offset = 37;
            values[24] = ReadU16(payload, ref offset, endian);
            values[25] = ReadU16(payload, ref offset, endian);
            values[26] = (int)ReadU32(payload, ref offset, endian);
            values[27] = (int)ReadU32(payload, ref offset, endian);
            // All 87 remaining V2 fields are shifted by 8, so the last one lands at V3 index 114.
            for (int i = 20; i <= 106; i++) values[i + 8] = v2Values[i];
        }

        /// <summary>
        /// This reverses DecodeV3. It packs V3 values into the V2 index space, encodes them with
        /// the V1/V2 walk, and then splices the V3-only fields into a 218-byte block at the same
        /// offsets DecodeV3 reads.
        /// </summary>
        private byte[] EncodeV3(int[] values, Endianness endian)
        {
            // 115 equals GetMinArraySize(3). The check happens here because Encode branches to
            // this method before its own size check.
            if (values.Length < 115)
            {
                throw new ArgumentException("Version 3 values array must have at least 115 elements", nameof(values));
            }

            var v2Values = new int[StandardParameterWireCodec.GetMinArraySize(V2ParameterVersion)];
            // Version 2 makes the inner Encode produce the 201-byte V2 layout. Indexes 9-11, 15
            // and 24-27 are left out because they have no V2 slot.
            v2Values[1] = V2ParameterVersion;
            for (int i = 2; i <= 8; i++) v2Values[i] = values[i];
            for (int i = 9; i <= 11; i++) v2Values[i] = values[i + 3];
            for (int i = 12; i <= 19; i++) v2Values[i] = values[i + 4];
            for (int i = 20; i <= 106; i++) v2Values[i] = values[i + 8];
            var v2Payload = Encode(v2Values, endian);
            var payload = new byte[V3PayloadSize];
            v2Payload.AsSpan(0, 8).CopyTo(payload.AsSpan(0, 8));
            // The copied header carries version 2, so byte 0 is set back to 3.
            payload[0] = V3ParameterVersion;
            payload[8] = (byte)values[9];
            payload[9] = (byte)values[10];
            payload[10] = (byte)values[11];
            v2Payload.AsSpan(8, 4).CopyTo(payload.AsSpan(11, 4));
            // The V3-only fields are written at the fixed offsets 15 and 37, matching DecodeV3.
            var offset = 15;
            WriteU16(payload, ref offset, (ushort)values[15], endian);
            v2Payload.AsSpan(12, 20).CopyTo(payload.AsSpan(17, 20));
            offset = 37;
            WriteU16(payload, ref offset, (ushort)values[24], endian);
            WriteU16(payload, ref offset, (ushort)values[25], endian);
            WriteU32(payload, ref offset, (uint)values[26], endian);
            WriteU32(payload, ref offset, (uint)values[27], endian);
            // V2 bytes 32-200 fill V3 bytes 49-217, ending exactly at 218.
            v2Payload.AsSpan(32).CopyTo(payload.AsSpan(49));
            return payload;
        }

        /// <summary>
        /// With Big, bytes 0x12 0x34 give 0x1234 (4660); the other branch reads the low byte first
        /// and gives 0x3412. The cursor always advances by 2.
        /// </summary>
        private static ushort ReadU16(ReadOnlySpan<byte> payload, ref int offset, Endianness endian)
        {
            ushort value = endian == Endianness.Big
                ? (ushort)((payload[offset] << 8) | payload[offset + 1])
                : (ushort)(payload[offset] | (payload[offset + 1] << 8));
            offset += 2;
            return value;
        }

        /// <summary>
        /// With Big, bytes 00 00 01 02 give 258. The shifts are done in int and then cast, so a top
        /// byte of 0x80 or higher still yields the full uint value.
        /// </summary>
        private static uint ReadU32(ReadOnlySpan<byte> payload, ref int offset, Endianness endian)
        {
            uint value = endian == Endianness.Big
                ? (uint)((payload[offset] << 24) | (payload[offset + 1] << 16) | (payload[offset + 2] << 8) | payload[offset + 3])
                : (uint)(payload[offset] | (payload[offset + 1] << 8) | (payload[offset + 2] << 16) | (payload[offset + 3] << 24));
            offset += 4;
            return value;
        }

        /// <summary>
        /// This is the inverse of ReadU16. With Big, 4660 is written as 0x12 followed by 0x34.
        /// </summary>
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

        /// <summary>
        /// This is the inverse of ReadU32. With Big, 258 is written as 00 00 01 02, and the cursor
        /// moves 4 bytes.
        /// </summary>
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
}
