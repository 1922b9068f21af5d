/*
 * Builds a service provider with the UART core plus the provisioning, internal-API, UDS and OTA
 * services over the given serial line. Every registration is a singleton, so one provider hands
 * out one instance of each. The optional callback runs after all the defaults, so it can add to
 * them or override them before the provider is built.
 */
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.InternalApi;
using BMS.Desktop.Core.OTA;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Provisioning;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Tests.Services;

/// <summary>
/// The UART core and the HTTP services (provisioning, internal API, OTA) registered as
/// App.axaml.cs registers them, over the given serial line; <paramref name="more"/> adds the rest.
/// </summary>
internal static class AppHttpServices
{
    public static ServiceProvider Build(ISerialService serial, Action<IServiceCollection>? more = null, string? provisioningApiUrl = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(serial);
        services.AddSingleton<FrameParser>();
        services.AddSingleton<BmsClient>();
        services.AddSingleton<TelemetryService>();
        services.AddSingleton<BmsCommunicationConfig>();
        services.AddSingleton<ConnectionContext>();
        // With no URL the configuration keeps its own default base address. Tests with a loopback
        // server pass its address here.
        services.AddSingleton(provisioningApiUrl == null ? new ProvisioningConfiguration() : new ProvisioningConfiguration { ApiBaseUrl = provisioningApiUrl });
        services.AddSingleton<BmsProvisioningCommands>();
        services.AddSingleton<DeviceLabelGenerator>();
        services.AddSingleton<ProvisioningService>(sp =>
        {
            var config = sp.GetRequiredService<ProvisioningConfiguration>();
            // Each HTTP-backed service gets its own HttpClient, with its timeout taken from
            // TimeoutSeconds when the service is first resolved.
            var httpClient = new HttpClient(new HttpClientHandler { UseProxy = true }) { Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds) };
            return new ProvisioningService(httpClient, config, sp.GetRequiredService<ILogger<ProvisioningService>>());
        });
        services.AddSingleton<InternalApiService>(sp =>
        {
            var config = sp.GetRequiredService<ProvisioningConfiguration>();
            var httpClient = new HttpClient(new HttpClientHandler { UseProxy = true })
            {
                // new Uri throws here if ApiBaseUrl is not an absolute URI, and it does so on the
                // first resolution of InternalApiService.
                BaseAddress = new Uri(config.ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
            };
            return new InternalApiService(httpClient, sp.GetRequiredService<ILogger<InternalApiService>>());
        });
        // A shared client with a 10-minute timeout, used by services that take a plain HttpClient.
        services.AddSingleton<HttpClient>(_ => new HttpClient(new HttpClientHandler { UseProxy = true }) { Timeout = TimeSpan.FromMinutes(10) });
        services.AddSingleton<OtaServerConfig>();
        services.AddSingleton<BMS.Desktop.Core.Can.PcanConnectionSettings>();
        services.AddSingleton(new UdsConfig());
        services.AddSingleton<UdsClient>();
        services.AddSingleton<CanUdsTelemetryService>();
        services.AddSingleton<CanUdsFirmwareUpgradeService>();
        services.AddSingleton<FirmwareOtaService>();
        // With Microsoft DI a later registration of the same type is the one GetRequiredService
        // returns, so overrides made here win.
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }
}
