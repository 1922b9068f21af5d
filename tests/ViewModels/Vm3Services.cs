using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.Services;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Can.Transport;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Tests.Services;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Tests.ViewModels;

/// <summary>
/// App.axaml.cs's registrations that the dashboard, firmware, UUID-provisioning and provisioning
/// view models need, over the given serial line.
/// </summary>
internal static class Vm3Services
{
    public static ServiceProvider Build(ISerialService serial) => AppHttpServices.Build(serial, services =>
    {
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
        services.AddSingleton<PbsStateStore>();
        services.AddSingleton<PbsTelemetryService>();
        services.AddSingleton(new UdsConfig());
        services.AddSingleton<UdsClient>();
        services.AddSingleton<CanUdsTelemetryService>();
        services.AddSingleton<CanUdsFirmwareUpgradeService>();

        services.AddTransient<DashboardViewModel>(sp =>
            new DashboardViewModel(
                sp.GetRequiredService<TelemetryService>(),
                sp.GetRequiredService<BmsCommunicationConfig>(),
                sp.GetRequiredService<ConnectionContext>(),
                sp.GetRequiredService<PbsTelemetryService>(),
                sp.GetRequiredService<ILogger<DashboardViewModel>>()));
        services.AddTransient<FirmwareViewModel>();
        services.AddTransient<ProvisioningViewModel>();
        services.AddTransient<UuidProvisioningViewModel>();
    });

    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            if (waited > 3000) throw new TimeoutException("condition not met within 3 s");
            await Task.Delay(10);
        }
    }
}
