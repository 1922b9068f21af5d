using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Tests.Uart;
using BMS.Desktop.UI.ViewModels;
using BMS.Desktop.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Uart.ScriptedSerialService;

namespace BMS.Desktop.Tests.ViewModels;

/// <summary>
/// One test per job a view model carries beyond a single core call, through the view models as
/// App.axaml.cs builds them, on the UI thread of the headless platform, with the BMS scripted on
/// the serial line.
/// </summary>
public sealed class ViewModelJobTests : IDisposable
{
    private readonly ScriptedSerialService _bms = new();
    private readonly ServiceProvider _app;

    public ViewModelJobTests() => _app = AppViewModels.Build(_bms);

    public void Dispose() => _app.Dispose();

    private T Get<T>() where T : notnull => _app.GetRequiredService<T>();

    private byte[] SentPayload(byte commandId) => PayloadOf(_bms.Sent.Last(f => f[1] == commandId));

    /// <summary>0x57 reply: pack, OV, UV, avg charge, avg discharge (mV), delta, INA gain and offset.</summary>
    private static byte[] Thresholds(float gain, float offset)
    {
        var payload = new byte[18];
        payload[0] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(1), 3650);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(3), 2800);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(5), 3400);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(7), 3200);
        payload[9] = 20;
        BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(10), gain);
        BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(14), offset);
        return Frame(0x57, payload);
    }

    [AvaloniaTheory]
    [InlineData(0, "Applied successfully. Wizard closed.")]
    [InlineData(1, "Apply failed: Write failed — device status 0x01")] // the captured points stay
    public async Task Calibration_wizard_fits_gain_and_offset_from_captured_points_and_writes_them(byte writeStatus, string outcome)
    {
        _bms.On(0x57, Thresholds(1.0f, 0f));
        _bms.On(0x55, StatusFrame(0x55, writeStatus));
        var telemetry = Get<TelemetryService>();
        var vm = Get<CalibrationViewModel>();

        vm.GetThresholdsCommand.Execute(null);
        await AppViewModels.Until(() => vm.ThresholdsStatus.StartsWith("Read OK"));
        vm.CurrentRangeStartA = 0;
        vm.CurrentRangeEndA = 10;
        vm.CurrentRangeStep = 5;
        vm.StartCalibrationWizardCommand.Execute(null);
        Assert.Equal(new[] { 0.0, -5.0, -10.0 }, vm.CalibrationPoints.Select(p => p.ReferenceCurrentA));

        // The pack reads 0.10, -4.80 and -9.70 A at the three reference loads, in tenths of an amp.
        foreach (var (point, raw) in vm.CalibrationPoints.Zip(new short[] { 1, -48, -97 }))
        {
            telemetry.InjectSnapshot(new DashboardSnapshotResponse { Current = raw, CurrentDivisor = 10 });
            Dispatcher.UIThread.RunJobs();
            vm.CapturePointCommand.Execute(point);
        }
        vm.CalculateGainOffsetCommand.Execute(null);

        // reference = captured × 5/4.9 − 0.10204 A, so gain 1.020408 and offset +102.04 mA.
        Assert.Equal(1.020408, vm.CalculatedGain);
        Assert.Equal(102.04, vm.CalculatedOffset);
        Assert.All(vm.CalibrationPoints, p => Assert.Equal(p.ReferenceCurrentA, p.CorrectedCurrentA!.Value, 3));

        vm.ApplyCalibrationCommand.Execute(null);
        await AppViewModels.Until(() => vm.CalibrationWizardStatus == outcome);
        Assert.All(vm.CalibrationPoints, p => Assert.True(p.IsCaptured));
        var written = SentPayload(0x55);
        Assert.Equal(3650, BinaryPrimitives.ReadUInt16BigEndian(written.AsSpan(1)));
        Assert.Equal(20, written[9]);
        Assert.Equal(1.020408f, BinaryPrimitives.ReadSingleBigEndian(written.AsSpan(10)));
        Assert.Equal(102.04f, BinaryPrimitives.ReadSingleBigEndian(written.AsSpan(14)));
    }

    /// <summary>The 77-byte standard history record (see HistoryRecordParser).</summary>
    internal static byte[] Record(DateTime utc, byte logType, byte eventType, ushort[] cells, short[] temps)
    {
        var r = new byte[77];
        BinaryPrimitives.WriteUInt32BigEndian(r, (uint)(new DateTimeOffset(utc).ToUnixTimeSeconds() + 19_800));
        r[4] = logType;
        r[5] = eventType;
        r[8] = 4;                                              // discharging
        r[9] = (byte)cells.Length;
        r[10] = (byte)temps.Length;
        r[11] = 80;
        r[12] = 99;
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(13), 5120);   // 51.20 V
        BinaryPrimitives.WriteInt16BigEndian(r.AsSpan(15), -1250);   // -12.50 A
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(21), 12);     // cycles
        r[25] = unchecked((byte)-5);                           // FET -5 °C
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(26), 0x0001); // warnings
        for (var i = 0; i < cells.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(32 + i * 2), cells[i]);
        for (var i = 0; i < temps.Length; i++)
            BinaryPrimitives.WriteInt16BigEndian(r.AsSpan(64 + i * 2), temps[i]);
        return r;
    }

    /// <summary>
    /// Scripts history info (Ongoing bytes, WI, RI) and serves each file index's bytes as one
    /// 0x61 chunk followed by EOF.
    /// </summary>
    internal static void ServeHistory(ScriptedSerialService bms, ushort ongoing, ushort wi, ushort ri, Dictionary<ushort, byte[]> files)
    {
        bms.On(0x60, Frame(0x60, 1, (byte)(ongoing >> 8), (byte)ongoing, (byte)(wi >> 8), (byte)wi, (byte)(ri >> 8), (byte)ri));
        var served = new HashSet<ushort>();
        bms.On(0x61, request =>
        {
            var file = BinaryPrimitives.ReadUInt16BigEndian(PayloadOf(request).AsSpan(1));
            var header = new byte[] { 1, (byte)(file >> 8), (byte)file };
            return new[] { served.Add(file) ? Frame(0x61, [.. header, 0, 0, .. files[file]]) : Frame(0x61, [.. header, 0xFF, 0xFF]) };
        });
    }

    [AvaloniaFact]
    public async Task History_download_fills_the_rows_newest_first_and_the_filters_narrow_them()
    {
        var t0 = new DateTime(2025, 3, 14, 9, 0, 0, DateTimeKind.Utc);
        var ram = Record(t0.AddHours(1), 0, 0, new ushort[] { 3300, 3310, 0xFFFF }, new short[] { 2510, short.MaxValue })
            .Concat(Record(t0.AddHours(1).AddMinutes(5), 1, 1, new ushort[] { 3300 }, new short[] { 2500 })).ToArray();
        var sector = Record(t0, 1, 0, new ushort[] { 3300 }, new short[] { 2500 }).Concat(Enumerable.Repeat((byte)0xFF, 77)).ToArray();
        ServeHistory(_bms, (ushort)ram.Length, 1, 0, new() { [0xFFFF] = ram, [0] = sector });
        var main = Get<MainViewModel>();
        var vm = (HistoryEventsViewModel)main.Tabs.Single(t => t.Title == "History & Events").ViewModel!;

        vm.ReadCommand.Execute(null);
        await AppViewModels.Until(() => vm.DownloadProgress == 100);

        Assert.Equal("Downloaded 3 records (History: 1, Events: 2)", vm.StatusMessage);
        Assert.Equal(new[] { t0.AddHours(1).AddMinutes(5), t0.AddHours(1), t0 }.Select(t => t.ToLocalTime()),
            vm.AllRows.Select(r => r.Timestamp));
        var row = vm.AllRows[1];
        Assert.Equal(("History", "INFO", "Discharging"), (row.LogTypeString, row.EventTypeString, row.BmsStateString));
        Assert.Equal((51.2, -12.5, -640.0, (short)-5, "0x0001"), (row.ScaledPackVoltage, row.PackCurrent, row.PackPower, row.FetTemperature, row.WarningState));
        Assert.Equal((3310.0, 2, 3300.0, 1, 10.0), (row.MaxVoltage, row.MaxVoltageCell, row.MinVoltage, row.MinVoltageCell, row.VoltageDifference));
        Assert.Equal(new[] { "3.300", "3.310", "N/A" }, row.CellVoltageDisplayValues);
        Assert.Equal(new[] { "25.1", "N/A" }, row.TemperatureDisplayValues);
        Assert.Equal((25.1, 25.1), (row.CellTempMin, row.CellTempMax));

        vm.FilterMode = "Events";
        Assert.Equal(new[] { t0.AddHours(1).AddMinutes(5), t0 }.Select(t => t.ToLocalTime()), vm.FilteredRows.Select(r => r.Timestamp));
        vm.SeverityFilterMode = "WARNING";
        Assert.Single(vm.FilteredRows);
        Assert.Equal("Showing 1 of 3 records", vm.RecordCountSummary);
        // The sector index walked was WI - 1 = 0, after the RAM file 0xFFFF.
        Assert.Equal(new ushort[] { 0xFFFF, 0xFFFF, 0, 0 },
            _bms.Sent.Where(f => f[1] == 0x61).Select(f => BinaryPrimitives.ReadUInt16BigEndian(PayloadOf(f).AsSpan(1))));
    }

    [AvaloniaFact]
    public async Task Parameters_new_cell_count_writes_the_auto_calculated_pack_limits()
    {
        _bms.On(0x28, StatusFrame(0x28, 0));
        Get<BmsCommunicationConfig>().ParameterProtocol = ParameterProtocol.Ev110;
        var vm = Get<ParametersViewModel>();
        var window = new Window();
        window.Show();
        vm.SetTopLevel(window);

        vm.SelectedParameter = vm.Parameters.Single(p => p.Index == 2);
        vm.EditValue = "24";
        vm.ApplyCommand.Execute(null);
        await AppViewModels.Until(() => window.OwnedWindows.Any(w => w is AutoCalculatedParametersDialog));
        var dialog = window.OwnedWindows.OfType<AutoCalculatedParametersDialog>().Single();
        var dialogVm = (AutoCalculatedParametersDialogViewModel)dialog.DataContext!;
        // Cell over-voltage alarm 3550 mV × 24 cells.
        Assert.Equal("85200", dialogVm.CalculatedParameters.Single(p => p.Index == 16).NewValue);

        dialogVm.WriteCommand.Execute(null);
        await AppViewModels.Until(() => window.OwnedWindows.Any(w => w is PowerResetDialog));
        window.OwnedWindows.OfType<PowerResetDialog>().Single().Close();
        await AppViewModels.Until(() => vm.StatusMessage.StartsWith("Successfully modified Battery Cell Number"));

        var written = new int[109];
        new Ev110ParameterWireCodec().Decode(SentPayload(0x28).AsSpan(1), written, Endianness.Big);
        Assert.Equal(24, written[2]);
        Assert.Equal(new[] { 85200, 84000, 72000, 74400 }, written[16..20]);    // alarms 16-19 from cells 12-15
        Assert.Equal((87600, 85200, 67200, 72000), (written[49], written[51], written[52], written[54]));
        Assert.False(vm.HasUnsavedChanges);
    }

    [AvaloniaFact]
    public async Task Realtime_rows_from_telemetry_are_exported_to_csv()
    {
        var path = Path.Combine(Path.GetTempPath(), $"realtime-{Guid.NewGuid():N}.csv");
        SaveDialog.AnswerWith(path);
        var telemetry = Get<TelemetryService>();
        var vm = Get<RealtimeViewModel>();
        var window = new Window();
        vm.SetTopLevel(window);
        foreach (var current in new short[] { -1000, 500 })
        {
            telemetry.InjectSnapshot(new DashboardSnapshotResponse
            {
                PackNumber = 1, EltelioProtocolVersion = 3, Current = current, PackVoltage = 5120, Soc = 80, Soh = 99,
                StoredCapacity = 10000, FullCapacity = 20000, CycleCount = 5, BmsState = 4,
                CellCount = 2, CellVoltages = new ushort[] { 3300, 3310 }, TemperatureSensorCount = 1, Temperatures = new short[] { 2537 }
            });
            Dispatcher.UIThread.RunJobs();
        }

        vm.ExportCommand.Execute(null);
        await AppViewModels.Until(() => vm.StatusMessage.StartsWith("Exported"));

        try
        {
            Assert.Equal($"Exported 2 rows to {Path.GetFileName(path)}", vm.StatusMessage);
            var lines = File.ReadAllLines(path).Where(l => !l.StartsWith('#')).Select(l => l.Split(',')).ToList();
            var header = lines[0].ToList();
            Assert.Equal(3, lines.Count);
            string Cell(int row, string column) => lines[row][header.IndexOf(column)];
            Assert.Equal(("3", "5.0", "-10.0"), (Cell(1, "XbbProtocolVersion"), Cell(1, "Current_A"), Cell(2, "Current_A")));
            Assert.Equal(("51.2", "100.0", "Discharging"), (Cell(2, "PackVoltage_V"), Cell(2, "StoredCapacity_Ah"), Cell(2, "BmsState")));
            Assert.Equal(("25.4", "3.300", "3.310", "0.01"), (Cell(2, "T1"), Cell(2, "Cell1_V"), Cell(2, "Cell2_V"), Cell(2, "VoltageDifference_V")));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [AvaloniaFact]
    public async Task System_rtc_sync_sends_the_pc_time_and_shows_the_time_read_back()
    {
        _bms.On(0x31, StatusFrame(0x31, 0));
        _bms.On(0x32, Frame(0x32, 1, 25, 3, 5, 14, 15, 9, 26));
        var vm = Get<SystemViewModel>();

        var before = DateTime.Now;
        vm.SyncRtcCommand.Execute(null);
        await AppViewModels.Until(() => vm.StatusMessage == "RTC time updated");

        // Pack, year - 2000, month, day of week, date, hour, minutes, seconds.
        var p = SentPayload(0x31);
        var sent = new DateTime(2000 + p[1], p[2], p[4], p[5], p[6], p[7]);
        Assert.InRange(sent, before.AddSeconds(-1), DateTime.Now);
        Assert.Equal((int)sent.DayOfWeek, p[3] % 7);
        Assert.Equal(("2025-03-14", "15:09:26"), (vm.RtcDateDisplay, vm.RtcDateTimeDisplay));
    }
}
