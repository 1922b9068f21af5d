/*
 * Builds a container on top of AppHttpServices that mirrors the app's registrations for view-model
 * tests, covering the CAN, PBS, UDS and history services and each view model. Most view models are
 * built by factories that hand over the connection type as a delegate reading ConnectionContext
 * when it is called. Until polls a condition while asynchronous effects settle. SaveDialog gives
 * headless TopLevels a storage provider whose save picker returns a fixed path; it is built from
 * runtime proxies and registered on Avalonia's locator through reflection.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.Services;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Can.Transport;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Services;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Tests.Services;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Tests.ViewModels;

/// <summary>
/// App.axaml.cs's registrations (all but the cloud-sync services, which MainViewModel takes as
/// optional), with the view models built by the same factories, over the given serial line.
/// </summary>
internal static class AppViewModels
{
    /// <summary>
    /// The callback adds registrations on top of what AppHttpServices sets up for the given serial
    /// line, and provisioningApiUrl is passed straight through.
    /// </summary>
    public static ServiceProvider Build(ISerialService serial, string? provisioningApiUrl = null) => AppHttpServices.Build(serial, services =>
    {
        services.AddSingleton<ICanService, CanService>();
        // Lazy puts off resolving the firmware service until its Value is first read, not when the
        // consumer is constructed.
        services.AddSingleton<Lazy<IFirmwareUpgradeService>>(sp =>
            new Lazy<IFirmwareUpgradeService>(() => sp.GetRequiredService<IFirmwareUpgradeService>()));
        services.AddSingleton<CanReceiver>();
        services.AddSingleton<BmsStateStore>();
        services.AddSingleton<DebugStateStore>();
        services.AddSingleton<CanDeviceInfoStore>();
        services.AddSingleton<ICanTelemetryService, CanTelemetryService>();
        services.AddSingleton<ICanCommandService, CanCommandService>();
        services.AddSingleton<IFirmwareUpgradeService, FirmwareUpgradeService>();
        services.AddSingleton<PcanChannelDiscovery>();
        services.AddSingleton<PbsStateStore>();
        services.AddSingleton<PbsTelemetryService>();
        services.AddSingleton<PbsIgnitionService>();
        services.AddSingleton<UdsParameterService>();
        services.AddSingleton<UdsBmsControlService>();
        services.AddSingleton<UdsSystemService>();
        services.AddSingleton<UdsCalibrationService>();
        services.AddSingleton<UdsHistoryService>();
        services.AddSingleton<HistoryChunkDownloader>();
        services.AddTransient<OtaUpdateOverlayViewModel>();
        services.AddTransient<FirmwareUpdateConfirmViewModel>();

        // Explicit factories choose each constructor argument instead of leaving the choice to the
        // container.
        services.AddTransient<DashboardViewModel>(sp => new DashboardViewModel(
            sp.GetRequiredService<TelemetryService>(),
            sp.GetRequiredService<BmsCommunicationConfig>(),
            sp.GetRequiredService<ConnectionContext>(),
            sp.GetRequiredService<PbsTelemetryService>(),
            sp.GetRequiredService<ILogger<DashboardViewModel>>()));
        services.AddTransient<PacksViewModel>();
        services.AddTransient<RealtimeViewModel>(sp => new RealtimeViewModel(
            sp.GetRequiredService<TelemetryService>(),
            sp.GetRequiredService<ILogger<RealtimeViewModel>>(),
            sp.GetRequiredService<BmsCommunicationConfig>(),
            sp.GetRequiredService<ConnectionContext>(),
            sp.GetRequiredService<CanDeviceInfoStore>()));
        services.AddTransient<BmsControlViewModel>(sp =>
        {
            var connectionContext = sp.GetRequiredService<ConnectionContext>();
            return new BmsControlViewModel(
                sp.GetRequiredService<ICanCommandService>(),
                () => connectionContext.CurrentConnectionType,
                sp.GetRequiredService<ILogger<BmsControlViewModel>>(),
                sp.GetService<UdsBmsControlService>(),
                sp.GetService<CanUdsTelemetryService>(),
                sp.GetRequiredService<BmsClient>(),
                sp.GetRequiredService<PbsIgnitionService>());
        });
        services.AddTransient<ParametersViewModel>(sp => new ParametersViewModel(
            sp.GetRequiredService<BmsClient>(),
            sp.GetRequiredService<ISerialService>(),
            sp.GetService<UdsParameterService>(),
            () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType,
            sp.GetRequiredService<BmsCommunicationConfig>(),
            sp.GetService<CanUdsTelemetryService>(),
            sp.GetService<ILogger<ParametersViewModel>>()));
        services.AddTransient<HistoryEventsViewModel>(sp => new HistoryEventsViewModel(
            sp.GetRequiredService<BmsClient>(),
            sp.GetRequiredService<ISerialService>(),
            sp.GetRequiredService<TelemetryService>(),
            sp.GetRequiredService<HistoryChunkDownloader>(),
            sp.GetRequiredService<ILogger<HistoryEventsViewModel>>(),
            () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType,
            sp.GetRequiredService<BmsCommunicationConfig>(),
            sp.GetService<UdsHistoryService>(),
            sp.GetService<UdsClient>(),
            sp.GetService<CanUdsTelemetryService>()));
        services.AddTransient<SystemViewModel>(sp => new SystemViewModel(
            sp.GetRequiredService<BmsClient>(),
            sp.GetRequiredService<ISerialService>(),
            sp.GetRequiredService<BmsCommunicationConfig>(),
            () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType,
            sp.GetService<UdsSystemService>(),
            sp.GetService<CanUdsTelemetryService>()));
        services.AddTransient<InverterViewModel>(sp => new InverterViewModel(
            sp.GetRequiredService<BmsClient>(),
            sp.GetRequiredService<ISerialService>(),
            sp.GetRequiredService<BmsCommunicationConfig>(),
            sp.GetRequiredService<TelemetryService>()));
        services.AddTransient<FirmwareViewModel>();
        services.AddTransient<DebugInfoViewModel>();
        services.AddTransient<CalibrationViewModel>(sp => new CalibrationViewModel(
            sp.GetRequiredService<BmsClient>(),
            sp.GetRequiredService<ISerialService>(),
            sp.GetRequiredService<BmsCommunicationConfig>(),
            sp.GetRequiredService<TelemetryService>(),
            sp.GetService<UdsCalibrationService>(),
            () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType,
            sp.GetService<CanUdsTelemetryService>(),
            sp.GetService<ILogger<CalibrationViewModel>>()));
        services.AddTransient<ProvisioningViewModel>();
        services.AddTransient<UuidProvisioningViewModel>();
        services.AddTransient<UuidProvisioningShellViewModel>();
        // A singleton, so every view model shares the same settings instance.
        services.AddSingleton<BMS.Desktop.Infrastructure.SettingsStore>();
        services.AddTransient<MainViewModel>();
    }, provisioningApiUrl);

    /// <summary>
    /// The condition is checked before each 10 ms wait, so a condition already met returns at once;
    /// a TimeoutException is thrown once more than 3000 ms of waits have built up.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            if (waited > 3000) throw new TimeoutException("condition not met within 3 s");
            await Task.Delay(10);
        }
    }
}

/// <summary>
/// The user's answer to a save-file dialog: every TopLevel created afterwards gets a storage
/// provider whose save picker returns the path given. (The headless platform has no file
/// dialogs, and Avalonia's storage interfaces can only be implemented at run time.)
/// </summary>
internal static class SaveDialog
{
    /// <summary>
    /// Static, so the most recent answer applies to every provider created afterwards, including
    /// ones created by later tests.
    /// </summary>
    private static string Path = "";

    /// <summary>Call on the UI thread before the TopLevel is created.</summary>
    public static void AnswerWith(string path)
    {
        Path = path;
        // AvaloniaLocator.CurrentMutable.Bind<IStorageProviderFactory>().ToConstant(...), which the
        // reference assemblies hide.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
        // MakeGenericMethod fills in Bind's type argument, and the helper it returns exposes
        // ToConstant.
        var helper = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        // Registers one Factory instance that every later lookup receives.
        helper.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory))
            .Invoke(helper, new object[] { new Factory() });
    }

    private sealed class Factory : IStorageProviderFactory
    {
        /// <summary>
        /// Each TopLevel gets a new proxy, and every call on it is routed to Provider.Invoke.
        /// </summary>
        public IStorageProvider CreateProvider(Avalonia.Controls.TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Provider>();
    }

    /// <summary>
    /// Not sealed, because DispatchProxy.Create derives a generated type from it.
    /// </summary>
    public class Provider : DispatchProxy
    {
        /// <summary>
        /// Only SaveFilePickerAsync is answered, with a proxied file; any other member throws
        /// NotSupportedException, so a test that touches it fails.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IStorageProvider.SaveFilePickerAsync) => Task.FromResult<IStorageFile?>(DispatchProxy.Create<IStorageFile, File>()),
            _ => throw new NotSupportedException(method.Name)
        };
    }

    public class File : DispatchProxy
    {
        /// <summary>
        /// Property reads arrive under their accessor names (get_Name, get_Path). OpenWriteAsync
        /// creates or truncates the file at Path, and Dispose does nothing.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Name" => System.IO.Path.GetFileName(Path),
            "get_Path" => new Uri(Path),
            nameof(IStorageFile.OpenWriteAsync) => Task.FromResult<Stream>(System.IO.File.Create(Path)),
            nameof(IDisposable.Dispose) => null,
            _ => throw new NotSupportedException(method.Name)
        };
    }
}
