using BMS.Desktop.Core.Can.Models;

namespace BMS.Desktop.Core.Can;

/// <summary>Firmware upgrade over raw CAN (0x700/0x701, status on 0x702).</summary>
public interface IFirmwareUpgradeService
{
    bool IsUpgrading { get; }

    event Action<FirmwareUpgradeProgress>? UpgradeProgressChanged;

    Task<bool> StartUpgradeAsync(string filePath, CancellationToken ct = default);
    Task AbortUpgradeAsync();
}
