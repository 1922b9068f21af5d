/*
 * Holds the device identifier and firmware version reported over CAN; each setter updates a shared
 * timestamp under a lock.
 */
namespace BMS.Desktop.Core.Can.State;

public sealed class CanDeviceInfoStore
{
    private readonly object _lock = new();

    public string DeviceUuid { get; private set; } = "";
    public string FirmwareVersion { get; private set; } = "";
    public DateTime LastUpdated { get; private set; }

    public void ApplyDeviceUuid(string uuid)
    {
        lock (_lock)
        {
            // A null uuid is stored as an empty string, so DeviceUuid is never null.
            DeviceUuid = uuid ?? "";
            LastUpdated = DateTime.UtcNow;
        }
    }

    public void ApplyFirmwareVersion(byte major, byte minor)
    {
        lock (_lock)
        {
            // Formatted as plain decimals, so major 2 and minor 15 give "2.15".
            FirmwareVersion = $"{major}.{minor}";
            LastUpdated = DateTime.UtcNow;
        }
    }
}
