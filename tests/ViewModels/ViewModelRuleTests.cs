using Avalonia.Headless.XUnit;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Core.Parsing.ParameterWireCodec;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Tests.Uart;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Uart.ScriptedSerialService;
using static BMS.Desktop.Tests.ViewModels.ViewModelJobTests;

namespace BMS.Desktop.Tests.ViewModels;

/// <summary>The view models' own rules and branches around those jobs.</summary>
public sealed class ViewModelRuleTests : IDisposable
{
    /// <summary>
    /// Each test gets a new instance of this class, so the scripted port and the service provider
    /// start fresh every time.
    /// </summary>
    private readonly ScriptedSerialService _bms = new();
    private readonly ServiceProvider _app;

    public ViewModelRuleTests() => _app = AppViewModels.Build(_bms);

    public void Dispose() => _app.Dispose();

    private T Get<T>() where T : notnull => _app.GetRequiredService<T>();

    private HistoryEventsViewModel History =>
        (HistoryEventsViewModel)Get<MainViewModel>().Tabs.Single(t => t.Title == "History & Events").ViewModel!;

    private static readonly DateTime T0 = new(2025, 3, 14, 9, 0, 0, DateTimeKind.Utc);

    [AvaloniaFact]
    public void Rtc_sync_is_refused_while_disconnected_and_nothing_is_sent()
    {
        // A reply is scripted so that an empty Sent list shows the command was refused, not sent
        // and left unanswered.
        _bms.On(0x31, StatusFrame(0x31, 0));
        _bms.IsConnected = false;
        var vm = Get<SystemViewModel>();

        vm.SyncRtcCommand.Execute(null);

        Assert.Equal("Not connected - please connect to BMS first", vm.StatusMessage);
        Assert.Empty(_bms.Sent);
    }

    [AvaloniaFact]
    public async Task A_severity_filter_that_matches_no_record_leaves_the_grid_empty()
    {
        // RAM only (WI == RI): one history record, severity INFO.
        var ram = Record(T0, 0, 0, new ushort[] { 3300 }, new short[] { 2500 });
        ServeHistory(_bms, (ushort)ram.Length, 5, 5, new() { [0xFFFF] = ram });
        var vm = History;
        vm.ReadCommand.Execute(null);
        await AppViewModels.Until(() => vm.DownloadProgress == 100);

        // The only record is INFO, so this filter matches nothing.
        vm.SeverityFilterMode = "ERROR";

        Assert.Empty(vm.FilteredRows);
        // The filter narrows only FilteredRows; AllRows still holds the downloaded record.
        Assert.Single(vm.AllRows);
        Assert.Equal("Showing 0 of 1 records", vm.RecordCountSummary);
    }

    [AvaloniaFact]
    public async Task On_an_EV_board_history_records_carry_as_many_cells_and_sensors_as_they_count()
    {
        // EV record: the 32-byte header of the standard record, then 20 cells and 3 sensors.
        var header = Record(T0, 1, 2, Array.Empty<ushort>(), Array.Empty<short>())[..32];
        // Bytes 9 and 10 of the header give the cell and sensor counts that size the rest of the
        // record.
        header[9] = 20;
        header[10] = 3;
        // Values are appended big-endian: BitConverter gives host order, little-endian here, and
        // Reverse flips it. One record is 32 + 20×2 + 3×2 = 78 bytes.
        var record = header
            .Concat(Enumerable.Range(0, 20).SelectMany(i => BitConverter.GetBytes((ushort)(3300 + i)).Reverse()))
            .Concat(new short[] { 2500, 2600, -100 }.SelectMany(t => BitConverter.GetBytes(t).Reverse()))
            .ToArray();
        // Two copies of the record, then 0xFF filler that must yield no row.
        var ram = record.Concat(record).Concat(Enumerable.Repeat((byte)0xFF, 40)).ToArray();
        ServeHistory(_bms, (ushort)ram.Length, 0, 0, new() { [0xFFFF] = ram });
        Get<BmsCommunicationConfig>().BoardType = BoardType.EV;
        var vm = History;

        vm.ReadCommand.Execute(null);
        await AppViewModels.Until(() => vm.DownloadProgress == 100);

        Assert.Equal(2, vm.AllRows.Count);
        var row = vm.AllRows[0];
        Assert.Equal("ERROR", row.EventTypeString);
        Assert.Equal(20, row.CellVoltages.Count);
        // Cells read 3300 to 3319, so the highest is 3319 on cell 20, counting from 1, and the
        // spread is 3319 - 3300 = 19.
        Assert.Equal((3319.0, 20, 19.0), (row.MaxVoltage, row.MaxVoltageCell, row.VoltageDifference));
        // Temperatures are in hundredths: 2500, 2600 and -100 give 25, 26 and -1.
        Assert.Equal((-1.0, 26.0), (row.CellTempMin, row.CellTempMax));
    }

    [AvaloniaFact]
    public void Picking_a_port_re_checks_connect_in_the_main_and_provisioning_windows()
    {
        _bms.IsConnected = false;
        var main = Get<MainViewModel>();
        var shell = Get<UuidProvisioningShellViewModel>();
        // Start from an empty port so the assignments below are real changes that raise
        // notifications.
        main.SelectedPort = shell.SelectedPort = "";
        var rechecked = new List<object?>();
        main.ConnectCommand.CanExecuteChanged += (sender, _) => rechecked.Add(sender);
        shell.ConnectCommand.CanExecuteChanged += (sender, _) => rechecked.Add(sender);

        main.SelectedPort = "/dev/ttyUSB0";
        shell.SelectedPort = "/dev/ttyUSB0";

        // Each window's Connect is rechecked exactly once, main first, and neither window's port
        // rechecks the other's command.
        Assert.Equal(new[] { main.ConnectCommand, shell.ConnectCommand }, rechecked);
        Assert.True(main.ConnectCommand.CanExecute(null) && shell.ConnectCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task A_manual_parameter_read_counts_as_the_initial_read_so_coming_back_to_the_tab_keeps_edits()
    {
        var values = new int[121];
        values[1] = 4; // parameter version 4
        _bms.On(0x29, Frame(0x29, [1, .. new StandardParameterWireCodec().Encode(values, Endianness.Big)]));
        var vm = Get<ParametersViewModel>();
        vm.ReadCommand.Execute(null);
        await AppViewModels.Until(() => vm.StatusMessage.StartsWith("Successfully read"));

        // Activating the tab must not send a second 0x29 read; the delay gives such a read time to
        // appear before counting.
        vm.OnTabActivated();
        await Task.Delay(200);

        Assert.Single(_bms.Sent, f => f[1] == 0x29);
    }

    [AvaloniaFact]
    public async Task On_a_standard_board_with_new_enough_firmware_the_inverter_tab_reads_the_protocol_for_live_polling()
    {
        var config = Get<BmsCommunicationConfig>();
        config.SetHardwareVersion(3, 0);
        config.SetFirmwareVersion(1, 1, 0);
        var telemetry = Get<TelemetryService>();
        var vm = Get<InverterViewModel>();
        telemetry.Start(TimeSpan.FromMinutes(1));
        vm.OnConnectionStateChanged(AppConnectionState.Connected(BmsConnectionTransport.Uart));

        await AppViewModels.Until(() => _bms.Sent.Any(f => f[1] == 0x22));

        // Disconnect and stop telemetry so no polling keeps running while the provider is
        // disposed.
        vm.OnConnectionStateChanged(AppConnectionState.Disconnected);
        telemetry.Stop();
    }
}
