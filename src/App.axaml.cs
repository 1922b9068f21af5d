/*
 * Builds the application's dependency-injection container, starts a background update check and
 * opens the first window once Avalonia's framework initialization completes.
 * OnFrameworkInitializationCompleted first registers services and view models, then builds them
 * into Services. For a classic desktop lifetime it next launches the update check on the thread
 * pool and synchronously assigns either the UUID provisioning window or the main window. The
 * update check reaches the UI only through the dispatcher, where ShowUpdateDialogAsync builds a
 * confirmation window in code and returns the user's choice. The static IsUuidProvisioningMode
 * flag is read once during that startup, so it must be set beforehand.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Transport;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Can.Services;
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Core.Services;
using BMS.Desktop.Core.Provisioning;
using BMS.Desktop.Core.InternalApi;
using BMS.Desktop.UI.ViewModels;
using BMS.Desktop.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using NuGet.Versioning;
using Velopack;

namespace BMS.Desktop;

public class App : Application
{
    /// <summary>
    /// Read only inside OnFrameworkInitializationCompleted to pick the provisioning window or the
    /// main window; changing it after startup does not swap the window already created.
    /// </summary>
    public static bool IsUuidProvisioningMode { get; set; } = false;

    public override void Initialize()
    {
        // Loads this application's XAML markup into the instance; Avalonia calls Initialize before
        // OnFrameworkInitializationCompleted.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Service provider - public for Windows to access through App instance.
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    /// <summary>
    /// The provider has to be built before any window is created, because both windows get their
    /// view models from Services.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Registrations are only descriptions until BuildServiceProvider; nothing is constructed
        // before first resolution, so registration order does not matter for dependencies
        // (HistoryChunkDownloader, for example, is registered after the view model factory that
        // asks for it).
        var services = new ServiceCollection();
        
        // Logging - add console and file logging
        services.AddLogging(builder =>
        {
            // Console output plus a file provider, so log lines are still kept when the process
            // has no console window.
            builder.AddConsole();
            // Add file logging for .exe (WinExe apps don't have console)
            builder.AddProvider(new BMS.Desktop.Infrastructure.FileLoggerProvider("bellatra_bms.log"));
            // Information is the global floor; AddFilter matches category prefixes, so every
            // logger whose category starts with BMS.Desktop.Core.Can, including the Pbs and Uds
            // namespaces below it, also emits Debug.
            builder.SetMinimumLevel(LogLevel.Information);
            // Keep BMS.Desktop.Core.Can at Debug to retain TX/RX frame logs.
            builder.AddFilter("BMS.Desktop.Core.Can", LogLevel.Debug);
        });
        
        // Services
        // ISerialService is a singleton so that all consumers share the same device instance.
        services.AddSingleton<ISerialService, SerialService>();
        // Singletons are created once on first request and then shared by every consumer for the
        // life of the provider.
        services.AddSingleton<ICanService, CanService>();
        
        // Lazy<IFirmwareUpgradeService> - Lazy resolution to avoid circular dependency
        services.AddSingleton<Lazy<IFirmwareUpgradeService>>(sp => 
            new Lazy<IFirmwareUpgradeService>(() => sp.GetRequiredService<IFirmwareUpgradeService>()));
        
        // CAN infrastructure - Transport and State layers
        services.AddSingleton<CanReceiver>();
        // The state stores are singletons, so every service and view model that takes one reads
        // and writes the same instance.
        services.AddSingleton<BmsStateStore>();
        services.AddSingleton<DebugStateStore>();
        services.AddSingleton<CanDeviceInfoStore>();
        
        // CAN services - High-level orchestration
        services.AddSingleton<ICanTelemetryService, CanTelemetryService>();
        services.AddSingleton<ICanCommandService, CanCommandService>();
        // The Lazy<IFirmwareUpgradeService> registered above resolves this same singleton only
        // when its Value is first read, so a type that takes the Lazy can be constructed before
        // FirmwareUpgradeService itself exists.
        services.AddSingleton<IFirmwareUpgradeService, FirmwareUpgradeService>();
        
        // PCAN connection settings
        services.AddSingleton<PcanConnectionSettings>();
        
        // PCAN channel discovery
        services.AddSingleton<PcanChannelDiscovery>();
        
        // PBS CAN infrastructure
        services.AddSingleton<PbsStateStore>();
        services.AddSingleton<PbsTelemetryService>();
        services.AddSingleton<PbsIgnitionService>();
        
        // UDS (Unified Diagnostic Services) - ISO 14229
        services.AddSingleton(new UdsConfig());
        // UdsConfig was registered just above as a ready-made instance, so the container hands
        // that exact object to each UDS service that asks for it and never constructs another.
        services.AddSingleton<UdsClient>();
        services.AddSingleton<CanUdsTelemetryService>();
        services.AddSingleton<UdsParameterService>();
        services.AddSingleton<UdsBmsControlService>();
        services.AddSingleton<CanUdsFirmwareUpgradeService>();
        services.AddSingleton<UdsSystemService>();
        services.AddSingleton<UdsCalibrationService>();
        services.AddSingleton<UdsHistoryService>(); // UDS-based history service
        
        // Core services
        services.AddSingleton<FrameParser>();
        services.AddSingleton<BmsClient>();
        services.AddSingleton<TelemetryService>();
        
        // Transport configuration
        services.AddSingleton<BmsCommunicationConfig>();
        
        // Connection context (SINGLE SOURCE OF TRUTH for active connection)
        services.AddSingleton<ConnectionContext>();
        
        // BMS Provisioning services
        services.AddSingleton<ProvisioningConfiguration>();
        services.AddSingleton<BmsProvisioningCommands>();
        services.AddSingleton<DeviceLabelGenerator>();
        // Factory registration: the lambda runs once, on first resolution, and gives
        // ProvisioningService its own HttpClient and handler.
        services.AddSingleton<ProvisioningService>(sp =>
        {
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            var config = sp.GetRequiredService<ProvisioningConfiguration>();
            // The timeout comes from ProvisioningConfiguration.TimeoutSeconds, so a value of 30
            // gives a 30-second limit per request; zero or below makes the Timeout setter throw
            // when this service is first resolved.
            var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
            };
            var logger = sp.GetRequiredService<ILogger<ProvisioningService>>();
            return new ProvisioningService(httpClient, config, logger);
        });
        
        // Internal API service for UUID allocation (internal tool only)
        services.AddSingleton<InternalApiService>(sp =>
        {
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            var config = sp.GetRequiredService<ProvisioningConfiguration>();
            // BaseAddress lets the service send relative paths; new Uri throws if ApiBaseUrl is
            // not an absolute URI, and that surfaces when InternalApiService is first resolved.
            var httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(config.ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
            };
            var logger = sp.GetRequiredService<ILogger<InternalApiService>>();
            return new InternalApiService(httpClient, logger);
        });
        
        // HttpClient for firmware downloads (shared)
        services.AddSingleton<HttpClient>(sp =>
        {
            // This is the container's answer to any plain HttpClient dependency, so every consumer
            // asking for HttpClient shares this one client and its ten-minute timeout.
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
        });
        
        // Firmware OTA services
        services.AddSingleton<BMS.Desktop.Core.OTA.OtaServerConfig>();
        services.AddSingleton<BMS.Desktop.Core.OTA.FirmwareOtaService>();
        services.AddTransient<OtaUpdateOverlayViewModel>();
        services.AddTransient<FirmwareUpdateConfirmViewModel>();
        
        // UART Cloud Sync Service (Realtime + Debug)
        services.AddSingleton<BMS.Desktop.Core.UartCloudSync.UartCloudSyncConfig>(sp => new BMS.Desktop.Core.UartCloudSync.UartCloudSyncConfig
        {
            Enabled = true,
            ApiBaseUrl = "https://dashboard-dev.example",
            RealtimeEndpoint = "/api/ingest/uart/realtime",
            DebugEndpoint = "/api/ingest/uart/debug",
            RealtimeUploadIntervalSeconds = 10,
            DebugUploadIntervalSeconds = 60  // 1 minute for debug snapshots
        });
        // The sync config registered above is fixed in code rather than read from settings:
        // uploads enabled, realtime data every 10 seconds and debug snapshots every 60.
        services.AddSingleton<BMS.Desktop.Core.UartCloudSync.UartCloudConnectionContext>();
        services.AddSingleton<BMS.Desktop.Core.UartCloudSync.Services.UartCloudApiClient>(sp =>
        {
            // Unlike the other clients built here, this one bypasses the system proxy (UseProxy =
            // false) and uses a fixed 30-second timeout instead of a configured value.
            var handler = new HttpClientHandler
            {
                UseProxy = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            var config = sp.GetRequiredService<BMS.Desktop.Core.UartCloudSync.UartCloudSyncConfig>();
            var logger = sp.GetRequiredService<ILogger<BMS.Desktop.Core.UartCloudSync.Services.UartCloudApiClient>>();
            return new BMS.Desktop.Core.UartCloudSync.Services.UartCloudApiClient(httpClient, config, logger);
        });
        services.AddSingleton<BMS.Desktop.Core.UartCloudSync.Services.UartCloudRealtimeSyncService>();
        services.AddSingleton<BMS.Desktop.Core.UartCloudSync.Services.UartCloudDebugSyncService>();
        
        // CAN Cloud Upload Service (Pack-1 telemetry ingestion - CLOUD FIRST)
        services.AddSingleton<BMS.Desktop.Core.Can.Models.CanCloudUploadConfig>();
        // Registered under the interface, so consumers ask for ICanCloudUploadService; the factory
        // passes in the same singleton TelemetryService, DebugStateStore and CanDeviceInfoStore
        // used elsewhere, so uploads read the shared state.
        services.AddSingleton<BMS.Desktop.Core.Can.Services.ICanCloudUploadService, BMS.Desktop.Core.Can.Services.CanCloudUploadService>(sp =>
        {
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            var config = sp.GetRequiredService<BMS.Desktop.Core.Can.Models.CanCloudUploadConfig>();
            // Same rule as the provisioning client: TimeoutSeconds must be positive or the Timeout
            // setter throws on first resolution.
            var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
            };
            var telemetryService = sp.GetRequiredService<BMS.Desktop.Core.Telemetry.TelemetryService>();
            var debugStateStore = sp.GetRequiredService<BMS.Desktop.Core.Can.State.DebugStateStore>();
            var deviceInfoStore = sp.GetRequiredService<BMS.Desktop.Core.Can.State.CanDeviceInfoStore>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BMS.Desktop.Core.Can.Services.CanCloudUploadService>>();
            return new BMS.Desktop.Core.Can.Services.CanCloudUploadService(telemetryService, debugStateStore, deviceInfoStore, httpClient, config, logger);
        });
        
        // Infrastructure
        services.AddSingleton<BMS.Desktop.Infrastructure.SettingsStore>();
        services.AddSingleton<BMS.Desktop.Infrastructure.UpdateConfiguration>();
        services.AddSingleton<BMS.Desktop.Infrastructure.UpdateService>();
        
        // ViewModels
        // DashboardViewModel - uses TelemetryService
        services.AddTransient<DashboardViewModel>(sp => 
            new DashboardViewModel(
                sp.GetRequiredService<TelemetryService>(),
                sp.GetRequiredService<BmsCommunicationConfig>(),
                sp.GetRequiredService<ConnectionContext>(),
                sp.GetRequiredService<PbsTelemetryService>(),
                sp.GetRequiredService<ILogger<DashboardViewModel>>()));
        // Transient view models are built new on each resolution while the singletons they receive
        // stay shared; those without a factory, like this one, get their constructor arguments
        // from the container's own constructor selection.
        services.AddTransient<PacksViewModel>();
        services.AddTransient<RealtimeViewModel>(sp =>
            new RealtimeViewModel(
                sp.GetRequiredService<TelemetryService>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RealtimeViewModel>>(),
                sp.GetRequiredService<BmsCommunicationConfig>(),
                sp.GetRequiredService<ConnectionContext>(),
                sp.GetRequiredService<CanDeviceInfoStore>()));
        services.AddTransient<BmsControlViewModel>(sp => 
        {
            // CAN-only: BMS Control uses CanCommandService and CAN_CTRL_EXT only.
            var canCommandService = sp.GetRequiredService<ICanCommandService>(); // Required for CAN control
            var connectionContext = sp.GetRequiredService<ConnectionContext>();
            var logger = sp.GetRequiredService<ILogger<BmsControlViewModel>>();
            
            // The connection type is passed as a delegate that reads ConnectionContext on every
            // call, so the view model sees the current transport after it changes; passing the
            // value would freeze it at construction. GetService returns null for an unregistered
            // type where GetRequiredService would throw.
            return new BmsControlViewModel(
                canCommandService, // Required - CAN-only
                () => connectionContext.CurrentConnectionType, // CRITICAL: Read from singleton context
                logger,
                sp.GetService<UdsBmsControlService>(), // Telemaintenance BMS control via UDS
                sp.GetService<CanUdsTelemetryService>(), // Pack status from CAN
                sp.GetRequiredService<BmsClient>(),
                sp.GetRequiredService<PbsIgnitionService>());
        });

        // Mixes required and optional dependencies: GetService arguments, including the logger,
        // may arrive as null if their type is unregistered, while missing required ones throw
        // here.
        services.AddTransient<ParametersViewModel>(sp =>
            new ParametersViewModel(
                sp.GetRequiredService<BmsClient>(),
                sp.GetRequiredService<ISerialService>(),
                sp.GetService<UdsParameterService>(), // UDS parameter service for CAN
                () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType, // CRITICAL: Read from singleton context
                sp.GetRequiredService<BmsCommunicationConfig>(), // Strict UART gating
                sp.GetService<CanUdsTelemetryService>(), // UDS telemetry service for CAN telemetry (connection status)
                sp.GetService<ILogger<ParametersViewModel>>()));
        
        // HistoryChunkDownloader is required and is registered further down; this works because
        // the factory only runs after the provider is built.
        services.AddTransient<HistoryEventsViewModel>(sp => 
            new HistoryEventsViewModel(
                sp.GetRequiredService<BmsClient>(),
                sp.GetRequiredService<ISerialService>(),
                sp.GetRequiredService<TelemetryService>(),
                sp.GetRequiredService<HistoryChunkDownloader>(), // Primary downloader service
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HistoryEventsViewModel>>(),
                () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType, // CRITICAL: Read from singleton context
                sp.GetRequiredService<BmsCommunicationConfig>(), // Comm config for frame count calculation
                sp.GetService<UdsHistoryService>(), // UDS history service for CAN
                sp.GetService<UdsClient>(), // UDS client for session management
                sp.GetService<CanUdsTelemetryService>()) // CAN telemetry service for diagnostic session
        );
        
        // Download Service
        services.AddSingleton<HistoryChunkDownloader>(); // Chunk-based downloader (primary downloader)
        
        // Same pattern as the other view models: the connection type is read through a delegate,
        // and the UDS and CAN services are optional.
        services.AddTransient<SystemViewModel>(sp => 
            new SystemViewModel(
                sp.GetRequiredService<BmsClient>(),
                sp.GetRequiredService<ISerialService>(),
                sp.GetRequiredService<BmsCommunicationConfig>(),
                () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType, // CRITICAL: Read from singleton context
                sp.GetService<UdsSystemService>(),
                sp.GetService<CanUdsTelemetryService>()) // CAN telemetry service for LED status
        );
        
        // Takes no connection-type delegate and no optional services; all four dependencies are
        // required and resolved before the constructor runs.
        services.AddTransient<InverterViewModel>(sp =>
        {
            var bmsClient = sp.GetRequiredService<BmsClient>();
            var serialService = sp.GetRequiredService<ISerialService>();
            var comm = sp.GetRequiredService<BmsCommunicationConfig>();
            var telemetryService = sp.GetRequiredService<TelemetryService>();
            return new InverterViewModel(bmsClient, serialService, comm, telemetryService);
        });

        services.AddTransient<FirmwareViewModel>();

        // Constructed by the container from its constructor parameters, with no factory.
        services.AddTransient<DebugInfoViewModel>(); // AIS-140 debug info
        // The logger is fetched with GetService, so the view model must cope with a null logger if
        // logging were not registered.
        services.AddTransient<CalibrationViewModel>(sp => 
            new CalibrationViewModel(
                sp.GetRequiredService<BmsClient>(),
                sp.GetRequiredService<ISerialService>(),
                sp.GetRequiredService<BmsCommunicationConfig>(),
                sp.GetRequiredService<TelemetryService>(),
                sp.GetService<UdsCalibrationService>(),
                () => sp.GetRequiredService<ConnectionContext>().CurrentConnectionType, // CRITICAL: Read from singleton context
                sp.GetService<CanUdsTelemetryService>(), // CAN telemetry service for live voltages
                sp.GetService<Microsoft.Extensions.Logging.ILogger<CalibrationViewModel>>())
        );

        services.AddTransient<ProvisioningViewModel>();
        // This view model and the shell below are resolved only in UUID provisioning mode.
        services.AddTransient<UuidProvisioningViewModel>(); // Internal tool for UUID allocation
        services.AddTransient<UuidProvisioningShellViewModel>(); // Shell wrapper for UUID provisioning tool

        // Transient, but resolved once below for the main window, so the app normally holds a
        // single MainViewModel.
        services.AddTransient<MainViewModel>();

        // Services stays null until this line, which is why ShowUpdateDialogAsync reads it with a
        // null-conditional.
        Services = services.BuildServiceProvider();

        // Start a background update check, then show the main window
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Update check - Normal mode
            var updateService = Services.GetRequiredService<BMS.Desktop.Infrastructure.UpdateService>();
            // This logger is shared by the background update task and the window-creation code
            // below.
            var logger = Services.GetRequiredService<ILogger<App>>();
            
            // The discarded task lets window creation continue at once; every exception inside the
            // lambda is caught below, so none is left unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    logger.LogInformation("Starting background update check...");
                    
                    // Check for updates with timeout
                    // IMPORTANT: Update check must NEVER block app startup
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    // The check is started here and raced against a 10-second delay; the
                    // cancellation token is only wired to the delay, and the source is disposed
                    // when the lambda exits.
                    var updateCheckTask = updateService.CheckForUpdatesAsync();
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), cts.Token);
                    
                    // WhenAny returns whichever task finishes first without cancelling the other:
                    // a check taking 12 seconds loses to the delay, the lambda returns, and the
                    // check keeps running with its result ignored.
                    var completedTask = await Task.WhenAny(updateCheckTask, timeoutTask);
                    
                    // A check that faults within the 10 seconds counts as completed, so it does
                    // not take this branch; the await below rethrows its exception into the catch.
                    if (completedTask == timeoutTask)
                    {
                        logger.LogWarning("Update check timed out after 10 seconds, continuing with app startup");
                        // Continue with normal startup - update check is best-effort
                        return;
                    }
                    
                    var updateInfo = await updateCheckTask;

                    // A null result means no newer release was found.
                    if (updateInfo != null)
                    {
                        logger.LogInformation("Update available: {Version}", updateInfo.TargetFullRelease.Version);
                        
                        // Show confirmation dialog on UI thread
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            // The dialog must be built on the UI thread; queued from here, it can
                            // only run once that thread is free, which is after
                            // OnFrameworkInitializationCompleted has returned and the window has
                            // been assigned.
                            var displayVersion = updateInfo.TargetFullRelease.Version.ToString();
                            var shouldUpdate = await ShowUpdateDialogAsync(desktop, displayVersion);

                            if (shouldUpdate)
                            {
                                // Download and apply update (this will restart the app)
                                // NOTE: If update fails, continue with normal startup
                                // Update failure must NEVER block normal app launch
                                await updateService.DownloadAndApplyUpdateAsync(updateInfo);
                                // Runs only if DownloadAndApplyUpdateAsync returns normally; an
                                // exception from it propagates out of the dispatched call into the
                                // catch below.
                                logger.LogWarning("Update application failed, continuing with normal startup");
                            }
                            // Update declined - continue with normal app startup
                        });
                    }
                    else
                    {
                        logger.LogInformation("No updates available");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the check, the dialog or the apply step is logged as a
                    // warning and swallowed, so the running window is unaffected.
                    logger.LogWarning(ex, "Update check failed, continuing with app startup");
                }
            });

            // Create main window
            // If in UUID Provisioning mode, create the wrapper window that embeds the provisioning tool
            // otherwise create normal MainWindow
            try
            {
                // The windows take an ILogger in their constructors and are created with new
                // rather than by the container, so their typed loggers come from the factory.
                var loggerFactory = Services.GetRequiredService<ILoggerFactory>();
                
                if (IsUuidProvisioningMode)
                {
                    logger.LogInformation("Starting in UUID Provisioning mode (internal tool)...");
                    logger.LogInformation("Creating UuidProvisioningShellViewModel...");
                    // Resolving the shell view model constructs its whole dependency graph here,
                    // so a missing or failing dependency throws inside this try.
                    var provisioningShellViewModel = Services.GetRequiredService<UuidProvisioningShellViewModel>();
                    logger.LogInformation("UuidProvisioningShellViewModel created successfully");
                    
                    logger.LogInformation("Creating UuidProvisioningWindow...");
                    var uuidProvisioningLogger = loggerFactory.CreateLogger<UuidProvisioningWindow>();
                    // DataContext is set in the initializer, so bindings see the view model as
                    // soon as the window is assigned.
                    desktop.MainWindow = new UuidProvisioningWindow(uuidProvisioningLogger)
                    {
                        DataContext = provisioningShellViewModel
                    };
                    logger.LogInformation("UuidProvisioningWindow created and assigned successfully");
                }
                else
                {
                    logger.LogInformation("Creating MainViewModel...");
                    // Resolving MainViewModel builds its dependencies now, so a failing
                    // constructor anywhere in that graph lands in the catch below.
                    var viewModel = Services.GetRequiredService<MainViewModel>();
                    logger.LogInformation("MainViewModel created successfully");
                    
                    logger.LogInformation("Creating MainWindow...");
                    var mainWindowLogger = loggerFactory.CreateLogger<MainWindow>();
                    desktop.MainWindow = new MainWindow(mainWindowLogger)
                    {
                        DataContext = viewModel
                    };
                    logger.LogInformation("MainWindow created and assigned successfully");
                }
            }
            catch (Exception ex)
            {
                // Logged before rethrowing so the cause reaches the log file even though startup
                // then fails.
                logger.LogError(ex, "CRITICAL ERROR: Failed to create window or view model");
                throw;
            }
        }

        // Called last, after MainWindow has been assigned, so the desktop lifetime already has a
        // window to use.
        base.OnFrameworkInitializationCompleted();
    }
    
    /// <summary>
    /// Shows a styled update confirmation dialog
    /// </summary>
    private async Task<bool> ShowUpdateDialogAsync(IClassicDesktopStyleApplicationLifetime desktop, string displayVersion)
    {
        // Any failure while building or showing the window falls to the catch, which reports "no
        // update".
        try
        {
            // Create a modern, minimal window
            var updateWindow = new Window
            {
                Title = "Update Available",
                Width = 520,
                MinWidth = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                CanResize = false,
                ShowInTaskbar = false,
                Icon = desktop.MainWindow?.Icon, // Set the same icon as the main window
                Background = Avalonia.Media.Brushes.White
            };

            // Captured by both button handlers and by the Closed handler; it stays false when the
            // window is closed any other way, such as with the title-bar close button.
            var confirmed = false;

            // The 28-pixel margin on each side leaves 464 pixels of content width inside the
            // 520-pixel window.
            var mainPanel = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 24
            };

            var titleText = new TextBlock
            {
                Text = "Update Available",
                FontSize = 22,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1F2937")),
                Margin = new Thickness(0, 0, 0, 4)
            };

            // Width 464 is the 520-pixel window width minus the 28-pixel panel margin on both
            // sides (520 − 2 × 28), so the text wraps inside the padded area.
            var messageText = new TextBlock
            {
                Text = $"A new version ({displayVersion}) is available.{Environment.NewLine}{Environment.NewLine}Would you like to install it now? The application will restart.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 14,
                FontFamily = new Avalonia.Media.FontFamily("Segoe UI,Arial,sans-serif"),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#64748B")),
                Margin = new Thickness(0, 0, 0, 8),
                Width = 464
            };

            // Right-aligned horizontal row; children are added in order, so "Not Now" sits left of
            // the update button.
            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 12,
                Margin = new Thickness(0, 12, 0, 0)
            };

            // Modern button styling - simple, clean, minimal
            var noButton = new Button
            {
                Content = "Not Now",
                MinWidth = 110,
                Height = 36,
                FontSize = 14,
                FontWeight = Avalonia.Media.FontWeight.Medium,
                Padding = new Thickness(16, 8),
                Background = Avalonia.Media.Brushes.Transparent,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#64748B")),
                BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E0E0E0")),
                BorderThickness = new Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8)
            };

            var yesButton = new Button
            {
                Content = "Yes, Update Now",
                MinWidth = 140,
                Height = 36,
                FontSize = 14,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Padding = new Thickness(16, 8),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3B82F6")),
                Foreground = Avalonia.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(8)
            };

            // Each handler stores the choice before closing, because closing is what completes the
            // wait below, and confirmed must already hold the answer by then.
            noButton.Click += (s, e) =>
            {
                confirmed = false;
                updateWindow.Close();
            };

            yesButton.Click += (s, e) =>
            {
                confirmed = true;
                updateWindow.Close();
            };

            // Subtle hover effects
            noButton.PointerEntered += (s, e) =>
            {
                // The hover handlers replace Background with a new brush; PointerExited restores
                // the resting colour.
                noButton.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F1F5F9"));
            };
            noButton.PointerExited += (s, e) =>
            {
                noButton.Background = Avalonia.Media.Brushes.Transparent;
            };

            yesButton.PointerEntered += (s, e) =>
            {
                yesButton.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB"));
            };
            // Restores the same resting blue the button was created with, so leaving the button
            // undoes the hover colour.
            yesButton.PointerExited += (s, e) =>
            {
                yesButton.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3B82F6"));
            };

            buttonPanel.Children.Add(noButton);
            buttonPanel.Children.Add(yesButton);

            mainPanel.Children.Add(titleText);
            mainPanel.Children.Add(messageText);
            mainPanel.Children.Add(buttonPanel);

            // Content is set only after all children are added, so the window first shows the
            // complete layout.
            updateWindow.Content = mainPanel;

            // Show dialog
            if (desktop.MainWindow != null)
            {
                // With an owner the window is modal, and ShowDialog's task completes when it
                // closes; its own result is ignored in favour of confirmed.
                await updateWindow.ShowDialog(desktop.MainWindow);
            }
            else
            {
                // Without an owner, Show returns immediately, so a TaskCompletionSource bridges
                // the Closed event into an awaitable task.
                updateWindow.Show();
                var tcs = new TaskCompletionSource<bool>();
                // The handler is attached on the UI thread right after Show, before any button
                // click can be processed, so the close is not missed.
                updateWindow.Closed += (s, e) => tcs.SetResult(confirmed);
                await tcs.Task;
            }
            
            return confirmed;
        }
        catch (Exception ex)
        {
            // Services is null if this runs before the provider is built; a null logger then just
            // skips logging.
            var logger = Services?.GetRequiredService<ILogger<App>>();
            logger?.LogError(ex, "Failed to show update dialog");
            return false; // Default to not updating on error
        }
    }

    /// <summary>
    /// Returns an already-completed false without creating any window, so a caller gets the "not
    /// now" result at once.
    /// </summary>
    public static Task<bool> PreviewUpdateDialogAsync()
    {
        return Task.FromResult(false);
    }
}
