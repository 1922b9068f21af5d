/*
 * Drives each UART request of the BMS client through a scripted serial device and checks both the
 * bytes sent and the values parsed from the scripted replies. The scripted device answers each
 * command byte with the frame or handler registered through On, and records every outgoing frame
 * in Sent, in the order sent. The tests resolve real services from the container built over that
 * device, so requests go through the same parser and builder wiring. Several tests read Sent by
 * index, which relies on the order in which their client calls were awaited.
 */
using System.Text;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;
using BMS.Desktop.Core.Provisioning;
using BMS.Desktop.Core.Provisioning.Models;
using BMS.Desktop.Core.Services;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Uart.ScriptedSerialService;

namespace BMS.Desktop.Tests.Uart;

/// <summary>One test per UART job, through BmsClient, FrameParser and FrameBuilder as App joins them.</summary>
public sealed class UartJobTests : IDisposable
{
    /// <summary>
    /// Fake serial port shared by every service in the container; tests script its replies and
    /// inspect the frames it received.
    /// </summary>
    private readonly ScriptedSerialService _bms = new();
    private readonly ServiceProvider _services;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh device and container
    /// with no replies or sent frames left over.
    /// </summary>
    public UartJobTests() => _services = UartServices.Build(_bms);

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();
    private BmsClient Client => Get<BmsClient>();

    /// <summary>
    /// Disposing the provider also disposes any disposable singletons it created for this test.
    /// </summary>
    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Pads the text with spaces to 16 characters, which gives the fixed-width ASCII fields the
    /// manufacturer reply expects when the text is 16 characters or shorter.
    /// </summary>
    private static byte[] Ascii16(string text) => Encoding.ASCII.GetBytes(text.PadRight(16));

    [Fact]
    public async Task Dashboard_snapshot_is_polled_and_delivered_by_telemetry()
    {
        _bms.On(0x20, Frame(0x20,
            1,                      // pack
            2, 0x0C, 0xE4, 0x0C, 0xEE, // 2 cells: 3300, 3310 mV
            1, 0x00, 0x19,          // 1 temperature: 25
            0xFF, 0x6A,             // current -150
            0x00, 0x00, 0x19, 0xD2, // pack voltage 6610
            0x00, 0x64, 0x00, 0xC8, 0x00, 0x0A, // stored, full, cycles
            80, 99,                 // SOC, SOH
            0x01, 0x00,             // balancing: cell 1
            0, 0, 0, 0, 0, 0,       // warnings, protections
            0, 0, 0, 0,             // info, errors
            2,                      // BMS state
            0, 0));                 // system error
        // The snapshot arrives through the SnapshotReceived event, so a TaskCompletionSource turns
        // the first event into an awaitable result, and TrySetResult ignores any later polls.
        var telemetry = Get<TelemetryService>();
        var received = new TaskCompletionSource<DashboardSnapshotResponse?>();
        telemetry.SnapshotReceived += s => received.TrySetResult(s);

        telemetry.Start(TimeSpan.FromMilliseconds(50));
        var snapshot = await received.Task.WaitAsync(TimeSpan.FromSeconds(3));
        telemetry.Stop();

        // The first poll must be exactly these bytes followed by their CRC8. The parsed values
        // imply scaling: current 0xFF6A is -150 as a signed big-endian value, and -1.5 A means
        // hundredths of an amp; pack voltage 0x19D2 is 6610, which is read as 66.1 V.
        Assert.Equal(FrameWithCrc(0xA5, 0x20, 0x00, 0x01, 0x01, 0xB5), _bms.Sent[0]);
        Assert.NotNull(snapshot);
        Assert.Equal(new ushort[] { 3300, 3310 }, snapshot!.CellVoltages);
        Assert.Equal(new short[] { 25 }, snapshot.Temperatures);
        Assert.Equal(-1.5, snapshot.CurrentA);
        Assert.Equal(66.1, snapshot.PackVoltageV, 3);
        Assert.Equal(80, snapshot.Soc);
        // Balancing bytes 0x01, 0x00 mark only cell 1, so the list holds just that cell number.
        Assert.Equal(new List<int> { 1 }, snapshot.BalancingCells);
        Assert.Equal((byte?)2, snapshot.BmsState);
    }

