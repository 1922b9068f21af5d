namespace BMS.Desktop.Core.Parsing.ParameterWireCodec;

/// <summary>
/// Codec for parameter blob payloads: supports firmware v1 (197 bytes), v2 (201 bytes), v3 (218 bytes), and v4 (228 bytes).
/// </summary>
public class StandardParameterWireCodec : IParameterWireCodec
{
    // Payload structure constants
    // Firmware v1 parameter structure: 197 bytes
    public const int V1PayloadSize = 197;

    // Firmware v2 parameter structure: 201 bytes
    public const int V2PayloadSize = 201;

    // Firmware v3 layout: v2 + 17 bytes
    public const int V3PayloadSize = 218;

    // Firmware v4 layout: v3 + 2-byte field at offset 87 + 10-byte block at offset 191, without v3 bytes 184–185
    public const int V4PayloadSize = 228;

    /// <summary>
    /// Parameter version that uses the v2 wire layout.
    /// </summary>
    public const int V2ParameterVersion = 2;

    /// <summary>Parameter version that uses the v3 wire layout.</summary>
    public const int V3ParameterVersion = 3;

    /// <summary>Parameter version that uses the v4 wire layout.</summary>
    public const int V4ParameterVersion = 4;

    // 198 = v1 blob + 1 byte; 229 = v4 blob + 1 byte.
    public const int MinUartReadPayloadSize = 198;
    public const int MaxUartReadPayloadSize = 229;

    /// <summary>
    /// Instance sizes describe the v4 layout; the size for any other version comes from the static
    /// helpers.
    /// </summary>
    public int WritePayloadSize { get; } = V4PayloadSize;
    /// <summary>
    /// Reads are sized for the smallest reply, the v1 blob plus one byte, not for the v4 size.
    /// </summary>
    public int ReadPayloadSize => MinUartReadPayloadSize;

    public int ParameterCount => 120;
    /// <summary>
    /// The codec never writes index 0 of a values array. Parameters start at index 1, so arrays
    /// need one slot more than the parameter count.
    /// </summary>
    public int MinArraySize => 121; // Version + 120 parameters

    /// <summary>
    /// True for the firmware v2 layout.
    /// </summary>
    public static bool UsesV2Layout(int parameterVersion) => parameterVersion == V2ParameterVersion;

    /// <summary>True for the firmware v3 layout.</summary>
    public static bool UsesV3Layout(int parameterVersion) => parameterVersion == V3ParameterVersion;

    /// <summary>True for the firmware v4 layout.</summary>
    public static bool UsesV4Layout(int parameterVersion) => parameterVersion == V4ParameterVersion;

    /// <summary>
    /// Returns the serialized write size for a firmware parameter version.
    /// </summary>
    public static int GetWritePayloadSize(int parameterVersion)
    {
        return parameterVersion switch
        {
            V4ParameterVersion => V4PayloadSize,
            V3ParameterVersion => V3PayloadSize,
            V2ParameterVersion => V2PayloadSize,
            1 => V1PayloadSize,
            _ => throw new ArgumentOutOfRangeException(nameof(parameterVersion), $"Unsupported parameter version: {parameterVersion}"),
        };
    }

    /// <summary>
    /// Returns the number of individual numeric parameter values in the blob (excluding the version tag).
    /// </summary>
    public static int GetParameterCount(int parameterVersion)
    {
        // Counts grow 105, 106, 114, 120. v2 adds one balancing value, v3 adds eight, and v4 adds
        // the combo value plus five block values.
        return parameterVersion switch
        {
            V4ParameterVersion => 120,
            V3ParameterVersion => 114,
            V2ParameterVersion => 106,
            1 => 105,
            _ => throw new ArgumentOutOfRangeException(nameof(parameterVersion), $"Unsupported parameter version: {parameterVersion}"),
        };
    }

    /// <summary>
    /// Example: version 2 gives 106 + 1 = 107 slots.
    /// </summary>
    public static int GetMinArraySize(int parameterVersion) => GetParameterCount(parameterVersion) + 1;

