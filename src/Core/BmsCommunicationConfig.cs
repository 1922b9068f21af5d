/*
 * Holds the mutable state of one connected BMS: transport flag, detected board and protocols,
 * identity strings, and the firmware and hardware versions. The hardware and firmware versions can
 * only be changed through the setter methods. The flags IsHvPowerwallDevice, SupportsInverterTab
 * and UsesEvFactoryResetLevels are recomputed from the current properties on every read. The
 * static helpers form a chain that turns a "BMS-" device ID into a type code: ExtractDeviceTypeHex
 * validates the ID, ExtractDeviceTypeCode parses the hex, and IsEvBoardDeviceId and
 * DetectParameterProtocol classify the result.
 */
using System;
using System.Globalization;

namespace BMS.Desktop.Core
{
    /// <summary>
    /// Shared state of the connected BMS: transport, detected board and protocol, versions.
    /// DeviceId starts "BMS-" followed by the product type code as two hex digits ("BMS-03…").
    /// </summary>
    public class BmsCommunicationConfig
    {
        private const string DeviceIdPrefix = "BMS-";
        /// <summary>
        /// HV powerwall product type: an EV110 board with the V2 parameter layout.
        /// </summary>
        private const byte HvPowerwallTypeCode = 0x0B;

        public bool EnableVerboseLogging { get; set; }
        public int MaxFrameLogLength { get; set; } = 64;
        public bool IsCanTransport { get; set; }
        public BoardType BoardType { get; set; } = BoardType.Standard;
        public DebugInfoProtocol DebugInfoProtocol { get; set; } = DebugInfoProtocol.V51;
        public ParameterProtocol ParameterProtocol { get; set; } = ParameterProtocol.Standard;
        public byte? DeviceTypeCode { get; set; }
        public string? DeviceId { get; set; }
        public string? DeviceUuid { get; set; }
        public string? FirmwareVersionText { get; set; }
        public string? PackSerial { get; set; }
        public Version? FirmwareVersion { get; private set; }
        public byte? HardwareMajorVersion { get; private set; }
        public byte? HardwareMinorVersion { get; private set; }

        /// <summary>
        /// A null DeviceTypeCode gives false, and only code 0x0B gives true.
        /// </summary>
        public bool IsHvPowerwallDevice => DeviceTypeCode.HasValue && IsEv110V2TypeCode(DeviceTypeCode.Value);
        public bool SupportsInverterTab => BoardType != BoardType.EV;
        public bool UsesEvFactoryResetLevels => BoardType == BoardType.EV;

        public void SetHardwareVersion(byte major, byte minor)
        {
            HardwareMajorVersion = major;
            HardwareMinorVersion = minor;
        }

        /// <summary>
        /// Takes "major.minor"; anything else clears the hardware version.
        /// </summary>
        public void SetHardwareVersionFromString(string? version)
        {
            // Null becomes an empty string, which splits into a single part and so clears the
            // version. "1.2.3" sets 1.2 because extra parts are ignored, while "1" or "256.0"
            // clear it.
            var parts = (version ?? string.Empty).Split('.');
            if (parts.Length >= 2 && byte.TryParse(parts[0], out var major) && byte.TryParse(parts[1], out var minor))
                SetHardwareVersion(major, minor);
            else
                ClearHardwareVersion();
        }

        public void ClearHardwareVersion()
        {
            HardwareMajorVersion = null;
            HardwareMinorVersion = null;
        }

        public bool IsHardwareVersionAtLeast(int major, int minor)
        {
            // An unknown hardware version gives false for any threshold.
            if (HardwareMajorVersion is not { } hwMajor)
                return false;
            // A missing minor counts as 0. With hardware 2.1, the check against (1, 9) is true
            // because 2 > 1, and the check against (2, 2) is false.
            return hwMajor > major || (hwMajor == major && (HardwareMinorVersion ?? 0) >= minor);
        }

        public void SetFirmwareVersion(byte major, byte minor, byte? patch)
        {
            // A missing patch becomes 0, so firmware 3.4 is stored as 3.4.0.
            FirmwareVersion = new Version(major, minor, patch ?? 0);
        }

        public static bool IsEv110V2TypeCode(byte typeCode) => typeCode == HvPowerwallTypeCode;

        /// <summary>
        /// EV/ESS product types are 0x03 to 0x0A, plus the HV powerwall.
        /// </summary>
        public static bool IsEvBoardDeviceId(string? deviceId)
        {
            // "BMS-05…" gives 5 and "BMS-0B…" gives 11, so both return true. "BMS-02…" and any ID
            // that cannot be parsed return false.
            return ExtractDeviceTypeCode(deviceId) is { } code && (code is >= 0x03 and <= 0x0A || IsEv110V2TypeCode(code));
        }

        public static string? ExtractDeviceTypeHex(string? deviceId)
        {
            // The ID needs at least six characters and the prefix is matched case-insensitively,
            // so "bms-0a" is accepted.
            if (deviceId == null || deviceId.Length < DeviceIdPrefix.Length + 2 ||
                !deviceId.StartsWith(DeviceIdPrefix, StringComparison.OrdinalIgnoreCase))
                return null;
            // The two digits are upper-cased, so "bms-0a" returns "0A".
            var hex = deviceId.Substring(DeviceIdPrefix.Length, 2).ToUpperInvariant();
            return byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _) ? hex : null;
        }

        public static byte? ExtractDeviceTypeCode(string? deviceId)
        {
            // The hex was already validated by ExtractDeviceTypeHex, so byte.Parse here does not
            // fail.
            return ExtractDeviceTypeHex(deviceId) is { } hex ? byte.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : null;
        }

        public static ParameterProtocol DetectParameterProtocol(string? deviceId)
        {
            // A null or unrecognised ID falls back to Standard.
            return IsEvBoardDeviceId(deviceId) ? ParameterProtocol.Ev110 : ParameterProtocol.Standard;
        }

        /// <summary>
        /// The code is formatted as two uppercase hex digits, so 0x0B gives "BMS-0B", which
        /// ExtractDeviceTypeCode reads back as 0x0B.
        /// </summary>
        public static string ProductNameForTypeCode(byte typeCode) => $"{DeviceIdPrefix}{typeCode:X2}";
    }
}