    [Fact]
    public async Task A_DaYa_snapshot_with_the_permanent_fault_bit_is_published_only_with_its_PF_flags()
    {
        // Selecting the DaYa board makes telemetry treat protection bits as permanent faults and
        // ask command 0x46 for their flags before it publishes.
        Get<BmsCommunicationConfig>().BoardType = BoardType.DaYaV1;
        _bms.On(0x20, Frame(0x20,
            1, 1, 0x0C, 0xE4, 1, 0x00, 0x19, 0xFF, 0x6A, 0x00, 0x00, 0x19, 0xD2,
            0x00, 0x64, 0x00, 0xC8, 0x00, 0x0A, 80, 99, 0x00, 0x00,
            0, 0, 0, 0x40, 0, 0,    // warnings; protections bit 22
            0, 0, 0, 0, 2, 0, 0));
        var telemetry = Get<TelemetryService>();
        DashboardSnapshotResponse? publishedDuringPfFetch = null;
        // This handler runs while the 0x46 request is being served, so it records what
        // LatestSnapshot held at that moment.
        _bms.On(0x46, _ =>
        {
            publishedDuringPfFetch = telemetry.LatestSnapshot;
            return new[] { Frame(0x46, 1, 0x01, 0x00, 0x00) };
        });
        var received = new TaskCompletionSource<DashboardSnapshotResponse?>();
        telemetry.SnapshotReceived += s => received.TrySetResult(s);

        // A one-minute interval leaves room for only the first poll during the three-second wait.
        telemetry.Start(TimeSpan.FromMinutes(1));
        var snapshot = await received.Task.WaitAsync(TimeSpan.FromSeconds(3));
        telemetry.Stop();

        // Null here shows the snapshot was not published before its permanent-fault flags were
        // fetched, and Assert.Same then shows the published snapshot is also the stored one.
        Assert.Null(publishedDuringPfFetch);
        Assert.Contains("Short-circuit protection fault", snapshot!.ActivePermanentFaults);
        Assert.Same(snapshot, telemetry.LatestSnapshot);
    }

    private static byte[] FrameWithCrc(params byte[] bytes) => [.. bytes, Crc8.ComputeCrc(bytes)];

    [Fact]
    public async Task Parameters_are_read_and_written_in_the_codec_layout()
    {
        // The expected values come from the codec's own decode of the encoded block rather than
        // from values, so the comparison uses what the wire layout can carry.
        var codec = new StandardParameterWireCodec();
        var values = new int[121];
        values[1] = 4; // parameter version 4
        for (int i = 2; i < values.Length; i++)
            values[i] = i % 7;
        var block = codec.Encode(values, Endianness.Big);
        var expected = new int[121];
        codec.Decode(block, expected, Endianness.Big);
        _bms.On(0x29, Frame(0x29, [1, .. block]));
        _bms.On(0x28, StatusFrame(0x28, 0));

        var read = await Client.ReadParametersAsync(1);
        var write = await Client.WriteParametersAsync(1, read.ParameterValues);

        Assert.Equal(expected, read.ParameterValues);
        Assert.True(write.IsSuccess);
        // Sent[0] is the read request, so Sent[1] is the write; its payload starts with the pack
        // byte, and the rest must decode to the same parameters.
        var sent = PayloadOf(_bms.Sent[1]);
        Assert.Equal(1, sent[0]);
        var written = new int[121];
        codec.Decode(sent.AsSpan(1), written, Endianness.Big);
        Assert.Equal(expected, written);
    }

    [Fact]
    public async Task Rtc_is_set_and_read_back()
    {
        _bms.On(0x31, StatusFrame(0x31, 0));
        // The scripted reply uses the layout that the client sends with the RTC set command, and
        // the read-back check below leaves out the day-of-week byte.
        _bms.On(0x32, Frame(0x32, 1, 25, 3, 5, 14, 15, 9, 26));

        var set = await Client.SetRtcTimeAsync(1, new DateTime(2025, 3, 14, 15, 9, 26));
        var get = await Client.GetRtcTimeAsync(1);

        Assert.True(set.IsSuccess);
        // Year - 2000, month, day of week (Friday = 5), date, hour, minutes, seconds.
        Assert.Equal(new byte[] { 1, 25, 3, 5, 14, 15, 9, 26 }, PayloadOf(_bms.Sent[0]));
        Assert.Equal((25, 3, 14, 15, 9, 26), (get.Year, get.Month, get.Date, get.Hour, get.Minutes, get.Seconds));
    }

