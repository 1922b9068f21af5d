/*
 * Builds a provider with the UART core over the given ScriptedSerialService: parser, client,
 * telemetry, transport config, provisioning commands and history downloader. Every registration is
 * a singleton, so each test's provider shares one parser and one client. No HTTP services are
 * registered.
 */
using BMS.Desktop.Core;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Provisioning;
using BMS.Desktop.Core.Services;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace BMS.Desktop.Tests.Uart;

/// <summary>
/// The UART core registered as App.axaml.cs registers it, over a ScriptedSerialService.
/// </summary>
public static class UartServices
{
    public static ServiceProvider Build(ScriptedSerialService serial)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<ISerialService>(serial);
        services.AddSingleton<FrameParser>();
        services.AddSingleton<BmsClient>();
        services.AddSingleton<TelemetryService>();
        services.AddSingleton<BmsCommunicationConfig>();
        services.AddSingleton<ProvisioningConfiguration>();
        services.AddSingleton<BmsProvisioningCommands>();
        services.AddSingleton<HistoryChunkDownloader>();
        return services.BuildServiceProvider();
    }
}