    /// <summary>
    /// 226 is the v4 size without its two-byte field at offset 87. No version has 226 as its write
    /// size, so ValidateBlobMatchesVersion rejects it after this check.
    /// </summary>
    public static bool IsSupportedParameterBlobSize(int blobSize)
    {
        return blobSize == V1PayloadSize
            || blobSize == V2PayloadSize
            || blobSize == V3PayloadSize
            || blobSize == 226
            || blobSize == V4PayloadSize;
    }

    /// <summary>
    /// An unknown size throws ArgumentException. A known size whose version disagrees throws
    /// InvalidOperationException. A version outside 1 to 4 throws ArgumentOutOfRangeException.
    /// </summary>
    public static void ValidateBlobMatchesVersion(int parameterVersion, int blobSize)
    {
        if (!IsSupportedParameterBlobSize(blobSize))
        {
            throw new ArgumentException($"Unsupported standard parameter blob size: {blobSize} bytes", nameof(blobSize));
        }

        int expectedSize = GetWritePayloadSize(parameterVersion);
        if (blobSize != expectedSize)
        {
            throw new InvalidOperationException(
                $"Parameter version {parameterVersion} does not match payload size {blobSize} bytes " +
                $"(expected {expectedSize} bytes).");
        }
    }

    /// <summary>
    /// Fills values from index 1 upward and leaves values[0] as it was. Payload byte 0 is the
    /// version, and it must match the payload length. v3 and v4 are rebuilt into smaller layouts
    /// and decoded again through this method.
    /// </summary>
    public void Decode(ReadOnlySpan<byte> payload, int[] values, Endianness endian)
    {
        if (!IsSupportedParameterBlobSize(payload.Length))
        {
            throw new ArgumentException($"Expected {V1PayloadSize}-, {V2PayloadSize}-, {V3PayloadSize}-, or {V4PayloadSize}-byte payload, got {payload.Length}", nameof(payload));
        }

        int version = payload[0];
        ValidateBlobMatchesVersion(version, payload.Length);

        int minArraySize = GetMinArraySize(version);
        if (values.Length < minArraySize)
        {
            throw new ArgumentException($"Values array must have at least {minArraySize} elements, got {values.Length}", nameof(values));
        }

        if (UsesV4Layout(version))
        {
            DecodeV4(payload, values, endian);
            return;
        }

        if (UsesV3Layout(version))
        {
            DecodeV3(payload, values, endian);
            return;
        }

        // After validation, the length decides the layout: 201 bytes means version 2 and 197 means
        // version 1.
        bool useV2Layout = payload.Length == V2PayloadSize;
        int payloadOffset = 0;

        // Firmware version (index 0)
        values[1] = payload[payloadOffset++];

        // time_format_hex (1 byte)
        values[2] = payload[payloadOffset++];

        // BMS_role (1 byte)
        values[3] = payload[payloadOffset++];

        // Auto-resume (1 byte)
        values[4] = payload[payloadOffset++];

        // Contactor close retries (1 byte)
        values[5] = payload[payloadOffset++];

        // Contactor reaction time (1 byte)
        values[6] = payload[payloadOffset++];

        // Contactor hold (1 byte)
        values[7] = payload[payloadOffset++];

        // Charge derating pack temp (1 byte, signed)
        values[8] = unchecked((sbyte)payload[payloadOffset++]);

        // Precharge timeout (2 bytes)
        values[9] = ReadU16(payload, ref payloadOffset, endian);

        // Precharge abort median (1 byte)
        values[10] = payload[payloadOffset++];

        // Precharge abort mode (1 byte)
        values[11] = payload[payloadOffset++];

        // Cell OV thresholds (8 bytes): 4 uint16
        for (int i = 12; i <= 15; i++)
        {
            values[i] = ReadU16(payload, ref payloadOffset, endian);
        }

        // Max allowed charge/discharge currents (8 bytes): 2 uint32
        values[16] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        // uint32 fields keep their bits in an int. 0xFFFFFFFF becomes -1, and the uint cast in
        // Encode restores it.
        values[17] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));

        // Pack current coefficients (4 bytes): 2 uint16
        for (int i = 18; i <= 19; i++)
        {
            values[i] = ReadU16(payload, ref payloadOffset, endian);
        }

        // Pack temperature thresholds (12 bytes): 12 int8
        for (int i = 20; i <= 31; i++)
        {
            // int8 fields are sign-extended: byte 0xF6 decodes as -10, and Encode writes it back
            // as 0xF6.
            values[i] = unchecked((sbyte)payload[payloadOffset++]);
        }

        // MOSFET current limiter params (4 bytes): 2 uint16
        for (int i = 32; i <= 33; i++)
        {
            values[i] = ReadU16(payload, ref payloadOffset, endian);
        }

        // Envp thresholds (16 bytes): 4 uint32
        for (int i = 34; i <= 37; i++)
        {
            values[i] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        }

        // Cell UV thresholds (20 bytes): 10 uint16
        for (int i = 38; i <= 47; i++)
        {
            values[i] = ReadU16(payload, ref payloadOffset, endian);
        }

        // UV mode (1 byte)
        values[48] = payload[payloadOffset++];

        // Presence current thresholds (10 bytes): uint32 + uint16 + uint32
        values[49] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[50] = ReadU16(payload, ref payloadOffset, endian);
        values[51] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));

        // State detection timing (6 bytes): 3 uint16
        for (int i = 52; i <= 54; i++)
        {
            values[i] = ReadU16(payload, ref payloadOffset, endian);
        }

        // State detection temperatures (8 bytes): 8 int8
        for (int i = 55; i <= 62; i++)
        {
            values[i] = unchecked((sbyte)payload[payloadOffset++]);
        }

        // Charge derating OT params (4 bytes): 1 uint8 + 3 int8
        values[63] = payload[payloadOffset++];
        for (int i = 64; i <= 66; i++)
        {
            values[i] = unchecked((sbyte)payload[payloadOffset++]);
        }

        // Charge CVolt derating phase (1 byte)
        values[67] = payload[payloadOffset++];

        // Charge CVolt derating params (3 bytes)
        for (int i = 68; i <= 70; i++)
        {
            values[i] = unchecked((sbyte)payload[payloadOffset++]);
        }

        // Discharge current limiter params (15 bytes)
        values[71] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[72] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[73] = ReadU16(payload, ref payloadOffset, endian);
        values[74] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[75] = payload[payloadOffset++];

        // Discharge thermal limiter params (17 bytes)
        values[76] = ReadU16(payload, ref payloadOffset, endian);
        values[77] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[78] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[79] = ReadU16(payload, ref payloadOffset, endian);
        values[80] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[81] = payload[payloadOffset++];

        // Charge current limiter params (13 bytes)
        values[82] = ReadU16(payload, ref payloadOffset, endian);
        values[83] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[84] = ReadU16(payload, ref payloadOffset, endian);
        values[85] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[86] = payload[payloadOffset++];

        // Charge curr profile params (7 bytes)
        values[87] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[88] = payload[payloadOffset++];
        values[89] = ReadU16(payload, ref payloadOffset, endian);

        // Charge OT derating params (5 bytes) — two UINT16s + 1 byte
        values[90] = ReadU16(payload, ref payloadOffset, endian);
        values[91] = ReadU16(payload, ref payloadOffset, endian);
        values[92] = payload[payloadOffset++];

        // Cell OV protection params (3 bytes)
        values[93] = ReadU16(payload, ref payloadOffset, endian);
        values[94] = payload[payloadOffset++];

        // Cell UV protection params (2 bytes)
        values[95] = payload[payloadOffset++];
        values[96] = unchecked((sbyte)payload[payloadOffset++]);

        // Charge UV protection params (1 byte)
        values[97] = payload[payloadOffset++];

        // Charge OC protection params (4 bytes)
        for (int i = 98; i <= 99; i++)
        {
            values[i] = ReadU16(payload, ref payloadOffset, endian);
        }

        // Discharge OC protection params (6 bytes)
        values[100] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
        values[101] = ReadU16(payload, ref payloadOffset, endian);

        // Charge balancing params (7 bytes, or 11 bytes for version 2)
        if (useV2Layout)
        {
            // Version 2: Extended balancing config
            values[102] = unchecked((int)ReadU32(payload, ref payloadOffset, endian));
            // v2 puts a uint32 first at values[102] and moves the v1 fields up one index. That
            // gives 11 bytes and 106 values, against 7 bytes and 105 values.
            for (int i = 103; i <= 105; i++)
            {
                values[i] = ReadU16(payload, ref payloadOffset, endian);
            }
            values[106] = payload[payloadOffset++];
        }
        else
        {
            // Version 1: Standard balancing config
            for (int i = 102; i <= 104; i++)
            {
                values[i] = ReadU16(payload, ref payloadOffset, endian);
            }
            values[105] = payload[payloadOffset++];
        }

        // Checks that the fields consumed exactly the payload. A field list that reads too few
        // bytes fails here.
        int expectedOffset = useV2Layout ? V2PayloadSize : V1PayloadSize;
        if (payloadOffset != expectedOffset)
        {
            throw new InvalidOperationException($"Decode offset mismatch: expected {expectedOffset}, got {payloadOffset}");
        }
    }

    /// <summary>
    /// The version is read from values[1] before any length check, so the array needs at least two
    /// elements. Versions outside 1 to 4 throw from GetMinArraySize.
    /// </summary>
    public byte[] Encode(int[] values, Endianness endian)
    {
        int version = values[1];

        if (UsesV4Layout(version))
        {
            return EncodeV4(values, endian);
        }

        if (UsesV3Layout(version))
        {
            return EncodeV3(values, endian);
        }

        bool useV2Layout = UsesV2Layout(version);
        // Any version except 2 picks the v1 size here. Versions outside 1 to 4 are rejected just
        // after by GetMinArraySize.
        int payloadSize = useV2Layout ? V2PayloadSize : V1PayloadSize;
        int minArraySize = GetMinArraySize(version);

        if (values.Length < minArraySize)
        {
            throw new ArgumentException($"Values array must have at least {minArraySize} elements, got {values.Length}", nameof(values));
        }

        // Field order and widths must mirror Decode exactly. The final offset check catches a
        // width mismatch.
        byte[] data = new byte[payloadSize];
        int offset = 0;

        // Firmware version
        data[offset++] = (byte)values[1];

        // time_format_hex
        data[offset++] = (byte)values[2];

        // BMS_role
        data[offset++] = (byte)values[3];

        // Auto-resume
        data[offset++] = (byte)values[4];

        // Contactor close retries
        data[offset++] = (byte)values[5];

        // Contactor reaction time
        data[offset++] = (byte)values[6];

        // Contactor hold
        data[offset++] = (byte)values[7];

        // Charge derating pack temp
        data[offset++] = unchecked((byte)(sbyte)values[8]);

        // Precharge timeout
        WriteU16(data, ref offset, unchecked((ushort)values[9]), endian);

        // Precharge abort median
        data[offset++] = (byte)values[10];

        // Precharge abort mode
        data[offset++] = (byte)values[11];

        // Cell OV thresholds
        for (int i = 12; i <= 15; i++)
        {
            // unchecked keeps only the low 16 bits: 70000 is written as 4464.
            WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
        }

        // Max allowed charge/discharge currents
        WriteU32(data, ref offset, unchecked((uint)values[16]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[17]), endian);

        // Pack current coefficients
        for (int i = 18; i <= 19; i++)
        {
            WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
        }

        // Pack temperature thresholds
        for (int i = 20; i <= 31; i++)
        {
            data[offset++] = unchecked((byte)(sbyte)values[i]);
        }

        // MOSFET current limiter params
        for (int i = 32; i <= 33; i++)
        {
            WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
        }

        // Envp thresholds
        for (int i = 34; i <= 37; i++)
        {
            WriteU32(data, ref offset, unchecked((uint)values[i]), endian);
        }

        // Cell UV thresholds
        for (int i = 38; i <= 47; i++)
        {
            WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
        }

        // UV mode
        data[offset++] = (byte)values[48];

        // Presence current thresholds
        WriteU32(data, ref offset, unchecked((uint)values[49]), endian);
        WriteU16(data, ref offset, unchecked((ushort)values[50]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[51]), endian);

        // State detection timing
        for (int i = 52; i <= 54; i++)
        {
            WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
        }

        // State detection temperatures
        for (int i = 55; i <= 62; i++)
        {
            data[offset++] = unchecked((byte)(sbyte)values[i]);
        }

        // Charge derating OT params
        data[offset++] = (byte)values[63];
        for (int i = 64; i <= 66; i++)
        {
            data[offset++] = unchecked((byte)(sbyte)values[i]);
        }

        // Charge CVolt derating phase
        data[offset++] = (byte)values[67];

        // Charge CVolt derating params
        for (int i = 68; i <= 70; i++)
        {
            data[offset++] = unchecked((byte)(sbyte)values[i]);
        }

        // Discharge current limiter params
        WriteU32(data, ref offset, unchecked((uint)values[71]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[72]), endian);
        WriteU16(data, ref offset, unchecked((ushort)values[73]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[74]), endian);
        data[offset++] = (byte)values[75];

        // Discharge thermal limiter params
        WriteU16(data, ref offset, unchecked((ushort)values[76]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[77]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[78]), endian);
        WriteU16(data, ref offset, unchecked((ushort)values[79]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[80]), endian);
        data[offset++] = (byte)values[81];

        // Charge current limiter params
        WriteU16(data, ref offset, unchecked((ushort)values[82]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[83]), endian);
        WriteU16(data, ref offset, unchecked((ushort)values[84]), endian);
        WriteU32(data, ref offset, unchecked((uint)values[85]), endian);
        data[offset++] = (byte)values[86];

        // Charge curr profile params
        WriteU32(data, ref offset, unchecked((uint)values[87]), endian);
        data[offset++] = (byte)values[88];
        WriteU16(data, ref offset, unchecked((ushort)values[89]), endian);

        // Charge OT derating params — two UINT16s + 1 byte
        WriteU16(data, ref offset, unchecked((ushort)values[90]), endian);
        WriteU16(data, ref offset, unchecked((ushort)values[91]), endian);
        data[offset++] = (byte)values[92];

        // Cell OV protection params
        WriteU16(data, ref offset, unchecked((ushort)values[93]), endian);
        data[offset++] = (byte)values[94];

        // Cell UV protection params
        data[offset++] = (byte)values[95];
        data[offset++] = unchecked((byte)(sbyte)values[96]);

        // Charge UV protection params
        data[offset++] = (byte)values[97];

        // Charge OC protection params
        for (int i = 98; i <= 99; i++)
        {
            WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
        }

        // Discharge OC protection params
        WriteU32(data, ref offset, unchecked((uint)values[100]), endian);
        WriteU16(data, ref offset, unchecked((ushort)values[101]), endian);

        // Charge balancing params
        if (useV2Layout)
        {
            // Version 2: Extended balancing config
            WriteU32(data, ref offset, unchecked((uint)values[102]), endian);
            for (int i = 103; i <= 105; i++)
            {
                WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
            }
            data[offset++] = (byte)values[106];
        }
        else
        {
            // Version 1: Standard balancing config
            for (int i = 102; i <= 104; i++)
            {
                WriteU16(data, ref offset, unchecked((ushort)values[i]), endian);
            }
            data[offset++] = (byte)values[105];
        }

        if (offset != payloadSize)
        {
            throw new InvalidOperationException($"Encode offset mismatch: expected {payloadSize}, got {offset}");
        }

        return data;
    }

    /// <summary>Decodes v3 wire; rebuilds a v2 payload, decodes it into a 107-element array, then fills v3-only values.</summary>
    private void DecodeV3(
        ReadOnlySpan<byte> payload,
        int[] values,
        Endianness endian)
    {
        // v3 is v2 with 17 bytes inserted: 3 at offset 8, 2 at 15 and 12 at 37. The v2 pieces map
        // from v3 0–7, 11–14, 17–36 and 49–217 to v2 0–7, 8–11, 12–31 and 32–200.
        byte[] v2 = new byte[V2PayloadSize];
        payload.Slice(0, 8).CopyTo(v2.AsSpan(0, 8));
        payload.Slice(11, 4).CopyTo(v2.AsSpan(8, 4));
        payload.Slice(17, 20).CopyTo(v2.AsSpan(12, 20));
        payload.Slice(49).CopyTo(v2.AsSpan(32));
        // Byte 0 must read 2 so the nested Decode validates this as a 201-byte v2 blob. A 3 here
        // would fail the version check.
        v2[0] = (byte)V2ParameterVersion;

        // 107 = GetMinArraySize(2).
        var v2Values = new int[107];
        Decode(v2, v2Values, endian);

        // The nested decode reported version 2, so 3 is restored here.
        values[1] = V3ParameterVersion;
        for (int k = 2; k <= 8; k++)
        {
            values[k] = v2Values[k];
        }

        // The v3-only bytes at offsets 8–10 become values 9–11.
        values[9] = payload[8];
        values[10] = payload[9];
        values[11] = payload[10];
        // v2 values 9–11 move to v3 values 12–14.
        for (int i = 9; i <= 11; i++)
        {
            values[i + 3] = v2Values[i];
        }

        // The v3-only uint16 at offset 15 becomes value 15. v2 values 12–19 then follow as 16–23.
        int o = 15;
        values[15] = ReadU16(payload, ref o, endian);
        for (int i = 12; i <= 19; i++)
        {
            values[i + 4] = v2Values[i];
        }

        // The v3-only 12-byte block at offset 37 holds two uint16 and two uint32, stored as values
        // 24–27.
        o = 37;
        values[24] = ReadU16(payload, ref o, endian);
        values[25] = ReadU16(payload, ref o, endian);
        values[26] = unchecked((int)ReadU32(payload, ref o, endian));
        values[27] = unchecked((int)ReadU32(payload, ref o, endian));

        // The remaining v2 values 20–106 shift by 8 to 28–114, filling all 114 v3 parameters.
        for (int i = 20; i <= 106; i++)
        {
            values[i + 8] = v2Values[i];
        }
    }

    /// <summary>Encodes 115-element v3 to 218-byte v3 wire layout.</summary>
    private byte[] EncodeV3(int[] values, Endianness endian)
    {
        // 115 = GetMinArraySize(3).
        if (values.Length < 115)
        {
            throw new ArgumentException("Version 3 values array must have at least 115 elements", nameof(values));
        }

        int[] v2Values = new int[107];
        // Version 2 makes the nested Encode take the v2 path and emit 201 bytes instead of coming
        // back here.
        v2Values[1] = V2ParameterVersion;

        for (int k = 2; k <= 8; k++)
        {
            v2Values[k] = values[k];
        }

        for (int i = 9; i <= 11; i++)
        {
            v2Values[i] = values[i + 3];
        }

        for (int i = 12; i <= 19; i++)
        {
            v2Values[i] = values[i + 4];
        }

        for (int i = 20; i <= 106; i++)
        {
            v2Values[i] = values[i + 8];
        }

        byte[] v2 = Encode(v2Values, endian);
        byte[] v3 = new byte[V3PayloadSize];
        v2.AsSpan(0, 8).CopyTo(v3.AsSpan(0, 8));
        // Bytes 0–7 come from v2 with its version byte, which is overwritten with 3.
        v3[0] = (byte)V3ParameterVersion;

        // unchecked keeps only the low byte of each v3-only value.
        v3[8] = unchecked((byte)values[9]);
        v3[9] = unchecked((byte)values[10]);
        v3[10] = unchecked((byte)values[11]);
        v2.AsSpan(8, 4).CopyTo(v3.AsSpan(11, 4));

        int o = 15;
        WriteU16(v3, ref o, unchecked((ushort)values[15]), endian);
        v2.AsSpan(12, 20).CopyTo(v3.AsSpan(17, 20));

        o = 37;
        WriteU16(v3, ref o, unchecked((ushort)values[24]), endian);
        WriteU16(v3, ref o, unchecked((ushort)values[25]), endian);
        WriteU32(v3, ref o, unchecked((uint)values[26]), endian);
        WriteU32(v3, ref o, unchecked((uint)values[27]), endian);

        // v2 bytes 32–200 fill v3 49–217, ending exactly at 218.
        v2.AsSpan(32).CopyTo(v3.AsSpan(49));
        return v3;
    }

    /// <summary>Decodes v4 wire; strips the combo field, decodes a rebuilt v3 payload, then reads the v4-only block and inserts the combo value at index 49.</summary>
    private void DecodeV4(
        ReadOnlySpan<byte> payload,
        int[] values,
        Endianness endian)
    {
        // Extract combo field (v4 bytes 87-88)
        int comboOffset = 87;
        // The combo field sits where v3 value 49 starts (v3 byte 87). That is why its value
        // becomes index 49 below.
        int comboBlock = ReadU16(payload, ref comboOffset, endian);

        // Remove the combo field: 226 bytes remain.
        byte[] withoutCombo = new byte[V4PayloadSize - 2];
        payload.Slice(0, 87).CopyTo(withoutCombo.AsSpan());
        payload.Slice(89).CopyTo(withoutCombo.AsSpan(87));
        // From here on, payload is the 226-byte copy without the combo field, and all offsets
        // below refer to it.
        payload = withoutCombo;

        // Rebuild a v3 payload from the combo-free bytes.
        byte[] v3Bytes = new byte[V3PayloadSize];
        // After byte 183 the combo-free v4 layout differs from v3. v3 bytes 184–185 (v3 value 97)
        // are carried at 191–192, v3 186–192 at 184–190, and v3 193–217 at 201–225.
        payload.Slice(0, 184).CopyTo(v3Bytes.AsSpan());
        payload.Slice(191, 2).CopyTo(v3Bytes.AsSpan(184));
        payload.Slice(184, 7).CopyTo(v3Bytes.AsSpan(186));
        payload.Slice(V2PayloadSize).CopyTo(v3Bytes.AsSpan(193));

        v3Bytes[0] = (byte)V3ParameterVersion;
        var v3Values = new int[115];
        DecodeV3(v3Bytes, v3Values, endian);

        // Values 1–96 line up between v3 and combo-free v4. Index 1 is overwritten with 4 right
        // after.
        for (int i = 1; i <= 96; i++)
        {
            values[i] = v3Values[i];
        }

        values[1] = V4ParameterVersion;

        // v3 values 98–101 become v4 values 97–100.
        for (int i = 97; i <= 100; i++)
        {
            values[i] = v3Values[i + 1];
        }

        // v4-only block at bytes 191-200
        int o = 191;
        // This uint16 holds the same bytes that fed v3 value 97, now read at their v4 position.
        values[101] = ReadU16(payload, ref o, endian);
        for (int i = 102; i <= 104; i++)
        {
            values[i] = ReadU16(payload, ref o, endian);
        }
        values[105] = payload[o++];
        values[106] = payload[o++];

        // The block ends at 191 + 10 = 201, which is why V2PayloadSize serves as the end offset.
        if (o != V2PayloadSize)
        {
            throw new InvalidOperationException($"V4 precharge offset mismatch: {o}");
        }

        // v3 values 102–114 become 107–119, after the v4-only values 102–106.
        for (int i = 107; i <= 119; i++)
        {
            values[i] = v3Values[i - 5];
        }

        // Shift values up by one to make room for the combo value at index 49.
        for (int i = 120; i >= 50; i--)
        {
            values[i] = values[i - 1];
        }

        values[49] = comboBlock;
    }

    /// <summary>Encodes a 121-element v4 array (combo value at [49]) to 228-byte v4 wire.</summary>
    private byte[] EncodeV4(int[] values, Endianness endian)
    {
        // 121 = GetMinArraySize(4).
        if (values.Length < 121)
        {
            throw new ArgumentException("Version 4 values array must have at least 121 elements", nameof(values));
        }

        int comboBlock = values[49];

        // Remove the combo value from the array.
        int[] withoutCombo = new int[120];
        for (int i = 1; i <= 48; i++)
        {
            withoutCombo[i] = values[i];
        }

        for (int i = 49; i <= 119; i++)
        {
            withoutCombo[i] = values[i + 1];
        }

        // values now points to the local copy, so the caller's array is not changed.
        values = withoutCombo;

        var v3Values = new int[115];
        for (int i = 1; i <= 96; i++)
        {
            v3Values[i] = values[i];
        }

        v3Values[1] = V3ParameterVersion;
        // v3 value 97 comes from v4 value 101, the uint16 that v4 carries at byte 191.
        v3Values[97] = values[101];
        for (int i = 97; i <= 100; i++)
        {
            v3Values[i + 1] = values[i];
        }

        // v4 values 107–119 map back to v3 102–114. v3Values[0] stays unused.
        for (int i = 107; i <= 119; i++)
        {
            v3Values[i - 5] = values[i];
        }

        byte[] v3 = EncodeV3(v3Values, endian);

        // Combo-free v4 payload: 226 bytes
        byte[] v4 = new byte[V4PayloadSize - 2];
        // v3 bytes 184–185 are skipped here. The same value is written again at 191 from
        // values[101].
        v3.AsSpan(0, 184).CopyTo(v4.AsSpan());
        v4[0] = (byte)V4ParameterVersion;

        // v3 bytes 186–192 move down two, to 184–190.
        v3.AsSpan(186, 7).CopyTo(v4.AsSpan(184));

        // v4-only block at bytes 191-200
        int o = 191;
        // Four uint16 (values 101–104) and two bytes (values 105–106) fill bytes 191–200.
        for (int i = 101; i <= 104; i++)
        {
            WriteU16(v4, ref o, unchecked((ushort)values[i]), endian);
        }
        v4[o++] = unchecked((byte)values[105]);
        v4[o++] = unchecked((byte)values[106]);

        if (o != V2PayloadSize)
        {
            throw new InvalidOperationException($"V4 precharge offset mismatch: {o}");
        }

        // v3 bytes 193–217 fill 201–225, the end of the 226-byte buffer.
        v3.AsSpan(193).CopyTo(v4.AsSpan(o));

        // Insert combo field at offset 87.
        byte[] final = new byte[V4PayloadSize];
        v4.AsSpan(0, 87).CopyTo(final.AsSpan());
        int off = 87;
        WriteU16(final, ref off, unchecked((ushort)comboBlock), endian);
        v4.AsSpan(87).CopyTo(final.AsSpan(off));

        return final;
    }

    /// <summary>
    /// Any Endianness other than BigEndian reads little-endian. Bytes 0x12 0x34 give 0x1234
    /// big-endian and 0x3412 little-endian. Advances offset by 2.
    /// </summary>
    private static ushort ReadU16(ReadOnlySpan<byte> payload, ref int offset, Endianness endian)
    {
        ushort value = endian == Endianness.BigEndian
            ? (ushort)((payload[offset] << 8) | payload[offset + 1])
            : (ushort)(payload[offset] | (payload[offset + 1] << 8));
        offset += 2;
        return value;
    }

    /// <summary>
    /// Advances offset by 4. A top byte of 0x80 or more makes the shifted int negative, and the
    /// uint cast keeps the same bits.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> payload, ref int offset, Endianness endian)
    {
        uint value = endian == Endianness.BigEndian
            ? (uint)((payload[offset] << 24) | (payload[offset + 1] << 16) | (payload[offset + 2] << 8) | payload[offset + 3])
            : (uint)(payload[offset] | (payload[offset + 1] << 8) | (payload[offset + 2] << 16) | (payload[offset + 3] << 24));
        offset += 4;
        return value;
    }

    /// <summary>
    /// Mirrors ReadU16: any Endianness other than BigEndian writes the low byte first.
    /// </summary>
    private static void WriteU16(byte[] data, ref int offset, ushort value, Endianness endian)
    {
        if (endian == Endianness.BigEndian)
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
        if (endian == Endianness.BigEndian)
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
