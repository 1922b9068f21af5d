using BMS.Desktop.Core;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a manufacturer info response (0x27)
/// Contains BMS hardware and firmware version information plus battery metadata
/// Frame size: 72 or 73 bytes (65/66 ASCII data + 7 length)
/// </summary>
public class ManufacturerInfoResponse : IParsedFrame
{
    /// <summary>
    /// The two accepted payload sizes differ by exactly one byte. Any other length matches neither
    /// layout.
    /// </summary>
    public const int PayloadLengthV1 = 72;
    public const int PayloadLengthV2 = 73;

    /// <summary>
    /// Command ID for manufacturer info
    /// </summary>
    public byte CommandId => 0x27; // 39

    /// <summary>
    /// Pack number indicating which battery pack this is
    /// Valid range: 0-7
    /// </summary>
    public byte PackNumber { get; set; }

    /// <summary>
    /// Hardware major version
    /// Encodes the HW rev for the module, under Master Control, Sec Control or Cell Comm 
    /// Probably equivalent to V in "V 1.2"
    /// </summary>
    public byte HardwareMajorVersion { get; set; }

    /// <summary>
    /// Hardware minor version
    /// Encodes the HW rev for the module, under Master Control, Sec Control or Cell Comm  
    /// Probably equivalent to 2 in "V 1.2"
    /// </summary>
    public byte HardwareMinorVersion { get; set; }

    /// <summary>
    /// BMS firmware major version number
    /// Probably equivalent to 1 in "v 1.2"
    /// </summary>
    public byte FirmwareMajorVersion { get; set; }

    /// <summary>
    /// BMS firmware minor version number
    /// Probably equivalent to 2 in "v 1.2"
    /// </summary>
    public byte FirmwareMinorVersion { get; set; }

    /// <summary>
    /// Firmware patch version, such as 3 in "v1.2.3"
    /// Present only in the v2 (73 byte) payload.
    /// 
    /// NOTE: Frame "69472301010301000100" from live USB log is 72 bytes but contains
    /// patch version 0x00 in the last byte, hence we have to support handling some
    /// 72 byte payloads as having a patch version.
    /// </summary>
    public byte? FirmwarePatchVersion { get; set; }

    /// <summary>
    /// Firmware manufacturer name from ASCII bytes
    /// </summary>
    public string ManufacturerName { get; set; } = string.Empty;

    /// <summary>
    /// ASCII company info
    /// </summary>
    public string CompanyInfo { get; set; } = string.Empty;

    /// <summary>
    /// ASCII field to show the battery on the UI
    /// </summary>
    public string PackName { get; set; } = string.Empty;

    /// <summary>
    /// Pack serial number as ASCII
    /// E.g. "R000000002" or "02"
    /// </summary>
    public string PackSerial { get; set; } = string.Empty;

    /// <summary>
    /// Battery attached to BMS.
    /// v1 payload has no type byte → Ev (legacy default).
    /// v2 payload has explicit byte → parsed from file.
    /// </summary>
    public BatteryType BatteryType { get; set; }
    
    /// <summary>
    /// Has no doc of its own and is not part of ToString.
    /// </summary>
    public ushort PackVersion { get; set; }

    /// <summary>
    /// Formats the hardware version as a string (e.g., "1.0")
    /// </summary>
    public string FormatHardwareVersion()
    {
        // No zero padding, so major 1 with minor 10 prints "1.10", distinct from "1.1".
        return $"{HardwareMajorVersion}.{HardwareMinorVersion}";
    }

    /// <summary>
    /// Formats the firmware version as a string (e.g., "1.2" or "1.2.3")
    /// </summary>
    public string FormatFirmwareVersion()
    {
        // Presence decides, not value, so a patch byte of 0 still prints three parts, e.g.
        // "1.2.0".
        if (HasFirmwarePatch)
        {
            // The null-forgiving operator is backed by the HasValue check inside HasFirmwarePatch.
            return $"{FirmwareMajorVersion}.{FirmwareMinorVersion}.{FirmwarePatchVersion!.Value}";
        }

        return $"{FirmwareMajorVersion}.{FirmwareMinorVersion}";
    }

    /// <summary>
    /// Gets whether this firmware has a patch version
    /// </summary>
    public bool HasFirmwarePatch => FirmwarePatchVersion.HasValue;

    /// <summary>
    /// CompanyInfo, PackName and PackVersion are not printed. Firmware is formatted through
    /// FormatFirmwareVersion, so the patch appears only when one is set.
    /// </summary>
    public override string ToString()
    {
        return $"ManufacturerInfoResponse [Pack: {PackNumber}, Manufacturer: {ManufacturerName}, " +
               $"HW: {HardwareMajorVersion}.{HardwareMinorVersion}, FW: {FormatFirmwareVersion()}, " +
               $"Battery: {BatteryType}, Serial: {PackSerial}]";
    }
}
