/*
 * Checks how the UDS services fail. Each test swaps one service of the fake ECU for a negative
 * reply or for silence, then asserts on the error that comes out and on which requests were or
 * were not sent afterwards. The fake ECU field is initialised before the service provider, so its
 * port variable is set before anything connects. The last test checks the history ring indices and
 * record parsing directly.
 */
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Models;
using BMS.Desktop.Core.Can.Uds;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BMS.Desktop.Tests.Uds;

/// <summary>Negative responses (7F SID NRC), a silent ECU, and the history rules.</summary>
[Collection("PcanStandIn")]
public sealed class UdsErrorTests : IDisposable
{
    private readonly FakeEcu _ecu = new();
    /// <summary>
    /// The 300 ms request and response timeouts make the silent-ECU test fail quickly.
    /// </summary>
    private readonly ServiceProvider _services = UdsServices.Build(new UdsConfig { RequestTimeoutMs = 300, ResponseTimeoutMs = 300 });

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public void Dispose()
    {
        _services.Dispose();
        _ecu.Dispose();
    }

    /// <summary>
    /// Overrides a single service ID; every other request still gets the default answer.
    /// </summary>
    private void Answer(byte sid, Func<byte[], byte[]?> respond) => _ecu.Respond = q => q[0] == sid ? respond(q) : _ecu.DefaultResponse(q);

    [Fact]
    public async Task Refused_session_fails_the_connect_and_a_retry_asks_for_it_again()
    {
        // Only the extended session (sub-function 0x03) is refused, with NRC 0x12.
        Answer(0x10, q => q[1] == 0x03 ? new byte[] { 0x7F, 0x10, 0x12 } : _ecu.DefaultResponse(q));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Get<UdsClient>().InitializeAsync());
        Assert.Contains("diagnostic session 0x03", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<UdsClient>().InitializeAsync());
        // Two 1003 requests show that the retry sent the session request again rather than reusing
        // the failed result.
        Assert.Equal(2, _ecu.Requests.Count(r => r == "1003"));
    }

    [Fact]
    public async Task Refused_key_denies_access_and_nothing_protected_is_read()
    {
        // Seeds are still handed out, but every key is refused with NRC 0x35.
        Answer(0x27, q => q[1] % 2 == 1 ? _ecu.DefaultResponse(q) : new byte[] { 0x7F, 0x27, 0x35 });
        await Get<UdsClient>().InitializeAsync();

        Assert.False(await Get<UdsClient>().SecurityAccessProgrammingAsync());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Get<UdsParameterService>().ReadParametersAsync());
        // The NRC text is found on the inner exception, not the outer one.
        Assert.Contains("NRC=0x35", ex.InnerException!.Message);
        Assert.DoesNotContain(_ecu.Requests, r => r.StartsWith("22"));
    }

    [Fact]
    public async Task Negative_read_and_write_responses_surface_their_nrc()
    {
        // Every write is refused with NRC 0x22, while reads keep the default handler.
        Answer(0x2E, _ => new byte[] { 0x7F, 0x2E, 0x22 });
        await Get<UdsClient>().InitializeAsync();
        var system = Get<UdsSystemService>();

        // DID 0x4085 / 0xF198 unknown to the ECU: 7F 22 31
        var read = await Assert.ThrowsAsync<InvalidOperationException>(() => system.ReadRtcTimeAsync());
        // The read error quotes the raw negative reply bytes, whereas the write error below names
        // the NRC.
        Assert.Contains("7F 22 31", read.Message);
        // A device-ID read that fails yields "Unknown" instead of throwing.
        Assert.Equal("Unknown", await system.ReadDeviceIdAsync());
        var write = await Assert.ThrowsAsync<InvalidOperationException>(() => Get<UdsBmsControlService>().WriteBmsModeAsync(BmsMode.Drive));
        Assert.Contains("NRC=0x22", write.Message);
    }

    [Fact]
    public async Task Rejected_download_fails_the_flash_before_any_data_is_sent()
    {
        // Request-download (0x34) is refused with NRC 0x70.
        Answer(0x34, _ => new byte[] { 0x7F, 0x34, 0x70 });
        var path = Path.GetTempFileName();
        // Only the file's existence matters here, since the flash stops at the download request.
        File.WriteAllBytes(path, new byte[64]);
        var firmware = Get<CanUdsFirmwareUpgradeService>();
        FirmwareUpgradeProgress? last = null;
        // Keeps only the latest progress event, which carries the final outcome and message.
        firmware.UpgradeProgressChanged += p => last = p;

        try
        {
            Assert.False(await firmware.StartUpgradeAsync(path));
        }
        finally
        {
            File.Delete(path);
        }

        Assert.Equal(FwUpgradeOutcome.Failed, last!.Outcome);
        Assert.Contains("NRC=0x70", last.StatusMessage);
        Assert.DoesNotContain(_ecu.Requests, r => r.StartsWith("36"));
    }

    [Fact]
    public async Task Silent_ecu_times_out_and_a_silent_reset_counts_as_reboot()
    {
        // Reads (0x22) and resets (0x11) get no reply, while session and security requests still
        // work, so InitializeAsync succeeds.
        _ecu.Respond = q => q[0] == 0x22 || q[0] == 0x11 ? null : _ecu.DefaultResponse(q);
        var client = Get<UdsClient>();
        await client.InitializeAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReadDidAsync(0x4001));
        Assert.Contains("timeout", ex.Message);
        // A reset that gets no answer returns an empty result instead of throwing.
        Assert.Empty(await client.EcuResetAsync(0x01));
    }

    [Fact]
    public void History_sector_indices_wrap_the_ring_and_parsing_skips_erased_records()
    {
        var history = Get<UdsHistoryService>();
        // For the arguments 1 and 2046 the indices count down and wrap from 0 to 2047.
        Assert.Equal(new ushort[] { 0, 2047, 2046 }, history.NorSectorIndices(1, 2046));
        // Equal arguments give a committed count of zero.
        Assert.Equal(0, history.CommittedNorCount(5, 5));

        // A 4096-byte NOR sector: one record, then erased flash (0xFF) to the end.
        var sector = Enumerable.Repeat((byte)0xFF, 4096).ToArray();
        // The rest of the sector stays 0xFF, and parsing returns only this one record, with SOC
        // 50.
        UdsJobTests.HistoryRecord(5, 50).CopyTo(sector, 0);
        var rows = UdsHistoryRecordParser.ParseRecords(sector, NullLogger.Instance);
        Assert.Equal(50, Assert.Single(rows).Soc);
    }
}