    [Fact]
    public async Task History_info_and_a_file_chunk_are_downloaded()
    {
        // After the pack byte come three big-endian 16-bit values, Ongoing 1, WI 5 and RI 2.
        _bms.On(0x60, Frame(0x60, 1, 0x00, 0x01, 0x00, 0x05, 0x00, 0x02));
        int chunkRequests = 0;
        // The first chunk request gets three data bytes for file 7, and every later request gets
        // the 0xFFFF end marker, which ends the download.
        _bms.On(0x61, req => new[]
        {
            chunkRequests++ == 0
                ? Frame(0x61, 1, 0x00, 0x07, 0x00, 0x00, 0x10, 0x20, 0x30)
                : Frame(0x61, 1, 0x00, 0x07, 0xFF, 0xFF) // EOF
        });

        var info = await Client.GetHistoryInfoAsync(1);
        var file = await Get<HistoryChunkDownloader>().DownloadFileIndexAsync(1, 7, TimeSpan.FromSeconds(1));

        Assert.Equal((1, 5, 2), (info.Ongoing, info.WI, info.RI));
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, file.Data);
        Assert.Empty(file.FailedChunks);
        // Pack, file index 7, chunk control NEXT (0xFFFF).
        Assert.Equal(new byte[] { 1, 0x00, 0x07, 0xFF, 0xFF }, PayloadOf(_bms.Sent[1]));
    }

    [Fact]
    public async Task Debug_info_is_read_in_the_V51_layout()
    {
        // Layout traced: pack 1, a task count of 2, two big-endian durations, two error counters,
        // then a count of 1 and one UART fail counter of 7.
        _bms.On(0x54, Frame(0x54, 1, 2, 0x00, 0x10, 0x00, 0x20, 0x00, 0x01, 0x00, 0x02, 1, 0x00, 0x07));

        var debug = await Client.GetDebugInfoAsync(1);

        Assert.Equal(new ushort[] { 0x10, 0x20 }, debug.TaskDurations);
        Assert.Equal(new ushort[] { 1, 2 }, debug.TaskErrorCounters);
        Assert.Equal(new ushort[] { 7 }, debug.UartFailCounters);
    }

    [Fact]
    public async Task Uuid_and_production_info_written_are_read_back()
    {
        byte[] stored = Array.Empty<byte>();
        // The write handler keeps the payload it received, so the read below can only succeed if
        // the client's write and read layouts agree.
        _bms.On(0x50, req => { stored = PayloadOf(req); return new[] { StatusFrame(0x50, 0) }; });
        // The 0x51 reply is the stored record with a status byte after the pack byte.
        _bms.On(0x51, req => new[] { Frame(0x51, [stored[0], 0, .. stored[1..]]) });
        var uuid = Enumerable.Range(0x10, 16).Select(b => (byte)b).ToArray();

        var set = await Client.SetProductionInfoAsync(1, uuid, "mqtt://127.0.0.1", "BMS-03-0042", "key");
        var get = await Client.GetUuidAsync(1);

        Assert.True(set.IsSuccess);
        Assert.True(get.IsSuccess);
        // The 16 bytes 0x10 through 0x1F are formatted in their stored order as uppercase hex in
        // 8-4-4-4-12 groups.
        Assert.Equal("10111213-1415-1617-1819-1A1B1C1D1E1F", get.Uuid);
        Assert.Equal(("mqtt://127.0.0.1", "BMS-03-0042", "key"), (get.Endpoint, get.DeviceId, get.AccessKey));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    public async Task Provisioning_status_reads_the_device_flag(byte provisioningStatus, bool provisioned)
    {
        // Only the third payload byte changes between the two cases, so the result depends on that
        // flag alone.
        _bms.On(0x52, Frame(0x52, 1, 0, provisioningStatus, 2, 0, 0, 0, 0, 0, 0, 0, 0));

        Assert.Equal(provisioned, await Get<BmsProvisioningCommands>().CheckProvisioningStatusAsync(1));
    }

    [Fact]
    public async Task Provisioning_activation_sends_licence_key_and_mask()
    {
        var key = Enumerable.Range(1, 16).Select(b => (byte)b).ToArray();
        _bms.On(0x53, Frame(0x53, 1, 0, 0, 1));
        var payload = new ProvisioningPayload
        {
            ActivationKey = Convert.ToBase64String(key),
            LicenseType = "2",
            ExpiryTime = 0x12345678,
            FeatureMask = -1
        };

        var activated = await Get<BmsProvisioningCommands>().SendProvisioningPayloadAsync(payload, 1);

        Assert.True(activated);
        // Expected payload: pack 1, licence type 2, the expiry as big-endian bytes, the 16 key
        // bytes decoded from Base64, then a feature mask of -1 as four 0xFF bytes.
        Assert.Equal([1, 2, 0x12, 0x34, 0x56, 0x78, .. key, 0xFF, 0xFF, 0xFF, 0xFF], PayloadOf(_bms.Sent[0]));
    }

    [Fact]
    public async Task Manufacturer_info_gives_versions_serial_and_battery_type()
    {
        // Fields after the pack byte: two padded names, hardware 3.1, firmware 1.2.3, the battery
        // type byte, two more padded strings, then two trailing bytes.
        _bms.On(0x27, Frame(0x27, [1, .. Ascii16("SampleMfr"), .. Ascii16("Energy"),
            3, 1, 1, 2, 3, (byte)BatteryType.NMC, .. Ascii16("Pack A"), .. Ascii16("PS-0001"), 0x00, 0x02]));

        var info = await Client.ReadManufacturerInfoAsync(1);

        Assert.Equal("1.2.3", info.FormatFirmwareVersion());
        Assert.Equal((3, 1), (info.HardwareMajorVersion, info.HardwareMinorVersion));
        // The serial is padded with spaces on the wire, so this match shows the parser strips that
        // padding.
        Assert.Equal("PS-0001", info.PackSerial);
        Assert.Equal(BatteryType.NMC, info.BatteryType);
    }

    [Fact]
    public async Task Board_consumption_is_read_on_a_standard_board()
    {
        // BoardType is left at its default here; 0x012C gives 300 mA normal consumption and 0x0032
        // gives 50 mA sleep.
        _bms.On(0x34, Frame(0x34, 1, 0x01, 0x2C, 0x00, 0x32, 0, 0, 0, 0));

        var consumption = await Client.GetBoardConsumptionAsync(1);

        Assert.Equal((300, 50), ((int)consumption.NormalModeConsumptionMa, (int)consumption.SleepModeConsumptionMa));
    }
}
