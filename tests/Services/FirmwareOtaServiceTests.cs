using System.Text;
using BMS.Desktop.Core.OTA;
using BMS.Desktop.Core.OTA.Models;
using BMS.Desktop.Tests.Uart;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Services.LoopbackHttpServer;
using static BMS.Desktop.Tests.Uart.ScriptedSerialService;

namespace BMS.Desktop.Tests.Services;

/// <summary>The OTA check and update as MainViewModel's connect flow runs them, against a loopback OTA server.</summary>
[Collection(HttpServerCollection.Name)]
public sealed class FirmwareOtaServiceTests : IDisposable
{
    /// <summary>
    /// The bytes run 0..255 and then 0..43, so blocks joined in the wrong order would fail the
    /// image comparison.
    /// </summary>
    private static readonly byte[] Image = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

    private readonly ScriptedSerialService _bms = new();
    private readonly LoopbackHttpServer _server;
    private readonly ServiceProvider _services;

    public FirmwareOtaServiceTests()
    {
        // Only exact request lines match. Any other path, query or device type gets 404.
        _server = new LoopbackHttpServer((request, _) => request switch
        {
            "GET /api/firmware/latest?currentVersion=1.3.0&deviceType=03" => Json(200, """{"version":"NO_UPDATE_NEEDED"}"""),
            "GET /api/firmware/latest?currentVersion=1.2.3&deviceType=03" =>
                Json(200, """{"version":"1.3.0","releaseNotes":"Fixes","downloadUrl":"/files/fw-1.3.0.bin"}"""),
            "GET /files/fw-1.3.0.bin" => (200, "application/octet-stream", Image),
            _ => Json(404, "{}")
        });
        // Set before the provider is built, so nothing resolves the OTA configuration before the
        // variable is in place.
        Environment.SetEnvironmentVariable("BMS_OTA_SERVER_URL", _server.BaseUrl);
        _services = AppHttpServices.Build(_bms);
    }

    public void Dispose()
    {
        _services.Dispose();
        _server.Dispose();
        Environment.SetEnvironmentVariable("BMS_OTA_SERVER_URL", null);
    }

    private FirmwareOtaService Ota => _services.GetRequiredService<FirmwareOtaService>();

    private static readonly FirmwareMetadataResponse Update = new() { Version = "1.3.0", DownloadUrl = "/files/fw-1.3.0.bin" };

    [Fact]
    public async Task Check_reports_no_update_needed_for_the_latest_and_metadata_for_an_older_version()
    {
        var upToDate = await Ota.CheckForUpdateAsync("1.3.0", "03");
        var older = await Ota.CheckForUpdateAsync("1.2.3", "03");
        // Device type 7F falls through to the 404 branch, which CheckForUpdateAsync reports as
        // null.
        var unknownType = await Ota.CheckForUpdateAsync("1.2.3", "7F");

        Assert.Equal("NO_UPDATE_NEEDED", upToDate!.Version);
        Assert.Equal(("1.3.0", "Fixes", "/files/fw-1.3.0.bin"), (older!.Version, older.ReleaseNotes, older.DownloadUrl));
        Assert.Null(unknownType);
    }

    [Fact]
    public async Task Update_downloads_the_image_and_flashes_it_over_the_uart_firmware_commands()
    {
        // Every firmware command is answered with status 0, so the run goes through to the end.
        foreach (byte command in new byte[] { 0x14, 0x11, 0x12, 0x13, 0x15 })
            _bms.On(command, StatusFrame(command, 0));
        var reports = new List<FirmwareFlashProgress>();

        var success = await Ota.ApplyUpdateAsync(Update, new SyncProgress(reports.Add), "1.2.3");

        Assert.True(success);
        // The command byte sits at index 1 of each frame. The expected order is 0x14, then 0x11,
        // then three 0x12 data blocks for 300 bytes, then 0x13 and 0x15.
        Assert.Equal(new byte[] { 0x14, 0x11, 0x12, 0x12, 0x12, 0x13, 0x15 }, _bms.Sent.Select(f => f[1]));
        Assert.Equal("1.3.0", Encoding.ASCII.GetString(PayloadOf(_bms.Sent[0])));
        // Size 300 = 0x0000012C as four big-endian bytes, then 0, 1.
        Assert.Equal(new byte[] { 0, 0, 0x01, 0x2C, 0, 1 }, PayloadOf(_bms.Sent[1])); // 300 bytes, file type 1
        // Each data block's payload begins with a 2-byte block index. The remainders, joined in
        // order, must give back the whole image.
        Assert.Equal(Image, _bms.Sent.Where(f => f[1] == 0x12).SelectMany(f => PayloadOf(f)[2..]));
        // Sent[4] is the third 0x12 frame, so its index is 0, 2.
        Assert.Equal(new byte[] { 0, 2 }, PayloadOf(_bms.Sent[4])[..2]); // third block has index 2
        Assert.Equal(100, reports[^1].ProgressPercent);
    }

    [Fact]
    public async Task Update_stops_at_a_refused_data_block_and_never_triggers_the_upgrade()
    {
        foreach (byte command in new byte[] { 0x14, 0x11, 0x13, 0x15 })
            _bms.On(command, StatusFrame(command, 0));
        // Status 0x02 on a data block makes ApplyUpdateAsync stop after that first block and
        // return false. The 0x13 and 0x15 handlers stay unused.
        _bms.On(0x12, StatusFrame(0x12, 0x02)); // device busy
        var reports = new List<FirmwareFlashProgress>();

        var success = await Ota.ApplyUpdateAsync(Update, new SyncProgress(reports.Add), "1.2.3");

        Assert.False(success);
        Assert.Equal(new byte[] { 0x14, 0x11, 0x12 }, _bms.Sent.Select(f => f[1]));
        Assert.Contains("Device busy", reports[^1].StatusMessage);
    }

    /// <summary>
    /// Reports inline on the caller's thread. Progress&lt;T&gt; would post each report elsewhere,
    /// and the list could still be short at the asserts.
    /// </summary>
    private sealed class SyncProgress(Action<FirmwareFlashProgress> report) : IProgress<FirmwareFlashProgress>
    {
        public void Report(FirmwareFlashProgress value) => report(value);
    }
}
