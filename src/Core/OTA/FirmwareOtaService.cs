using System.Net;
using System.Net.Http.Json;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.OTA.Models;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.OTA;

/// <summary>
/// Asks the OTA server for the latest firmware of a device type and flashes it over the UART
/// firmware commands (0x14 trigger, 0x11 start, 0x12 data, 0x13 stop, 0x15 upgrade), or over UDS
/// when the connection is CAN UDS.
/// </summary>
public class FirmwareOtaService
{
    // HTTP path, relative to OtaServerConfig.BaseUrl.
    private const string LatestFirmwarePath = "api/firmware/latest";

    /// <summary>Bytes of firmware carried by one 0x12 data frame.</summary>
    private const int ChunkSize = 128;

    private readonly HttpClient _httpClient;
    private readonly OtaServerConfig _config;
    private readonly BmsClient _bmsClient;
    private readonly ConnectionContext _connectionContext;
    private readonly CanUdsFirmwareUpgradeService _udsFirmware;
    private readonly ILogger<FirmwareOtaService> _logger;

    public FirmwareOtaService(HttpClient httpClient, OtaServerConfig config, BmsClient bmsClient,
        ConnectionContext connectionContext, CanUdsFirmwareUpgradeService udsFirmware, ILogger<FirmwareOtaService> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _connectionContext = connectionContext;
        _udsFirmware = udsFirmware;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns the server's metadata: a newer firmware, or Version "NO_UPDATE_NEEDED" when the
    /// device is up to date. Null when the server has no firmware for the device type (404).
    /// Network and server errors are thrown to the caller.
    /// </summary>
    public async Task<FirmwareMetadataResponse?> CheckForUpdateAsync(string? currentVersion, string? deviceTypeHex)
    {
        var query = $"{LatestFirmwarePath}?currentVersion={Uri.EscapeDataString(currentVersion ?? string.Empty)}" +
                    $"&deviceType={Uri.EscapeDataString(deviceTypeHex ?? string.Empty)}";
        _logger.LogInformation("OTA check: current={Version}, deviceType={DeviceType}", currentVersion, deviceTypeHex);

        using var response = await _httpClient.GetAsync(new Uri(new Uri(_config.BaseUrl), query));
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<FirmwareMetadataResponse>();
    }

    /// <summary>
    /// Downloads the firmware named by the metadata and flashes it. Failures are logged and
    /// reported through progress; the result is false then.
    /// </summary>
    public async Task<bool> ApplyUpdateAsync(FirmwareMetadataResponse metadata, IProgress<FirmwareFlashProgress> progress, string? currentVersion)
    {
        try
        {
            progress.Report(new FirmwareFlashProgress { ProgressPercent = 0, StatusMessage = "Downloading firmware..." });
            var image = await _httpClient.GetByteArrayAsync(new Uri(new Uri(_config.BaseUrl), metadata.DownloadUrl));
            _logger.LogInformation("OTA: downloaded firmware {Version} ({Bytes} bytes) to replace {Current}",
                metadata.Version, image.Length, currentVersion);
            if (_connectionContext.CurrentConnectionType == UI.ConnectionType.CanUds)
                return await FlashOverUdsAsync(image, progress);
            return await FlashAsync(image, metadata.Version, progress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OTA: firmware update to {Version} failed", metadata.Version);
            progress.Report(new FirmwareFlashProgress { ProgressPercent = 0, StatusMessage = $"Firmware update failed: {ex.Message}" });
            return false;
        }
    }

    /// <summary>
    /// Flashes an image over UART. The 0x14 trigger is sent only when the new version is known.
    /// Cancelling stops between data frames and throws OperationCanceledException.
    /// </summary>
    public async Task<bool> FlashAsync(byte[] image, string? version, IProgress<FirmwareFlashProgress> progress, CancellationToken ct)
    {
        if (version != null && !Check(await _bmsClient.TriggerFirmwareUpdateAsync(version), progress))
            return false;
        if (!Check(await _bmsClient.StartFirmwareDownloadAsync((uint)image.Length), progress))
            return false;

        var total = (image.Length + ChunkSize - 1) / ChunkSize;
        for (var i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            var offset = i * ChunkSize;
            var chunk = image.AsSpan(offset, Math.Min(ChunkSize, image.Length - offset)).ToArray();
            if (!Check(await _bmsClient.SendFirmwareChunkAsync((ushort)i, chunk), progress))
                return false;
            progress.Report(new FirmwareFlashProgress
            {
                ProgressPercent = 100.0 * (i + 1) / total,
                StatusMessage = $"Flashing firmware... {i + 1}/{total}"
            });
        }

        if (!Check(await _bmsClient.StopFirmwareDownloadAsync(), progress) ||
            !Check(await _bmsClient.TriggerFirmwareUpgradeAsync(), progress))
            return false;

        progress.Report(new FirmwareFlashProgress { ProgressPercent = 100, StatusMessage = "Firmware update complete - device rebooting" });
        return true;
    }

    /// <summary>Flashes an image through the UDS firmware upgrade, which reads it from a file.</summary>
    private async Task<bool> FlashOverUdsAsync(byte[] image, IProgress<FirmwareFlashProgress> progress)
    {
        var path = Path.GetTempFileName();
        void OnProgress(Can.Models.FirmwareUpgradeProgress p) =>
            progress.Report(new FirmwareFlashProgress { ProgressPercent = p.ProgressPercent, StatusMessage = p.StatusMessage });
        _udsFirmware.UpgradeProgressChanged += OnProgress;
        try
        {
            await File.WriteAllBytesAsync(path, image);
            return await _udsFirmware.StartUpgradeAsync(path);
        }
        finally
        {
            _udsFirmware.UpgradeProgressChanged -= OnProgress;
            File.Delete(path);
        }
    }

    private bool Check(FirmwareStatusResponse response, IProgress<FirmwareFlashProgress> progress)
    {
        if (response.IsSuccess)
            return true;
        _logger.LogWarning("Firmware command 0x{Command:X2} failed: {Message}", response.CommandId, response.StatusMessage);
        progress.Report(new FirmwareFlashProgress { ProgressPercent = 0, StatusMessage = $"Firmware update failed: {response.StatusMessage}" });
        return false;
    }
}
