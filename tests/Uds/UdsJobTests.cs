/*
 * Runs one success-path test per UDS job against the fake ECU with default timeouts. Each test
 * preloads DIDs or upload files on the fake, drives a service resolved from the shared container,
 * and checks both the parsed result and the exact request hex the fake logged. Most tests first
 * call ConnectAsync, whose session request is why several sequence assertions skip the first
 * logged entry. HistoryRecord builds raw history records, which UdsErrorTests uses too.
 */
using System.Text;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Models;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BMS.Desktop.Tests.Uds;

/// <summary>One test per UDS job, each against the fake ECU on the PCAN stand-in's loopback line.</summary>
[Collection("PcanStandIn")]
public sealed class UdsJobTests : IDisposable
{
    private readonly FakeEcu _ecu = new();
    private readonly ServiceProvider _services = UdsServices.Build(new UdsConfig());

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private Task ConnectAsync() => Get<UdsClient>().InitializeAsync();

    public void Dispose()
    {
        _services.Dispose();
        _ecu.Dispose();
    }

    [Fact]
    public async Task Connect_enters_extended_session_and_unlocks_programming_security()
    {
        await ConnectAsync();
        Assert.True(await Get<UdsClient>().SecurityAccessProgrammingAsync());

        // The full exchange: the session request, a seed request for level 1, and then the key for
        // level 2 computed from the fake's fixed seed.
        Assert.Equal(new[] { "1003", "2701", "2702" + Convert.ToHexString(UdsClient.ComputeSecurityKey(new byte[] { 0x12, 0x34, 0x56, 0x78 }, 2)) }, _ecu.Requests);
        Assert.True(_ecu.Unlocked);
    }

    [Fact]
    public async Task Device_id_and_system_info_are_read_from_their_dids()
    {
        // The two trailing NULs must be gone from the device ID that comes back.
        _ecu[0xF198] = Encoding.ASCII.GetBytes("EV110-0042\0\0");
        _ecu[0xF187] = Encoding.ASCII.GetBytes("SampleMfr ");
        // {2, 0, 15} reads back as "2.0.15", {1, 10} as "1.10", and {0x01, 0x02} as the big-endian
        // value 258.
        _ecu[0xF189] = new byte[] { 2, 0, 15 };
        _ecu[0xF18C] = Encoding.ASCII.GetBytes("SN123");
        _ecu[0xF192] = new byte[] { 1, 10 };
        _ecu[0xF197] = Encoding.ASCII.GetBytes("ACME");
        _ecu[0x4086] = new byte[] { 1 };
        _ecu[0x4087] = Encoding.ASCII.GetBytes("PACK-A");
        _ecu[0x4088] = new byte[] { 0x01, 0x02 };
        await ConnectAsync();
        var system = Get<UdsSystemService>();

        Assert.Equal("EV110-0042", await system.ReadDeviceIdAsync());
        var info = await system.ReadSystemInfoAsync();
        Assert.Equal(("SampleMfr", "2.0.15", "SN123", "1.10", "ACME", "EV110-0042", (byte?)1, "PACK-A", (ushort)258),
            (info.ManufacturerName, info.FwVersion, info.PackSerial, info.HwVersion, info.CompanyInfo, info.DeviceId, info.BatteryTypeCode, info.PackName, info.PackVersion));
    }

