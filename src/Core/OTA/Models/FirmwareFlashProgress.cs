/*
 * One progress report from a firmware flash: percent done and status text.
 */
namespace BMS.Desktop.Core.OTA.Models;

public class FirmwareFlashProgress
{
    public double ProgressPercent { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}
