/*
 * Produces a new request frame array on each call and keeps no state. Each public builder picks a
 * command id and lays out its fields with the U16, U32 and F32 helpers, joined by Concat. It then
 * hands them either to BuildForPack, which prepends the pack byte, or straight to Build, which
 * adds the start byte, length, end marker and CRC. The firmware builders (0x11–0x15) go straight
 * to Build and carry no pack byte.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;

namespace BMS.Desktop.Core.Parsing
{
    /// <summary>
    /// Builds the request frames BmsClient sends: A5 cmd lenHi lenLo payload… B5 crc, with the
    /// CRC-8 over A5..B5. Payloads start with the pack number byte and lay fields out as
    /// FrameParser decodes the matching reply (big-endian).
    /// </summary>
    public static class FrameBuilder
    {
        private const byte StartByte = 0xA5;
        private const byte EndByte = 0xB5;

        /// <summary>
        /// The frame is the payload plus six bytes: start, command, a two-byte length, end marker
        /// and CRC. The length counts only the payload, and the cast keeps its low 16 bits. For
        /// example, payload 01 with command 0x20 gives A5 20 00 01 01 B5 crc, seven bytes.
        /// </summary>
        private static byte[] Build(byte commandId, params byte[] payload)
        {
            var frame = new byte[payload.Length + 6];
            frame[0] = StartByte;
            frame[1] = commandId;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), (ushort)payload.Length);
            payload.CopyTo(frame, 4);
            frame[^2] = EndByte;
            // The CRC covers every byte before the last one, so the end marker must already be in
            // place when it is computed.
            frame[^1] = Crc8.ComputeCrc(frame.AsSpan(0, frame.Length - 1));
            return frame;
        }

        /// <summary>
        /// The pack index is cast to a byte, so only its low 8 bits reach the wire: 0x0103 is sent
        /// as 03.
        /// </summary>
        private static byte[] BuildForPack(byte commandId, ushort packSubIndex, params byte[] fields)
        {
            var payload = new byte[fields.Length + 1];
            payload[0] = (byte)packSubIndex;
            fields.CopyTo(payload, 1);
            return Build(commandId, payload);
        }

        /// <summary>
        /// Big-endian: 0x1234 becomes 12 34.
        /// </summary>
        private static byte[] U16(ushort value)
        {
            var bytes = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
            return bytes;
        }

        /// <summary>
        /// Big-endian: 0x000003E8 (1000) becomes 00 00 03 E8.
        /// </summary>
        private static byte[] U32(uint value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            return bytes;
        }

        /// <summary>
        /// IEEE 754 single-precision in big-endian byte order: 1.0f becomes 3F 80 00 00.
        /// </summary>
        private static byte[] F32(float value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteSingleBigEndian(bytes, value);
            return bytes;
        }

        /// <summary>
        /// Joins the parts in the given order; an empty part adds nothing.
        /// </summary>
        private static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (var part in parts)
                all.AddRange(part);
            return all.ToArray();
        }

        /// <summary>Adds a 1-byte length prefix, as the 0x51 reply carries its strings.</summary>
        private static byte[] LengthPrefixed(byte[] value) => Concat(new[] { (byte)value.Length }, value);

        /// <summary>
        /// A request with only the pack byte has payload length 1, so the whole frame is seven
        /// bytes.
        /// </summary>
        public static byte[] BuildDashboardSnapshot(ushort packSubIndex) => BuildForPack(0x20, packSubIndex);

        /// <summary>Version text as ASCII.</summary>
        public static byte[] BuildFirmwareUpdateTrigger(string version) => Build(0x14, Encoding.ASCII.GetBytes(version ?? string.Empty));

        /// <summary>
        /// The six-byte payload is the file size as a u32, then the file type as a u16. A 1000-byte
        /// file of type 0 gives 00 00 03 E8 00 00.
        /// </summary>
        public static byte[] BuildFirmwareStartDownload(uint fileSize, ushort fileType) => Build(0x11, Concat(U32(fileSize), U16(fileType)));

        /// <summary>
        /// The chunk index comes first and no separate chunk length is sent. Only the frame's
        /// length field gives the chunk size: a 128-byte chunk makes that field 130.
        /// </summary>
        public static byte[] BuildFirmwareData(ushort index, byte[] chunk) => Build(0x12, Concat(U16(index), chunk));

        /// <summary>
        /// The file type is a big-endian u16 with no pack byte, the same two-byte layout as the
        /// 0x15 upgrade request.
        /// </summary>
        public static byte[] BuildFirmwareStopData(ushort fileType) => Build(0x13, U16(fileType));

        public static byte[] BuildFirmwareUpgrade(ushort fileType) => Build(0x15, U16(fileType));

        /// <summary>
        /// Read requests carry only the pack byte; the matching write builders append their fields
        /// after it.
        /// </summary>
        public static byte[] BuildReadParameters(ushort packSubIndex) => BuildForPack(0x29, packSubIndex);

        /// <summary>
        /// Pack byte, then the parameter block the config's codec encodes (the 0x29 reply layout).
        /// </summary>
        public static byte[] BuildWriteParameters(ushort packSubIndex, int[] parameterValues, BmsCommunicationConfig config)
        {
            // The codec is chosen from the config, so the size of the parameter block depends on
            // it; the values are always encoded big-endian here.
            var codec = ParameterWireCodecFactory.For(config);
            return BuildForPack(0x28, packSubIndex, codec.Encode(parameterValues, Endianness.Big));
        }

        public static byte[] BuildRestoreDefaults(ushort packSubIndex) => BuildForPack(0x30, packSubIndex);

        public static byte[] BuildReadInverterProtocol(ushort packSubIndex) => BuildForPack(0x22, packSubIndex);

        /// <summary>
        /// The five config bytes follow the pack byte in exactly this order, giving a six-byte
        /// payload.
        /// </summary>
        public static byte[] BuildWriteInverterProtocol(ushort packSubIndex, InverterProtocolConfig config) =>
            BuildForPack(0x21, packSubIndex,
                config.InterfaceSelection,
                config.CanProtocolId,
                config.CanProtocolVersion,
                config.Rs485ProtocolId,
                config.Rs485ProtocolVersion);

        public static byte[] BuildGetBoardConsumption(ushort packSubIndex) => BuildForPack(0x34, packSubIndex);

        /// <summary>
        /// Normal-mode current comes before sleep-mode current, each a big-endian u16 in mA: 250
        /// and 5 give 00 FA 00 05.
        /// </summary>
        public static byte[] BuildSetBoardConsumption(ushort packSubIndex, ushort normalModeConsumptionMa, ushort sleepModeConsumptionMa) =>
            BuildForPack(0x35, packSubIndex, Concat(U16(normalModeConsumptionMa), U16(sleepModeConsumptionMa)));

        public static byte[] BuildReadBalanceControl(ushort packSubIndex) => BuildForPack(0x26, packSubIndex);

        /// <summary>
        /// True is sent as 01 and false as 00, after the pack byte.
        /// </summary>
        public static byte[] BuildWriteBalanceControl(ushort packSubIndex, bool enabled) => BuildForPack(0x25, packSubIndex, (byte)(enabled ? 1 : 0));

        /// <summary>
        /// Start is sent as 01 and stop as 00.
        /// </summary>
        public static byte[] BuildBalanceStartStop(ushort packSubIndex, bool start) => BuildForPack(0x47, packSubIndex, (byte)(start ? 1 : 0));

        public static byte[] BuildGetPfFlags(ushort packSubIndex) => BuildForPack(0x46, packSubIndex);

        /// <summary>
        /// The 0x32 reply layout: year - 2000, month, day of week (0 = Sunday), date, hour, minutes,
        /// seconds.
        /// </summary>
        public static byte[] BuildSetRtc(ushort packSubIndex, DateTime dateTime) =>
            BuildForPack(0x31, packSubIndex,
                (byte)(dateTime.Year - 2000),
                (byte)dateTime.Month,
                (byte)dateTime.DayOfWeek,
                (byte)dateTime.Day,
                (byte)dateTime.Hour,
                (byte)dateTime.Minute,
                (byte)dateTime.Second);

        /// <summary>
        /// Only the pack byte; the reply uses the layout BuildSetRtc writes.
        /// </summary>
        public static byte[] BuildGetRtc(ushort packSubIndex) => BuildForPack(0x32, packSubIndex);

        public static byte[] BuildReadManufacturerInfo(ushort packSubIndex) => BuildForPack(0x27, packSubIndex);

        public static byte[] BuildReadInverterInputRegisters(ushort packSubIndex) => BuildForPack(0x71, packSubIndex);

        /// <summary>
        /// The raw command bytes follow the pack byte unchanged; an empty array sends the pack byte
        /// alone.
        /// </summary>
        public static byte[] BuildInverterRawCommand(ushort packSubIndex, byte[] rawCommand) => BuildForPack(0x81, packSubIndex, rawCommand);

        /// <summary>
        /// The 0x51 reply layout without its status byte: UUID length and bytes, then endpoint,
        /// device id and access key as length-prefixed UTF-8.
        /// </summary>
        public static byte[] BuildSetProductionInfo(ushort packSubIndex, byte[] uuidBytes, string endpoint, string deviceId, string accessKey) =>
            BuildForPack(0x50, packSubIndex, Concat(
                LengthPrefixed(uuidBytes),
                LengthPrefixed(Encoding.UTF8.GetBytes(endpoint)),
                LengthPrefixed(Encoding.UTF8.GetBytes(deviceId)),
                LengthPrefixed(Encoding.UTF8.GetBytes(accessKey))));

        public static byte[] BuildGetUuid(ushort packSubIndex) => BuildForPack(0x51, packSubIndex);

        public static byte[] BuildDebugInfo(ushort packSubIndex) => BuildForPack(0x54, packSubIndex);

        public static byte[] BuildReadHistoryInfo(ushort packSubIndex) => BuildForPack(0x60, packSubIndex);

        /// <summary>The 0x61 reply header: file index, then the chunk control word.</summary>
        public static byte[] BuildReadHistoryData(ushort packSubIndex, ushort fileIndex, ushort chunkControl) =>
            BuildForPack(0x61, packSubIndex, Concat(U16(fileIndex), U16(chunkControl)));

        public static byte[] BuildGetSocLimits(ushort packSubIndex) => BuildForPack(0x40, packSubIndex);

        /// <summary>
        /// The bottom limit precedes the top limit; the values are not checked against each other
        /// here.
        /// </summary>
        public static byte[] BuildSetSocLimits(ushort packSubIndex, byte bottomSocLimit, byte topSocLimit) =>
            BuildForPack(0x41, packSubIndex, bottomSocLimit, topSocLimit);

        public static byte[] BuildGetSocCalibration(ushort packSubIndex) => BuildForPack(0x42, packSubIndex);

        /// <summary>
        /// A single bitmask byte follows the pack byte.
        /// </summary>
        public static byte[] BuildSetSocCalibration(ushort packSubIndex, byte calibrationBitmask) =>
            BuildForPack(0x43, packSubIndex, calibrationBitmask);

        public static byte[] BuildGetCalibrationThresholds(ushort packSubIndex) => BuildForPack(0x57, packSubIndex);

        /// <summary>The 18-byte 0x57 reply layout.</summary>
        public static byte[] BuildSetCalibrationThresholds(
            ushort packSubIndex,
            ushort cellOvervoltage,
            ushort cellUndervoltage,
            ushort avgVoltageCharge,
            ushort avgVoltageDischarge,
            byte deltaVoltageCharge,
            float inaGain,
            float inaOffset) =>
            BuildForPack(0x55, packSubIndex, Concat(
                U16(cellOvervoltage),
                U16(cellUndervoltage),
                U16(avgVoltageCharge),
                U16(avgVoltageDischarge),
                new[] { deltaVoltageCharge },
                F32(inaGain),
                F32(inaOffset)));

        /// <summary>The mode byte alone: the command names no pack.</summary>
        public static byte[] BuildBmsOperatingMode(byte mode) => Build(0x34, mode);

        /// <summary>
        /// The average, maximum and minimum SOC follow the pack byte in that order.
        /// </summary>
        public static byte[] BuildForceTrueSoc(ushort packSubIndex, byte trueAvgSoc, byte trueMaxSoc, byte trueMinSoc) =>
            BuildForPack(0x59, packSubIndex, trueAvgSoc, trueMaxSoc, trueMinSoc);

        /// <summary>
        /// The reset mode is one byte after the pack byte, passed through as given.
        /// </summary>
        public static byte[] BuildFactoryReset(ushort packSubIndex, byte resetMode) => BuildForPack(0x58, packSubIndex, resetMode);

        public static byte[] BuildGetProvisioningInfo(ushort packSubIndex) => BuildForPack(0x52, packSubIndex);

        /// <summary>
        /// License type and expiry as in the 0x52 reply, then the 16-byte key and the feature mask.
        /// </summary>
        public static byte[] BuildActivateProvisioning(ushort packSubIndex, byte licenseType, uint expiryTime, byte[] activationKey, uint featureMask) =>
            BuildForPack(0x53, packSubIndex, Concat(new[] { licenseType }, U32(expiryTime), activationKey, U32(featureMask)));
    }
}
