using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.Services;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Can.Transport;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace BMS.Desktop.Tests.Can;

/// <summary>The raw-CAN part of App.axaml.cs's registrations, and MainViewModel's hand-off of CAN snapshots.</summary>
internal static class CanServices
{
    public static ServiceProvider Build()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<ISerialService, SerialService>();
        services.AddSingleton<ICanService, CanService>();
        services.AddSingleton<Lazy<IFirmwareUpgradeService>>(sp =>
            new Lazy<IFirmwareUpgradeService>(() => sp.GetRequiredService<IFirmwareUpgradeService>()));
        services.AddSingleton<CanReceiver>();
        services.AddSingleton<BmsStateStore>();
        services.AddSingleton<DebugStateStore>();
        services.AddSingleton<CanDeviceInfoStore>();
        services.AddSingleton<ICanTelemetryService, CanTelemetryService>();
        services.AddSingleton<ICanCommandService, CanCommandService>();
        services.AddSingleton<IFirmwareUpgradeService, FirmwareUpgradeService>();
        services.AddSingleton<PcanConnectionSettings>();
        services.AddSingleton<PcanChannelDiscovery>();
        services.AddSingleton<PbsStateStore>();
        services.AddSingleton<PbsTelemetryService>();
        services.AddSingleton<PbsIgnitionService>();
        services.AddSingleton<FrameParser>();
        services.AddSingleton<BmsClient>();
        services.AddSingleton<TelemetryService>();
        services.AddSingleton<BmsCommunicationConfig>();
        var provider = services.BuildServiceProvider();

        // MainViewModel: _canTelemetryService.OnDashboardUpdated → _telemetryService.InjectSnapshot.
        var telemetry = provider.GetRequiredService<TelemetryService>();
        provider.GetRequiredService<ICanTelemetryService>().OnDashboardUpdated += telemetry.InjectSnapshot;
        return provider;
    }

    /// <summary>Connects as MainViewModel does (CanTelemetryService.StartAsync) and lets the bus accept.</summary>
    public static async Task<ServiceProvider> ConnectAsync(LoopbackBus bus)
    {
        var provider = Build();
        await provider.GetRequiredService<ICanTelemetryService>().StartAsync();
        await bus.AcceptAsync();
        return provider;
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            if (waited > 3000) throw new TimeoutException("condition not met within 3 s");
            await Task.Delay(10);
        }
    }
}