    [Fact]
    public async Task Telemetry_poll_turns_dids_into_a_dashboard_snapshot()
    {
        _ecu[0x4001] = new byte[] { 181 };          // 90.5 % in half steps
        _ecu[0x4002] = new byte[] { 196 };
        _ecu[0x4003] = new byte[] { 0x0F, 0xA0 };   // 400.0 V
        _ecu[0x4004] = new byte[] { 0xFF, 0xF6 };   // -1.0 A
        _ecu[0x4062] = new byte[] { 2 };
        // The single set bit in each of 0x4083 and 0x4084 must map to exactly one active error and
        // one active warning.
        _ecu[0x4083] = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0x01 };
        _ecu[0x4084] = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0x02 };
        // 0x2710 = 10000 and 0x4E20 = 20000 are the stored and full capacity asserted below.
        _ecu[0x4052] = new byte[] { 0x27, 0x10 };
        _ecu[0x4053] = new byte[] { 0x4E, 0x20 };
        // Two cells, 0x0CE4 = 3300 mV and 0x0CE5 = 3301 mV.
        _ecu[0x4030] = new byte[] { 0x0C, 0xE4, 0x0C, 0xE5 };
        // These bytes must read back as 2500 and 2600 in Temperatures.
        _ecu[0x4031] = new byte[] { 65, 66 };
        _ecu[0x4032] = new byte[] { 60 };
        _ecu[0x4033] = new byte[] { 55 };
        _ecu[0x4034] = new byte[] { 1, 0x02 };
        var telemetry = Get<CanUdsTelemetryService>();
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // telemetry event handler.
        var first = new TaskCompletionSource<DashboardSnapshotResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        telemetry.OnDashboardUpdated += s => first.TrySetResult(s);

        await telemetry.StartAsync();
        var snapshot = await first.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await telemetry.StopAsync();

        // SOC 181 half steps is 90.5, cut to 90 by the int cast, and 196 gives 98; 0x0FA0 = 4000
        // (400.0 V) is stored as 40000, and 0xFFF6 = -10 (-1.0 A) as -100.
        Assert.Equal((90, 98, 40000u, (short)-100, (byte?)2, (ushort)10000, (ushort)20000),
            ((int)snapshot.Soc, (int)snapshot.Soh, snapshot.PackVoltage, snapshot.Current, snapshot.BmsState, snapshot.StoredCapacity, snapshot.FullCapacity));
        Assert.Equal(new ushort[] { 3300, 3301 }, snapshot.CellVoltages);
        Assert.Equal(new short[] { 2500, 2600 }, snapshot.Temperatures);
        Assert.Equal(new[] { "PACK_OVER_VOLTAGE_ERR" }, snapshot.ActiveErrors);
        Assert.Equal(new[] { "PACK_UNDER_VOLTAGE_WARN" }, snapshot.ActiveWarnings);
        Assert.Equal(new[] { 2 }, snapshot.BalancingCells);
        // The poll reads 0x4001–0x4004 and 0x4062 in a single multi-DID request.
        Assert.Contains("2240014002400340044062", _ecu.Requests);
    }

    private static byte[] ParameterBlob(byte seed)
    {
        // Byte 0 holds the layout version, and the other bytes follow (i * seed) % 100, so
        // different seeds give different blobs; seed 7 puts 7, 14 and 21 in bytes 1–3.
        var blob = new byte[197];   // standard layout version 1
        blob[0] = 1;
        for (int i = 1; i < blob.Length; i++) blob[i] = (byte)((i * seed) % 100);
        return blob;
    }

    [Fact]
    public async Task Parameters_are_read_written_and_restored_through_the_snapshot_did()
    {
        var stored = ParameterBlob(7);
        var defaults = ParameterBlob(3);
        _ecu[0x010F] = stored;
        _ecu.Respond = q =>
        {
            // A write to DID 0x010E replaces the stored snapshot with the defaults blob before the
            // normal reply goes back.
            if (q[0] == 0x2E && q[1] == 0x01 && q[2] == 0x0E) _ecu[0x010F] = defaults;   // restore-defaults trigger
            return _ecu.DefaultResponse(q);
        };
        await ConnectAsync();
        var parameters = Get<UdsParameterService>();

        var values = await parameters.ReadParametersAsync();
        Assert.Equal(1, values[1]);
        // Cleared so that the next assertion shows the write sent the whole snapshot back.
        _ecu[0x010F] = new byte[197];
        await parameters.WriteParametersAsync(values);
        Assert.Equal(stored, _ecu[0x010F]);

        var restored = await parameters.RestoreDefaultsAsync();
        // Serialising the restored parameters has to reproduce the defaults blob byte for byte.
        Assert.Equal(defaults, UdsParameterParser.SerializeParameterSnapshot(restored, Get<BMS.Desktop.Core.BmsCommunicationConfig>()));
        Assert.Contains("2703", _ecu.Requests);
    }

    [Fact]
    public async Task Bms_mode_is_written_after_calibration_security_access()
    {
        await ConnectAsync();

        await Get<UdsBmsControlService>().WriteBmsModeAsync(BmsMode.Charge);

        Assert.Equal(new[] { (byte)BmsMode.Charge }, _ecu[UdsBmsControlService.DidBmsModeControl]);
        // Skip(1) passes over the session request, and only the first four hex digits are
        // compared, so the key bytes after 2704 are not checked.
        Assert.Equal(new[] { "2703", "2704" }, _ecu.Requests.Skip(1).Take(2).Select(r => r[..4]));
        Assert.True(_ecu.Unlocked);
    }

    [Fact]
    public async Task Soc_calibration_status_and_limits_round_trip()
    {
        await ConnectAsync();
        var calibration = Get<UdsCalibrationService>();

        await calibration.WriteSocCalibrationStatusAsync(0x05);
        await calibration.WriteSocLimitsAsync(10f, 90f);

        // The limits are stored as two big-endian IEEE-754 floats: 10f is 41 20 00 00 and 90f is
        // 42 B4 00 00.
        Assert.Equal(new byte[] { 0x41, 0x20, 0, 0, 0x42, 0xB4, 0, 0 }, _ecu[0x4080]);
        Assert.Equal(0x05, await calibration.ReadSocCalibrationStatusAsync());
        Assert.Equal((10f, 90f), await calibration.ReadSocLimitsAsync());
    }

    [Fact]
    public async Task Rtc_is_read_and_written()
    {
        // The bytes are in the order of the write below (year, month, weekday, day, hours,
        // minutes, seconds); the weekday is not asserted.
        _ecu[0x4085] = new byte[] { 24, 5, 3, 15, 10, 20, 30 };
        await ConnectAsync();
        var system = Get<UdsSystemService>();

        var rtc = await system.ReadRtcTimeAsync();
        Assert.Equal((24, 5, 15, 10, 20, 30), ((int)rtc.Year, (int)rtc.Month, (int)rtc.Day, (int)rtc.Hours, (int)rtc.Minutes, (int)rtc.Seconds));

        await system.WriteRtcTimeAsync(new UdsRtcTime { Year = 25, Month = 1, Weekday = 0, Day = 2, Hours = 3, Minutes = 4, Seconds = 5 });
        Assert.Equal(new byte[] { 25, 1, 0, 2, 3, 4, 5 }, _ecu[0x4085]);
        Assert.True(_ecu.Unlocked);
    }

    /// <summary>A 200-byte UDS history record with the given time, SOC and two cells.</summary>
    internal static byte[] HistoryRecord(byte minute, byte soc, byte logType = 0)
    {
        // Bytes 0–6 follow the RTC order, so minute 31 becomes 2024-06-09 12:31:00. Byte 7 is the
        // log type, bytes 9–10 the event info 7, byte 14 the SOC, bytes 16–17 0x0FA0 (400.0 V) and
        // bytes 18–19 0xFF9C (-100, read as -10.0 A).
        var r = new byte[UdsHistoryRecordParser.RecordSize];
        new byte[] { 24, 6, 1, 9, 12, minute, 0, logType, 1, 0, 7, 2, 2, 1, soc, 99, 0x0F, 0xA0, 0xFF, 0x9C }.CopyTo(r, 0);
        new byte[] { 0x0C, 0xE4, 0x0C, 0xD0, 65 }.CopyTo(r, 45);    // cells 3300, 3280 mV; 25 °C
        r[44] = 0x02;                                               // balancing cell 2
        return r;
    }

    [Fact]
    public async Task History_info_is_read_and_the_ram_file_uploaded_and_parsed()
    {
        // Pack number 2, then 0x0190 = 400 ongoing, 0x0003 for WI and 0x0001 for RI, all
        // big-endian.
        _ecu[0x408D] = new byte[] { 2, 0x01, 0x90, 0x00, 0x03, 0x00, 0x01 };
        // The two records make 400 bytes, queued as four blocks of 128, 128, 128 and 16; the fifth
        // transfer below gets an empty block before the exit request.
        _ecu.UploadFiles[0xFFFF] = HistoryRecord(30, 80).Concat(HistoryRecord(31, 79, logType: 1)).ToArray();
        await ConnectAsync();
        var history = Get<UdsHistoryService>();

        var info = await history.ReadHistoryInfoAsync();
        var ram = await history.UploadFileIndexAsync(0xFFFF, _ => { });
        var rows = UdsHistoryRecordParser.ParseRecords(ram.ToArray(), NullLogger.Instance);

        Assert.Equal((2, 400, 3, 1), ((int)info.PackNumber, (int)info.Ongoing, (int)info.WI, (int)info.RI));
        Assert.Equal(new ushort[] { 2, 1 }, history.NorSectorIndices(info.WI, info.RI));
        // Skip(2) passes the session and history-info reads; after them come the upload request,
        // five transfers and the exit.
        Assert.Equal(new[] { "350022FFFFFFFF", "3601", "3602", "3603", "3604", "3605", "37" }, _ecu.Requests.Skip(2));
        Assert.Equal(2, rows.Count);
        var row = rows[1];
        Assert.Equal((new DateTime(2024, 6, 9, 12, 31, 0), (byte)1, (byte)1, (ushort)7, (byte)79), (row.Timestamp, row.LogType, row.EventType, row.EventInfo, row.Soc));
        // PackPower of -4000 is 400.0 V times -10.0 A.
        Assert.Equal((400.0, -10.0, -4000.0), (row.ScaledPackVoltage, row.PackCurrent, row.PackPower));
        // The difference of 20 mV is the maximum cell 3300 minus the minimum 3280.
        Assert.Equal((3300.0, 1, 3280.0, 2, 20.0), (row.MaxVoltage, row.MaxVoltageCell, row.MinVoltage, row.MinVoltageCell, row.VoltageDifference));
        Assert.Equal((25.0, "C2"), (row.CellTempMax, row.BalancingState));
    }

    [Theory]
    [InlineData(300)]
    [InlineData(257 * 128)] // the block counter wraps from 255 to 0
    public async Task Firmware_flash_runs_every_step_and_completes(int size)
    {
        // The bytes count up modulo 256, so a block sent out of order would change the downloaded
        // image.
        var image = Enumerable.Range(0, size).Select(i => (byte)i).ToArray();
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, image);
        var firmware = Get<CanUdsFirmwareUpgradeService>();
        var progress = new List<FirmwareUpgradeProgress>();
        firmware.UpgradeProgressChanged += progress.Add;

        try
        {
            Assert.True(await firmware.StartUpgradeAsync(path));
        }
        finally
        {
            File.Delete(path);
        }

        Assert.Equal(image, _ecu.Downloaded);
        // Counters start at 1 and are cast to byte, so 257 blocks run 1…255, then 0, then 1.
        var blocks = Enumerable.Range(1, (size + 127) / 128).Select(i => $"36{(byte)i:X2}");
        // Security and transfer requests are cut to four hex digits, which drops keys and
        // payloads; the download request carries the image size as eight hex digits.
        Assert.Equal((string[])["1003", "1002", "2701", "2702", "3101FF00", $"34004400590000{size:X8}", .. blocks, "37", "3101FF01", "1101"],
            _ecu.Requests.Select(r => r.StartsWith("27") || r.StartsWith("36") ? r[..4] : r));
        Assert.Equal(FwUpgradeOutcome.Complete, progress.Last().Outcome);
    }
}
