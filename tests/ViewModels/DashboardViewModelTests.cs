using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Tests.Uart;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BMS.Desktop.Tests.ViewModels;

public sealed class DashboardViewModelTests
{
    [AvaloniaFact]
    public void Dashboard_shows_the_latest_snapshot_and_clears_when_it_is_dropped()
    {
        using var services = AppViewModels.Build(new ScriptedSerialService());
        var telemetry = services.GetRequiredService<TelemetryService>();
        var dashboard = services.GetRequiredService<DashboardViewModel>();

        telemetry.InjectSnapshot(new DashboardSnapshotResponse
        {
            Soc = 80, Soh = 99, PackVoltage = 5120, Current = -1000,
            CellVoltages = new ushort[] { 3300, 3310 }, BalancingCells = new List<int> { 2 },
            Temperatures = new short[] { 2537 },
            ActiveErrors = new List<string> { "Cell overvoltage" },
            ActivePermanentFaults = new List<string> { "Fuse blown" }
        });
        Dispatcher.UIThread.RunJobs();

        Assert.True(dashboard.HasReceivedData);
        Assert.Equal((80, 99, "51.20 V", -10.0, -512.0, "Discharging"),
            (dashboard.SocPercent, dashboard.SohPercent, dashboard.VoltageDisplay, dashboard.Current, Math.Round(dashboard.Power, 3), dashboard.SimpleChargingStatus));
        Assert.Equal(new[] { ("Cell 1", "3.300 V", false), ("Cell 2", "3.310 V", true) },
            dashboard.BalancingCells.Select(c => (c.Item, c.Value, c.IsBalancing)));
        Assert.Equal(("T1", "25.4 °C"), (dashboard.TemperatureSensors[0].SensorLabel, dashboard.TemperatureSensors[0].TemperatureDisplay));
        Assert.Equal(new[] { "Cell overvoltage" }, dashboard.ActiveErrors);
        Assert.True(dashboard.HasPermanentFaults && dashboard.ShouldDisplayAlerts && !dashboard.ShowHealthyStatusBanner);

        telemetry.ClearSnapshot();
        Dispatcher.UIThread.RunJobs();

        Assert.False(dashboard.HasReceivedData);
        Assert.Empty(dashboard.ActiveErrors);
        Assert.Empty(dashboard.BalancingCells);
    }
}
