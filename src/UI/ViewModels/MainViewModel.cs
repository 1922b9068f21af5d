/*
 * Runs the main window: it owns the tab list and current view, the pack selection and the
 * connection-type choice, and it runs connect and disconnect for UART serial, CAN and CAN UDS.
 * Each connect flow runs on a background task. It reads device identity and firmware version into
 * the shared BmsCommunicationConfig, may check for and apply an OTA firmware update, then starts
 * telemetry and any cloud services and hands the outcome to the UI thread. Setting IsConnected
 * passes the new connection state to every child view model, refreshes tab visibility and
 * re-evaluates each command's CanExecute. CAN settings, provisioning and OTA confirmation dialogs
 * are shown on the UI thread, the first two over a dimming overlay placed on the main grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.OTA;
using BMS.Desktop.Core.OTA.Models;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.UI.Models;
using System.Windows.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels
{
    /// <summary>
    /// Property changes come from ViewModelBase's SetProperty and OnPropertyChanged. Most setters
    /// here pass their change on to other view models, and the background connect flows hop to
    /// Dispatcher.UIThread before touching most bound state.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared telemetry source for the dashboard. CAN and CAN UDS snapshots are pushed into it
        /// with InjectSnapshot, while the UART flow starts and stops its polling with Start and
        /// Stop and picks the pack through SelectedPackSubIndex.
        /// </summary>
        private readonly TelemetryService _telemetryService;
        private readonly Core.ISerialService _serialService;
        private readonly Core.BmsClient _bmsClient;
        private readonly FirmwareOtaService _otaService;
        /// <summary>
        /// The three UART cloud-sync members are optional constructor arguments and may be null, so
        /// every use checks for null first. The connection context is given the board UUID before
        /// the sync services start, and the UUID is cleared on UART disconnect.
        /// </summary>
        private readonly Core.UartCloudSync.Services.UartCloudRealtimeSyncService? _uartRealtimeSyncService;
        private readonly Core.UartCloudSync.Services.UartCloudDebugSyncService? _uartDebugSyncService;
        private readonly Core.UartCloudSync.UartCloudConnectionContext? _uartConnectionContext;
        /// <summary>
        /// Optional. It is started after a CAN connect and stopped on CAN disconnect, and a failure
        /// in either step is only logged.
        /// </summary>
        private readonly Core.Can.Services.ICanCloudUploadService? _canCloudUploadService;
        private readonly PacksViewModel _packsViewModel;
        private readonly SystemViewModel _systemViewModel;
        private readonly InverterViewModel _inverterViewModel;
        private readonly FirmwareViewModel _firmwareViewModel;
        private readonly UuidProvisioningViewModel _uuidProvisioningViewModel;
        private readonly HistoryEventsViewModel _historyEventsViewModel;
        private readonly ParametersViewModel _parametersViewModel;
        private readonly CalibrationViewModel _calibrationViewModel;
        private readonly DebugInfoViewModel _debugInfoViewModel;
        private readonly OtaUpdateOverlayViewModel _otaOverlay;
        private readonly FirmwareUpdateConfirmViewModel _firmwareUpdateConfirmOverlay;
        /// <summary>
        /// May be null, so every log call goes through the null-conditional operator and logging
        /// never affects control flow.
        /// </summary>
        private readonly ILogger<MainViewModel>? _logger;
        /// <summary>
        /// These two fields are non-nullable although their constructor parameters default to null.
        /// The constructor throws ArgumentNullException when either is missing, so both are always
        /// set afterwards.
        /// </summary>
        private readonly Core.Provisioning.BmsProvisioningCommands _provisioningCommands;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Shared mutable state. The connect flows write board type, parameter protocol, device ID,
        /// UUID, firmware and hardware versions and IsCanTransport into it, and the disconnect
        /// flows reset it. The IsConnected setter reads IsCanTransport to decide which transport
        /// the child views are told about.
        /// </summary>
        private readonly Core.BmsCommunicationConfig _config;
        private readonly Core.Can.ICanTelemetryService _canTelemetryService;
        private readonly Core.Can.Pbs.Services.PbsTelemetryService _pbsTelemetryService;
        /// <summary>
        /// Optional CAN UDS services. ConnectCanUdsAsync refuses to start when the telemetry
        /// service is null, while the UDS client and the system service are each skipped on their
        /// own when absent.
        /// </summary>
        private readonly Core.Can.Uds.CanUdsTelemetryService? _canUdsTelemetryService;
        private readonly Core.Can.Uds.CanUdsFirmwareUpgradeService? _canUdsFirmwareUpgradeService;
        private readonly Core.Can.Uds.UdsSystemService? _udsSystemService;
        private readonly Core.Can.Uds.UdsClient? _udsClient;
        private readonly BmsControlViewModel _bmsControlViewModel;
        /// <summary>
        /// Tabs whose visibility changes at runtime are kept in fields, so the visibility helpers
        /// can compare and toggle them directly instead of searching Tabs by title.
        /// </summary>
        private readonly NavigationItem _bmsControlTab;
        private readonly NavigationItem _inverterTab;
        private readonly NavigationItem _parametersTab;
        private readonly DashboardViewModel _dashboardViewModel;
        /// <summary>
        /// Mirrors SelectedConnectionType for code outside this view model. The
        /// SelectedConnectionType setter writes it on every real change.
        /// </summary>
        private readonly Core.ConnectionContext _connectionContext;
        private readonly Core.Can.PcanConnectionSettings _pcanConnectionSettings;
        private readonly Core.Can.PcanChannelDiscovery _pcanChannelDiscovery;
        /// <summary>
        /// Starts at the enum's default value. The constructor passes this initial value to
        /// FirmwareViewModel, and later changes arrive through SelectedConnectionType.
        /// </summary>
        private ConnectionType _selectedConnectionType;
        /// <summary>
        /// True while the CAN settings dialog is open, so a second radio click or command cannot
        /// stack another dialog on top of it.
        /// </summary>
        private bool _canDialogOpen;
        private NavigationItem? _selectedTab;
        private ViewModelBase? _currentView;
        private bool _isConnected;
        private string? _version;
        private PackOption? _selectedPack;
        private string? _selectedPort;
        private string? _statusMessage;
        /// <summary>
        /// Records that parallel mode was entered while connected. OnExitParallelMode then runs
        /// only when there is a parallel session to undo.
        /// </summary>
        private bool _wasInParallelMode;
        private bool _isOtaUpdateInProgress;
        /// <summary>
        /// Click counter for HandleAppVersionClick. Together with _lastAppVersionClickTime it
        /// counts only clicks that come within ClickTimeoutSeconds of the previous one.
        /// </summary>
        private int _appVersionClickCount;
        private DateTime? _lastAppVersionClickTime;
        private const int ClickTimeoutSeconds = 2; // Reset counter if no click within 2 seconds
        private const string BmsControlTabTitle = "BMS Control";

        /// <summary>
        /// Assigned once, in the constructor. The order matters because Tabs[0] (Dashboard) is the
        /// fallback whenever the selected tab is hidden.
        /// </summary>
        public ObservableCollection<NavigationItem> Tabs { get; }

        /// <summary>
        /// Filled by the constructor with Pack 1 to Pack 16, whose SubIndex values are 1 to 16.
        /// </summary>
        public ObservableCollection<PackOption> Packs { get; } = new();

        /// <summary>
        /// Selected pack for operations (SubIndex 1-16)
        /// </summary>
        public PackOption? SelectedPack
        {
            get => _selectedPack;
            set
            {
                // SetProperty returns false for an unchanged value, so reselecting the current
                // pack does nothing, including no parallel-mode transition.
                if (SetProperty(ref _selectedPack, value))
                {
                    // Update SelectedPackSubIndex for trend analysis
                    if (value != null)
                    {
                        // The telemetry service uses this SubIndex for the pack it follows.
                        // PacksViewModel is told whether the selection is 255, the SubIndex this
                        // class treats as parallel mode.
                        _telemetryService.SelectedPackSubIndex = value.SubIndex;
                        _packsViewModel.IsParallelMode = value.SubIndex == 255;
                        
                        // Enter/exit parallel mode
                        if (value.SubIndex == 255 && IsConnected)
                        {
                            // Entering parallel mode needs a live connection. When disconnected,
                            // only PacksViewModel's flag is set here, and ConnectAsync calls
                            // OnEnterParallelMode after a later connect.
                            OnEnterParallelMode();
                        }
                        else if (IsConnected && _wasInParallelMode)
                        {
                            // Exit runs only after a recorded enter. For example, switching from
                            // Pack 3 to Pack 5 while connected takes neither branch and leaves
                            // telemetry running.
                            OnExitParallelMode();
                        }
                    }
                    // Raised even when value is null, since a null selection makes IsParallelMode
                    // false and re-enables navigation.
                    OnPropertyChanged(nameof(IsParallelMode));
                    OnPropertyChanged(nameof(CanNavigateAwayFromPacks));
                }
            }
        }

        /// <summary>
        /// A null selection counts as not parallel because the null-conditional comparison yields
        /// false.
        /// </summary>
        public bool IsParallelMode => SelectedPack?.SubIndex == 255;
        
        public bool CanNavigateAwayFromPacks => !IsParallelMode;
        /// <summary>
        /// Pack choice is locked while connected because the UART connect flow reads
        /// SelectedPack.SubIndex once and uses it for the UUID, provisioning and firmware reads.
        /// </summary>
        public bool CanSelectPack => !IsConnected;

        public ObservableCollection<string> AvailablePorts { get; } = new();

        public ConnectionType SelectedConnectionType
        {
            get => _selectedConnectionType;
            set
            {
                // Every mode flag and label below is derived from this value, so each one is
                // re-raised. The visibility and PBS helpers run after the context is written
                // because they read the same mode flags.
                if (SetProperty(ref _selectedConnectionType, value))
                {
                    _connectionContext.CurrentConnectionType = value;
                    OnPropertyChanged(nameof(IsUartMode));
                    OnPropertyChanged(nameof(IsCanMode));
                    OnPropertyChanged(nameof(IsCanUdsMode));
                    OnPropertyChanged(nameof(IsCanConnectMode));
                    OnPropertyChanged(nameof(CanConnectPanelLabel));
                    OnPropertyChanged(nameof(CanConnectionSummary));
                    OnPropertyChanged(nameof(ShowCanConnectionHint));
                    UpdateBmsControlTabVisibility();
                    UpdateInverterTabVisibility();
                    UpdatePbsMode();
                    _firmwareViewModel.SetConnectionType(value);
                    // ConnectCommand executes only in UART mode, so its enabled state and that of
                    // the other commands is re-evaluated after a mode switch.
                    RaiseCommandCanExecuteChanged();
                }
            }
        }

        public bool ShowCanConnectionHint => IsCanConnectMode && !IsConnected;

        /// <summary>
        /// Shows the PCAN channel as two uppercase hex digits and then the label PcanBaudRateOption
        /// gives for the baud rate. For example, channel 81 renders as 0x51.
        /// </summary>
        public string CanConnectionSummary =>
            $"0x{_pcanConnectionSettings.Channel:X2} · {Core.Can.PcanBaudRateOption.LabelFor(_pcanConnectionSettings.BaudRate)}";

        /// <summary>
        /// BMS Control tab — CAN modes, or UART in EV mode. Parameters tab hidden in CAN mode.
        /// </summary>
        private void UpdateBmsControlTabVisibility()
        {
            // BMS Control shows for CAN and CAN UDS, or for UART only once the connect flow has
            // detected an EV board and stored it in _config.BoardType.
            _bmsControlTab.IsVisible = IsCanConnectMode || (IsUartMode && _config.BoardType == Core.BoardType.EV);
            _parametersTab.IsVisible = !IsCanMode; // Hide Parameters in CAN mode
            // Falls back to Tabs[0] so the content area does not keep a hidden tab. This
            // assignment goes through the SelectedTab setter, whose guard ignores it while
            // parallel mode is active.
            if (!_bmsControlTab.IsVisible && SelectedTab == _bmsControlTab)
                SelectedTab = Tabs[0]; // Switch to Dashboard if BMS Control is hidden
            // Only plain CAN hides Parameters. In CAN UDS mode IsCanMode is false, so the
            // Parameters tab stays visible and selectable.
            if (IsCanMode && SelectedTab == _parametersTab)
                SelectedTab = Tabs[0]; // Switch away from Parameters if it was selected
        }

        /// <summary>
        /// Inverter tab — only when UART + connected + the config supports it.
        /// </summary>
        private void UpdateInverterTabVisibility()
        {
            // Depends on connection state, transport and config, so it is recomputed on connect,
            // disconnect, mode change and after UART board detection.
            _inverterTab.IsVisible = IsConnected && IsUartMode && _config.SupportsInverterTab;

            if (!_inverterTab.IsVisible && SelectedTab == _inverterTab)
                SelectedTab = Tabs[0];
        }

        /// <summary>
        /// Backing field for the user's PBS toggle. It takes effect only while IsCanMode is true;
        /// see IsPbsActive.
        /// </summary>
        private bool _isPbsEnabled;

        /// <summary>True in CAN mode with PBS enabled.</summary>
        public bool IsPbsActive => IsCanMode && IsPbsEnabled;

        /// <summary>
        /// Pushes the effective PBS state to the PBS telemetry service and to the dashboard and BMS
        /// Control views. Turning PBS off also resets the PBS service, so switching from CAN to
        /// another mode or clearing the toggle drops stale PBS data. It is called from the
        /// constructor, on every mode change and on every toggle change.
        /// </summary>
        private void UpdatePbsMode()
        {
            bool active = IsPbsActive;
            _pbsTelemetryService.Enabled = active;
            if (!active) _pbsTelemetryService.Reset();
            _dashboardViewModel.IsPbsMode = active;
            _bmsControlViewModel.IsPbsMode = active;
            OnPropertyChanged(nameof(IsPbsActive));
        }

        public bool IsUartMode
        {
            // Setting true selects the mode and setting false is ignored, so only the newly chosen
            // mode writes SelectedConnectionType. The CAN and CAN UDS properties below follow the
            // same pattern.
            get => _selectedConnectionType == ConnectionType.Uart;
            set { if (value) SelectedConnectionType = ConnectionType.Uart; }
        }

        public bool IsCanMode
        {
            get => _selectedConnectionType == ConnectionType.Can;
            set { if (value) SelectedConnectionType = ConnectionType.Can; }
        }

        public bool IsCanUdsMode
        {
            get => _selectedConnectionType == ConnectionType.CanUds;
            set { if (value) SelectedConnectionType = ConnectionType.CanUds; }
        }

        public bool IsPbsEnabled
        {
            get => _isPbsEnabled;
            set
            {
                // Hand-written equality check. The early return means UpdatePbsMode, and the PBS
                // reset it can trigger, runs only on a real change.
                if (_isPbsEnabled == value) return;
                _isPbsEnabled = value;
                OnPropertyChanged(nameof(IsPbsEnabled));
                UpdatePbsMode();
            }
        }

        public DashboardViewModel Dashboard => _dashboardViewModel;

        /// <summary>CAN or CAN UDS chosen on the radios.</summary>
        public bool IsCanConnectMode => IsCanMode || IsCanUdsMode;

        public string CanConnectPanelLabel => IsCanUdsMode ? "PCAN UDS" : "PCAN USB";

        public string? SelectedPort
        {
            get => _selectedPort;
            // A port change re-checks the commands whose CanExecute reads the port.
            set
            {
                // ConnectCommand's CanExecute needs a non-empty port, so a port change
                // re-evaluates it together with the other commands.
                if (SetProperty(ref _selectedPort, value))
                    RaiseCommandCanExecuteChanged();
            }
        }
        /// <summary>
        /// Version is assigned once in the constructor from the assembly version.
        /// </summary>
        public string? Version { get => _version; set => SetProperty(ref _version, value); }
        public string? SerialNumber { get => _serialNumber; set => SetProperty(ref _serialNumber, value); }

        public ConnectionType CurrentConnectionType => _selectedConnectionType;

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                // The first calls below this comment pass IsConnected down to every child view.
                // The connection state carries the transport, so IsCanTransport must be set before
                // IsConnected changes.
                if (SetProperty(ref _isConnected, value))
                {
                    // PacksViewModel takes a plain bool, while every other child receives an
                    // AppConnectionState object built below.
                    _packsViewModel.IsConnected = value;
                    // When connecting, the transport is Can or Uart depending on
                    // _config.IsCanTransport. For example, ConnectCanAsync sets IsCanTransport to
                    // true before IsConnected, so the children receive Connected(Can).
                    var conn = value
                        ? Core.Connection.AppConnectionState.Connected(
                            _config.IsCanTransport ? Core.Connection.BmsConnectionTransport.Can : Core.Connection.BmsConnectionTransport.Uart)
                        : Core.Connection.AppConnectionState.Disconnected;
                    // Every child view model is notified synchronously on the caller's thread, in
                    // this fixed order, before the dashboard snapshot is cleared.
                    _systemViewModel.OnConnectionStateChanged(conn);
                    _inverterViewModel.OnConnectionStateChanged(conn);
                    _firmwareViewModel.OnConnectionStateChanged(conn);
                    _historyEventsViewModel.OnConnectionStateChanged(conn);
                    _uuidProvisioningViewModel.OnConnectionStateChanged(conn);
                    _bmsControlViewModel.OnConnectionStateChanged(conn);
                    _parametersViewModel.OnConnectionStateChanged(conn);
                    _calibrationViewModel.OnConnectionStateChanged(conn);
                    _debugInfoViewModel.OnConnectionStateChanged(conn);
                    
                    // Clear dashboard when disconnecting to prevent stale/invalid data from showing patterns
                    if (!value)
                        _telemetryService.ClearSnapshot();
                    
                    // The derived display properties, the Inverter tab visibility and the command
                    // states are refreshed last, after every child has seen the new state.
                    OnPropertyChanged(nameof(ConnectionStatus));
                    OnPropertyChanged(nameof(ConnectionDotColor));
                    OnPropertyChanged(nameof(CanSelectPack));
                    OnPropertyChanged(nameof(ShowCanConnectionHint));
                    OnPropertyChanged(nameof(CanConnectionSummary));
                    UpdateInverterTabVisibility();
                    RaiseCommandCanExecuteChanged();
                }
            }
        }

        public bool IsOtaUpdateInProgress
        {
            get => _isOtaUpdateInProgress;
            private set
            {
                // Command availability depends on this flag, so a real change re-evaluates
                // Connect, Disconnect, tab selection, port refresh and the CAN dialog command.
                if (SetProperty(ref _isOtaUpdateInProgress, value))
                {
                    RaiseCommandCanExecuteChanged();
                }
            }
        }

        public OtaUpdateOverlayViewModel OtaOverlay => _otaOverlay;

        public FirmwareUpdateConfirmViewModel FirmwareUpdateConfirmOverlay => _firmwareUpdateConfirmOverlay;
        
        public string ConnectionStatus => IsConnected ? "Connected" : "Disconnected";
        public string ConnectionDotColor => IsConnected ? "#10B981" : "#9CA3AF";
        public string? StatusMessage
        {
            get => _statusMessage;
            set
            {
                // CenterStatusText and CenterStatusColor are computed from StatusMessage, so a
                // real change re-raises them too.
                if (SetProperty(ref _statusMessage, value))
                {
                    OnPropertyChanged(nameof(StatusMessage));
                    OnPropertyChanged(nameof(CenterStatusText));
                    OnPropertyChanged(nameof(CenterStatusColor));
                }
            }
        }
        
        public string CenterStatusText => StatusMessage ?? string.Empty;
        /// <summary>
        /// Any non-null StatusMessage gets the red color, including success messages such as the
        /// OTA and provisioning confirmations.
        /// </summary>
        public string CenterStatusColor => StatusMessage != null ? "#EF4444" : "#6B7280"; // Red when error, gray when empty

        public NavigationItem? SelectedTab
        {
            get => _selectedTab;
            set
            {
                // Block tab switching when in parallel mode (except Packs tab)
                if (IsParallelMode && value != null && value.Title != "Packs")
                    return;

                // The guard above compares titles, so in parallel mode only a NavigationItem
                // titled Packs, or null, gets through. After a change, CurrentView follows the
                // tab's ViewModel, and UUID Provisioning and Parameters get an OnTabActivated call
                // each time they are selected.
                if (SetProperty(ref _selectedTab, value))
                {
                    // Trace output to the console for every tab change, alongside the ILogger used
                    // elsewhere in this class.
                    Console.WriteLine($"MainViewModel: SelectedTab changed to '{_selectedTab?.Title}'");
                    Console.WriteLine($"MainViewModel: ViewModel type = {_selectedTab?.ViewModel?.GetType().Name ?? "null"}");
                    CurrentView = _selectedTab?.ViewModel;
                    Console.WriteLine($"MainViewModel: CurrentView set to {CurrentView?.GetType().Name ?? "null"}");

                    if (_selectedTab?.ViewModel is UuidProvisioningViewModel uuidVm)
                        uuidVm.OnTabActivated();
                    else if (_selectedTab?.ViewModel is ParametersViewModel paramsVm)
                        paramsVm.OnTabActivated();
                }
            }
        }
        
        public ViewModelBase? CurrentView
        {
            get => _currentView;
            set => SetProperty(ref _currentView, value);
        }

        /// <summary>
        /// Commands are assigned once in the constructor. RaiseCommandCanExecuteChanged refreshes
        /// the five that have a CanExecute predicate.
        /// </summary>
        public ICommand SelectTabCommand { get; }
        public ICommand RefreshPortsCommand { get; }
        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand OpenCanConnectionDialogCommand { get; }
        public ICommand ShowUpdateDialogTestCommand { get; }
        public ICommand AppVersionClickCommand { get; }
        public ICommand ShowProvisioningTestCommand { get; }

        /// <summary>
        /// Backing field for SerialNumber. It is declared after the commands, but like every field
        /// initializer it runs before the constructor body.
        /// </summary>
        private string? _serialNumber = "RalvaRix-001";

        /// <summary>
        /// Built by dependency injection. Most dependencies are required and throw
        /// ArgumentNullException when null. The CAN UDS services, the UART cloud-sync services, the
        /// CAN cloud upload service and the logger may be null. The body wires the child view
        /// models together, builds the pack list, tab list and commands, then selects the first tab
        /// and applies the initial visibility and PBS state.
        /// </summary>
        public MainViewModel(
            DashboardViewModel dashboardViewModel,
            PacksViewModel packsViewModel,
            RealtimeViewModel realtimeViewModel,
            ParametersViewModel parametersViewModel,
            HistoryEventsViewModel historyEventsViewModel,
            SystemViewModel systemViewModel,
            InverterViewModel inverterViewModel,
            FirmwareViewModel firmwareViewModel,
            DebugInfoViewModel debugInfoViewModel,
            UuidProvisioningViewModel uuidProvisioningViewModel,
            CalibrationViewModel calibrationViewModel,
            BmsControlViewModel bmsControlViewModel,
            TelemetryService telemetryService,
            Core.ISerialService serialService,
            Core.BmsClient bmsClient,
            FirmwareOtaService otaService,
            OtaUpdateOverlayViewModel otaOverlay,
            FirmwareUpdateConfirmViewModel firmwareUpdateConfirmOverlay,
            Core.Can.ICanTelemetryService canTelemetryService,
            Core.Can.Pbs.Services.PbsTelemetryService pbsTelemetryService,
            Core.Can.Uds.CanUdsTelemetryService? canUdsTelemetryService,
            Core.Can.Uds.CanUdsFirmwareUpgradeService? canUdsFirmwareUpgradeService,
            Core.Can.Uds.UdsSystemService? udsSystemService,
            Core.Can.Uds.UdsClient? udsClient,
            Core.BmsCommunicationConfig config,
            Core.ConnectionContext connectionContext,
            Core.Can.PcanConnectionSettings pcanConnectionSettings,
            Core.Can.PcanChannelDiscovery pcanChannelDiscovery,
            Core.UartCloudSync.Services.UartCloudRealtimeSyncService? uartRealtimeSyncService = null,
            Core.UartCloudSync.Services.UartCloudDebugSyncService? uartDebugSyncService = null,
            Core.UartCloudSync.UartCloudConnectionContext? uartConnectionContext = null,
            Core.Can.Services.ICanCloudUploadService? canCloudUploadService = null,
            ILogger<MainViewModel>? logger = null,
            Core.Provisioning.BmsProvisioningCommands? provisioningCommands = null,
            IServiceProvider? serviceProvider = null)
        {
            // realtimeViewModel is only validated and placed in a tab. No field keeps it.
            ArgumentNullException.ThrowIfNull(dashboardViewModel);
            _packsViewModel = packsViewModel ?? throw new ArgumentNullException(nameof(packsViewModel));
            _dashboardViewModel = dashboardViewModel;
            ArgumentNullException.ThrowIfNull(realtimeViewModel);
            ArgumentNullException.ThrowIfNull(parametersViewModel);
            _historyEventsViewModel = historyEventsViewModel ?? throw new ArgumentNullException(nameof(historyEventsViewModel));
            _parametersViewModel = parametersViewModel ?? throw new ArgumentNullException(nameof(parametersViewModel));
            _calibrationViewModel = calibrationViewModel ?? throw new ArgumentNullException(nameof(calibrationViewModel));
            _debugInfoViewModel = debugInfoViewModel ?? throw new ArgumentNullException(nameof(debugInfoViewModel));
            _systemViewModel = systemViewModel ?? throw new ArgumentNullException(nameof(systemViewModel));
            _inverterViewModel = inverterViewModel ?? throw new ArgumentNullException(nameof(inverterViewModel));
            _firmwareViewModel = firmwareViewModel ?? throw new ArgumentNullException(nameof(firmwareViewModel));
            ArgumentNullException.ThrowIfNull(debugInfoViewModel);
            _uuidProvisioningViewModel = uuidProvisioningViewModel ?? throw new ArgumentNullException(nameof(uuidProvisioningViewModel));
            ArgumentNullException.ThrowIfNull(calibrationViewModel);
            _bmsControlViewModel = bmsControlViewModel ?? throw new ArgumentNullException(nameof(bmsControlViewModel));
            // Created before Tabs exists because these same instances are inserted into Tabs and
            // then toggled through the fields. BMS Control and Inverter start hidden until a mode
            // or connection makes them visible.
            _bmsControlTab = new NavigationItem { Title = BmsControlTabTitle, ViewModel = bmsControlViewModel, IsVisible = false };
            _inverterTab = new NavigationItem { Title = "Inverter", ViewModel = inverterViewModel, IsVisible = false };
            _parametersTab = new NavigationItem { Title = "Parameters", ViewModel = parametersViewModel };
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
            _otaService = otaService ?? throw new ArgumentNullException(nameof(otaService));
            _otaOverlay = otaOverlay ?? throw new ArgumentNullException(nameof(otaOverlay));
            _firmwareUpdateConfirmOverlay = firmwareUpdateConfirmOverlay ?? throw new ArgumentNullException(nameof(firmwareUpdateConfirmOverlay));
            _canTelemetryService = canTelemetryService ?? throw new ArgumentNullException(nameof(canTelemetryService));
            // CAN telemetry snapshots are routed into the shared telemetry service from
            // construction onwards, whether or not CAN mode is selected.
            _canTelemetryService.OnDashboardUpdated += OnCanDashboardUpdated;
            _pbsTelemetryService = pbsTelemetryService ?? throw new ArgumentNullException(nameof(pbsTelemetryService));
            _canUdsTelemetryService = canUdsTelemetryService;
            if (_canUdsTelemetryService != null)
            {
                _canUdsTelemetryService.OnDashboardUpdated += OnCanUdsDashboardUpdated;
            }
            _canUdsFirmwareUpgradeService = canUdsFirmwareUpgradeService;
            if (_canUdsFirmwareUpgradeService != null)
            {
                // The firmware upgrade service gets a callback to this view model's client-side
                // disconnect, so it can close the CAN UDS session and reset _config and
                // IsConnected after an upgrade.
                _canUdsFirmwareUpgradeService.DisconnectAfterUpgradeAsync = DisconnectCanUdsAfterFirmwareUpgradeAsync;
            }
            _udsSystemService = udsSystemService;
            _udsClient = udsClient;
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));
            _pcanConnectionSettings = pcanConnectionSettings ?? throw new ArgumentNullException(nameof(pcanConnectionSettings));
            _pcanChannelDiscovery = pcanChannelDiscovery ?? throw new ArgumentNullException(nameof(pcanChannelDiscovery));
            _uartRealtimeSyncService = uartRealtimeSyncService;
            _uartDebugSyncService = uartDebugSyncService;
            _uartConnectionContext = uartConnectionContext;
            _canCloudUploadService = canCloudUploadService;
            _logger = logger;
            _provisioningCommands = provisioningCommands ?? throw new ArgumentNullException(nameof(provisioningCommands));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            
            // Get version from assembly
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            _version = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v1.0.0";
            
            // Set SystemViewModel reference in FirmwareViewModel
            _firmwareViewModel.SetSystemViewModel(_systemViewModel);
            // Gives FirmwareViewModel the initial connection type. Later changes come from the
            // SelectedConnectionType setter.
            _firmwareViewModel.SetConnectionType(SelectedConnectionType);
            
            // Set MainViewModel and SystemViewModel reference in HistoryEventsViewModel
            _historyEventsViewModel.SetMainViewModel(this);
            _historyEventsViewModel.SetSystemViewModel(_systemViewModel);
            
            // Set IsConnected for PacksViewModel (required for button enable/disable)
            _packsViewModel.IsConnected = IsConnected;
            // Both values are false here, because nothing is connected and no pack has been
            // selected yet.
            _packsViewModel.IsParallelMode = IsParallelMode;
            
            // BmsControlViewModel needs initial Connected = false
            _bmsControlViewModel.OnConnectionStateChanged(Core.Connection.AppConnectionState.Disconnected);
            
            // Initialize packs (16 packs)
            for (ushort i = 1; i <= 16; i++)
            {
                // The loop counter is a ushort because SubIndex is later read into a ushort pack
                // index for BMS client calls.
                Packs.Add(new PackOption { Name = $"Pack {i}", SubIndex = i });
            }
            // Selecting Pack 1 through the property sets the telemetry SubIndex to 1. No parallel
            // transition runs because IsConnected is still false.
            SelectedPack = Packs.Count > 0 ? Packs[0] : null;
            
            // Initialize ports
            RefreshAvailablePorts();

            // Initialize navigation tabs
            Console.WriteLine("MainViewModel: Initializing navigation tabs");
            Console.WriteLine($"MainViewModel: SystemViewModel instance = {systemViewModel?.GetType().Name ?? "null"}");
            // Order sets the fallback: Tabs[0] is Dashboard. Debug Info and Config are revealed
            // later by HandleAppVersionClick, and UUID Provisioning is not made visible by this
            // class.
            Tabs = new ObservableCollection<NavigationItem>
            {
                new NavigationItem { Title = "Dashboard", ViewModel = dashboardViewModel },
                new NavigationItem { Title = "Realtime", ViewModel = realtimeViewModel },
                _bmsControlTab,
                _inverterTab,
                _parametersTab,
                new NavigationItem { Title = "History & Events", ViewModel = _historyEventsViewModel },
                new NavigationItem { Title = "System", ViewModel = systemViewModel },
                new NavigationItem { Title = "Firmware", ViewModel = firmwareViewModel },
                new NavigationItem { Title = "Debug Info", ViewModel = debugInfoViewModel, IsVisible = false }, // Hidden by default, shown on 7 version clicks
                new NavigationItem { Title = "UUID Provisioning", ViewModel = uuidProvisioningViewModel, IsVisible = false }, // Hidden by default
                new NavigationItem { Title = "Config", ViewModel = calibrationViewModel, IsVisible = false }, // Hidden by default, shown on 7 version clicks
            };
            Console.WriteLine($"MainViewModel: Created {Tabs.Count} navigation items");
            
            // Initialize commands
            SelectTabCommand = new RelayCommand<NavigationItem>(
                tab => 
                { 
                    if (IsOtaUpdateInProgress) return;
                    // Allow Packs tab even in parallel mode
                    if (tab?.Title == "Packs" || !IsParallelMode)
                        SelectedTab = tab;
                },
                tab => tab != null && !IsOtaUpdateInProgress && (tab.Title == "Packs" || !IsParallelMode));
            RefreshPortsCommand = new RelayCommand<object>(
                _ => RefreshAvailablePorts(),
                _ => !IsConnected);

            // Connect is enabled only in UART mode with a chosen port. CAN and CAN UDS connect
            // through OpenCanConnectionDialogCommand instead.
            ConnectCommand = new RelayCommand<object>(
                _ => ConnectAsync(),
                _ => !IsConnected && !IsOtaUpdateInProgress && IsUartMode && !string.IsNullOrEmpty(SelectedPort));

            DisconnectCommand = new RelayCommand<object>(
                _ => DisconnectAsync(),
                _ => IsConnected && !IsOtaUpdateInProgress);

            // The parameter may be a ConnectionType or its name as a string; see OnCanRadioClicked
            // for how it is resolved.
            OpenCanConnectionDialogCommand = new RelayCommand<object?>(
                p => OnCanRadioClicked(p),
                _ => !IsConnected && !IsOtaUpdateInProgress);

            // Preview commands with no CanExecute. The first shows the app update dialog through
            // App, and the provisioning one opens the provisioning dialog with an empty UUID and
            // discards its result.
            ShowUpdateDialogTestCommand = new RelayCommand<object>(async _ => await App.PreviewUpdateDialogAsync());
            AppVersionClickCommand = new RelayCommand<object>(_ => HandleAppVersionClick());
            ShowProvisioningTestCommand = new RelayCommand<object>(_ => _ = ShowProvisioningDialogAsync(string.Empty));
            // Error subscription
            _serialService.ErrorOccurred += OnSerialServiceError;
            
            // Set initial tab
            SelectedTab = Tabs[0];
            // Visibility and PBS state are applied only after Tabs and the first selection exist,
            // because these helpers read and may reassign SelectedTab to Tabs[0].
            UpdateBmsControlTabVisibility();
            UpdateInverterTabVisibility();
            UpdatePbsMode();
        }

        /// <summary>
        /// Rebuilds the port list from the serial service. An existing selection is kept even if
        /// the port is missing from the new list, and the first port is picked only when nothing is
        /// selected, so an empty list leaves SelectedPort unchanged.
        /// </summary>
        private void RefreshAvailablePorts()
        {
            AvailablePorts.Clear();
            var ports = _serialService.GetAvailablePorts();
            foreach (var port in ports)
            {
                AvailablePorts.Add(port);
            }
            if (string.IsNullOrEmpty(SelectedPort) && AvailablePorts.Count > 0)
            {
                SelectedPort = AvailablePorts[0];
            }
        }

        /// <summary>
        /// Both CAN paths feed the same telemetry service, so the dashboard reads a single source
        /// whatever the transport.
        /// </summary>
        private void OnCanDashboardUpdated(DashboardSnapshotResponse snapshot)
        {
            _telemetryService.InjectSnapshot(snapshot);
        }

        private void OnCanUdsDashboardUpdated(DashboardSnapshotResponse snapshot)
        {
            _telemetryService.InjectSnapshot(snapshot);
        }

        /// <summary>
        /// Dispatches on the selected mode. The UART path queues its work on a thread-pool task and
        /// returns at once, so the caller never waits, and results appear only through IsConnected,
        /// StatusMessage and the log.
        /// </summary>
        private void ConnectAsync()
        {
            if (IsCanUdsMode) { ConnectCanUdsAsync(); return; }
            if (IsCanMode) { ConnectCanAsync(); return; }
            // Guards direct calls; ConnectCommand's CanExecute already requires a port.
            if (string.IsNullOrEmpty(SelectedPort)) return;
            
            // Sequence: open the port, read the UUID and device ID into _config, check
            // provisioning, read the firmware version and check for OTA, then on the UI thread set
            // IsConnected, run any accepted update, start telemetry and start cloud sync. Any
            // exception that escapes these steps reaches the outer catch, which closes the port.
            Task.Run(async () =>
            {
                try
                {
                    // Reopen the serial port if it is already open
                    if (_serialService.IsConnected)
                        await _serialService.DisconnectAsync();
                    // Opens the selected port at 115200 baud, the rate passed for every UART
                    // connect in this class.
                    await _serialService.ConnectAsync(SelectedPort, 115200);

                    // Read once, so every later step talks to the same pack. Pack 1 is used when
                    // nothing is selected.
                    ushort packSubIndex = SelectedPack?.SubIndex ?? 1;

                    // Get UUID from BMS BEFORE connecting UART cloud sync services
                    // This ensures UUID is available for cloud upload context
                    string? cachedUuid = null;
                    // Best-effort block. A throw leaves cachedUuid null and the board type
                    // unchanged, and the provisioning check below then fetches the UUID itself.
                    try
                    {
                        var productionInfo = await _bmsClient.GetUuidAsync(packSubIndex);
                        // A failed status or a blank UUID leaves cachedUuid null, but DeviceId
                        // from the same response is still used below for board detection.
                        if (productionInfo.IsSuccess && !string.IsNullOrWhiteSpace(productionInfo.Uuid))
                        {
                            cachedUuid = productionInfo.Uuid;
                            _logger?.LogInformation("Fetched UUID from BMS: {Uuid}", cachedUuid);
                            
                            // Set BoardUuid in connection context for UART cloud sync BEFORE starting services
                            if (_uartConnectionContext != null && !string.IsNullOrEmpty(cachedUuid))
                            {
                                _uartConnectionContext.BoardUuid = cachedUuid;
                            }
                        }
                        else
                        {
                            _logger?.LogWarning("Failed to fetch UUID from BMS (Status: 0x{Status:X2}), using default BoardId", productionInfo.Status);
                        }
                        
                        // Detect board type from DeviceID and set config
                        // Use DeviceId from BMS response, not cachedUuid
                        var deviceId = productionInfo.DeviceId ?? string.Empty;
                        // Board type, device type code and parameter protocol are all derived from
                        // the DeviceId string by static helpers on BmsCommunicationConfig. An
                        // empty string is passed when DeviceId is null.
                        var boardType = Core.BmsCommunicationConfig.IsEvBoardDeviceId(deviceId) 
                            ? Core.BoardType.EV 
                            : Core.BoardType.Standard;
                        // BoardType decides whether UART shows the BMS Control tab, so the tabs
                        // are refreshed on the UI thread just below.
                        _config.BoardType = boardType;
                        _logger?.LogInformation("Board type detected: {BoardType} (DeviceId: '{DeviceId}')", boardType, deviceId);

                        // Store device type code for filtering
                        _config.DeviceTypeCode = Core.BmsCommunicationConfig.ExtractDeviceTypeCode(
                            deviceId);
                        _config.DeviceId = productionInfo.DeviceId;
                        _config.DeviceUuid = cachedUuid;
                        
                        // Detect parameter protocol (Standard or EV110) based on DeviceIdentifier
                        // Use DeviceId from BMS response, not cachedUuid
                        _config.ParameterProtocol = Core.BmsCommunicationConfig.DetectParameterProtocol(deviceId);
                        _logger?.LogInformation("Parameter protocol: {Protocol} (DeviceId: '{DeviceId}', TypeCode: {TypeCode})", 
                            _config.ParameterProtocol, deviceId, _config.DeviceTypeCode != null ? $"0x{_config.DeviceTypeCode.Value:X2}" : "null");
                        
                        // Update tab visibility based on board type
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Runs on the UI thread because it may reassign SelectedTab, which
                            // changes bound properties.
                            UpdateBmsControlTabVisibility();
                            UpdateInverterTabVisibility();
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Error fetching UUID from BMS, using default BoardId");
                    }
                    
                    // Check if device is provisioned BEFORE connecting UART cloud sync services
                    // This prevents cloud sync from starting if provisioning is required
                    var isProvisioned = await CheckAndHandleProvisioningAsync(packSubIndex, cachedUuid);
                    
                    // When provisioning fails or is cancelled, the port is closed with
                    // DisconnectAsync and nothing else starts, unless the SkipProvisioningCheck
                    // debug flag lets the flow go on.
                    if (!isProvisioned)
                    {
                        if (Core.Debug.AppDebugFlags.SkipProvisioningCheck)
                        {
                            _logger?.LogWarning("Skipping provisioning check (debug mode) - continuing connection");
                        }
                        else
                        {
                            _logger?.LogWarning("Provisioning check failed or cancelled - disconnecting device");
                            // DisconnectAsync resets _config and closes the port on its own task.
                            // This task returns without waiting for it.
                            DisconnectAsync();
                            return; // Exit early - device not provisioned
                        }
                    }
                    
                    _logger?.LogInformation("Device is provisioned - proceeding with normal connection flow");
                    
                    // Version read failure must not stop telemetry: it is still started below.
                    string? currentVersion = null;
                    string? deviceTypeHex = null;
                    FirmwareMetadataResponse? updateAvailable = null;
                    // A throw from ReadManufacturerInfoAsync skips the device-type read and the
                    // OTA check and leaves updateAvailable null, so no update is offered.
                    try
                    {
                        // The same pack as the rest of the connect flow, even if the selection
                        // changes meanwhile.
                        var manufacturerInfo = await _bmsClient.ReadManufacturerInfoAsync(packSubIndex);
                        currentVersion = manufacturerInfo.FormatFirmwareVersion();
                        // Keep _config in sync for UI (FirmwareVersionText) and any header building
                        _config.FirmwareVersionText = currentVersion;
                        _config.SetHardwareVersion(manufacturerInfo.HardwareMajorVersion, manufacturerInfo.HardwareMinorVersion);
                        _config.SetFirmwareVersion(manufacturerInfo.FirmwareMajorVersion, manufacturerInfo.FirmwareMinorVersion, manufacturerInfo.FirmwarePatchVersion);
                        _logger?.LogInformation("Current firmware version: {Version}, HW: {HwMajor}.{HwMinor}",
                            currentVersion, manufacturerInfo.HardwareMajorVersion, manufacturerInfo.HardwareMinorVersion);
                        
                        // Extract device type for the OTA check
                        try
                        {
                            // The UUID request is repeated only to get DeviceId for the OTA device
                            // type. If it throws, deviceTypeHex stays null and the OTA check is
                            // made with a null device type.
                            var deviceTypeInfo = await _bmsClient.GetUuidAsync(packSubIndex);
                            var deviceId = deviceTypeInfo.DeviceId ?? string.Empty;
                            deviceTypeHex = Core.BmsCommunicationConfig.ExtractDeviceTypeHex(deviceId);
                            if (!string.IsNullOrEmpty(deviceTypeHex))
                            {
                                _logger?.LogInformation("Device type for OTA: {DeviceType}", deviceTypeHex);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Failed to extract device type for OTA - will use generic firmware check");
                        }

                        // Fixed 100 ms pauses bracket the OTA check, and the catch below waits as
                        // well, so success and failure take the same path timing.
                        await Task.Delay(100);

                        try
                        {
                            updateAvailable = await _otaService.CheckForUpdateAsync(currentVersion, deviceTypeHex);
                            
                            // Check if this is a "NO_UPDATE_NEEDED" response (OTA check successful, no update needed)
                            if (updateAvailable != null && updateAvailable.Version == "NO_UPDATE_NEEDED")
                            {
                                _logger?.LogInformation("OTA check successful - no update needed");
                                updateAvailable = null; // Convert to null to skip OTA flow
                            }
                            
                            await Task.Delay(100);
                            // RTC auto-refresh is paused only when an update will be offered. The
                            // UI-thread block below resumes it when the port dropped, on decline,
                            // after applying and on an OTA exception.
                            if (updateAvailable != null)
                            {
                                _logger?.LogInformation("OTA update available: {Version}, pausing RTC auto-refresh", updateAvailable.Version);
                                _systemViewModel.PauseAutoRefresh(); // Pause and reset RTC polling to prevent race condition
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "OTA check failed (e.g. offline or network error); continuing without firmware update");
                            updateAvailable = null;
                            // Brief delay before continuing to let any UART operations settle
                            await Task.Delay(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error reading manufacturer info from BMS before connection");
                    }
                    
                    // Update UI state, handle OTA and start telemetry
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // IsCanTransport must be false before IsConnected changes, because the
                        // IsConnected setter reads it to tell the children the transport is Uart.
                        if (_serialService.IsConnected)
                            _config.IsCanTransport = false;
                        IsConnected = _serialService.IsConnected;
                        // If the port dropped during the earlier reads, OTA, telemetry and cloud
                        // sync are all skipped, and RTC auto-refresh is no longer held paused.
                        if (!IsConnected)
                        {
                            _systemViewModel.ResumeAutoRefresh();
                            return;
                        }

                        try
                        {
                            if (updateAvailable != null)
                            {
                                _logger?.LogInformation("OTA update available: {Version}", updateAvailable.Version);

                                // A decline, the accepted path and the catch below each resume
                                // RTC auto-refresh.
                                if (!await ShowOtaUpdateConfirmationAsync(updateAvailable, currentVersion))
                                {
                                    _logger?.LogInformation("User declined OTA update");
                                    _systemViewModel.ResumeAutoRefresh();
                                }
                                else
                                {
                                    _logger?.LogInformation("User confirmed - starting OTA update to version: {Version}", updateAvailable.Version);
                                    // Setting this flag disables connect, disconnect, tab
                                    // selection, port refresh and the CAN dialog command while the
                                    // flash runs.
                                    IsOtaUpdateInProgress = true;
                                    _otaOverlay.IsVisible = true;

                                    // The Progress instance is created here on the UI thread, and
                                    // each report is also posted through Dispatcher.UIThread
                                    // before the overlay is updated.
                                    var progress = new Progress<FirmwareFlashProgress>(p =>
                                    {
                                        Dispatcher.UIThread.Post(() => _otaOverlay.UpdateProgress(p));
                                    });

                                    var success = await _otaService.ApplyUpdateAsync(updateAvailable, progress, currentVersion);

                                    // RTC refresh is resumed and the overlay hidden before the
                                    // result is checked, so success and failure both leave them in
                                    // the same state.
                                    _systemViewModel.ResumeAutoRefresh();
                                    IsOtaUpdateInProgress = false;
                                    _otaOverlay.IsVisible = false;

                                    if (success)
                                    {
                                        // Disconnect after successful OTA update to allow device reboot and reconnection
                                        _logger?.LogInformation("UART: OTA update completed - disconnecting to allow device reboot");
                                        // After a successful flash the UART session is closed so
                                        // the device can reboot, and nothing more is started below.
                                        DisconnectAsync();
                                        StatusMessage = "Firmware updated successfully - please reconnect to device";
                                        _logger?.LogInformation("UART: OTA update completed successfully - user should reconnect");
                                    }
                                    else
                                    {
                                        StatusMessage = "Firmware update failed - check logs for details";
                                        _logger?.LogWarning("OTA update failed");
                                    }
                                    // Clears the status 10 seconds later, whatever message is
                                    // showing by then.
                                    _ = Task.Delay(10000).ContinueWith(_ => Dispatcher.UIThread.Post(() => StatusMessage = null));
                                    // After a successful flash the lambda stops here. After a
                                    // failed flash it falls through and starts telemetry and cloud
                                    // sync as for a normal connect.
                                    if (success)
                                        return;
                                }
                            }
                            else
                            {
                                _logger?.LogInformation("No OTA update available");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, "Error during OTA update");
                            _systemViewModel.ResumeAutoRefresh();
                        }

                        if (Core.Debug.AppDebugFlags.SkipUuidCheck || Core.Debug.AppDebugFlags.SkipProvisioningCheck)
                        {
                            _logger?.LogWarning("DEBUG MODE ACTIVE: UUID/Provisioning checks bypassed");
                        }

                        // In parallel mode per-pack telemetry is not started; OnEnterParallelMode
                        // stops it and moves to the Packs tab instead. Otherwise telemetry starts
                        // with a two-second TimeSpan.
                        if (IsParallelMode)
                            OnEnterParallelMode();
                        else
                            _telemetryService.Start(TimeSpan.FromSeconds(2));

                        // Start UART cloud sync services AFTER provisioning check passes
                        // This ensures UUID is available and device is provisioned
                        try
                        {
                            // Realtime and then debug sync start in sequence. A throw from the
                            // first skips the second, and either failure is only logged, so the
                            // connection stays up.
                            if (_uartRealtimeSyncService != null)
                            {
                                await _uartRealtimeSyncService.StartAsync();
                                _logger?.LogInformation("UART cloud sync services started (realtime)");
                            }

                            if (_uartDebugSyncService != null)
                            {
                                await _uartDebugSyncService.StartAsync();
                                _logger?.LogInformation("UART cloud sync services started (debug)");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Failed to start UART cloud sync services");
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Reached when the port cannot be opened or the UI-thread block throws outside
                    // its own try blocks. The port is closed before the UI is updated, and a
                    // failure to close is only logged.
                    _logger?.LogError(ex, "Connection failed");
                    try
                    {
                        // Ensure serial port is properly closed on connection failure
                        await _serialService.DisconnectAsync();
                    }
                    catch (Exception disconnectEx)
                    {
                        _logger?.LogWarning(disconnectEx, "Failed to close serial port after connection failure");
                    }
                    
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        IsConnected = false;
                        StatusMessage = $"Connection failed: {ex.Message}";
                    });
                    // Clears the failure message 5 seconds later, whatever message is showing by
                    // then.
                    _ = Task.Delay(5000).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusMessage = null));
                }
            });
        }

        /// <summary>
        /// Fire-and-forget CAN connect. It resets PBS data, starts CAN telemetry and then the
        /// optional cloud upload, and finally reports the telemetry service's IsConnected on the UI
        /// thread. A start that returns without connecting just leaves IsConnected false with no
        /// status message; only an exception sets one.
        /// </summary>
        private void ConnectCanAsync()
        {
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    _logger?.LogInformation("CAN: Starting connection…");
                    _pbsTelemetryService.Reset(); // clear any stale PBS data from a previous session
                    await _canTelemetryService.StartAsync();

                    // Start CAN cloud upload service after CAN connection is established
                    if (_canCloudUploadService != null)
                    {
                        try
                        {
                            await _canCloudUploadService.StartAsync();
                            _logger?.LogInformation("CAN cloud upload service started");
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Failed to start CAN cloud upload service");
                        }
                    }
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // As in the UART flow, IsCanTransport is set before IsConnected so the
                        // children receive Connected(Can).
                        if (_canTelemetryService.IsConnected)
                            _config.IsCanTransport = true;
                        IsConnected = _canTelemetryService.IsConnected;
                        // Re-raised after connect so the summary shows the current
                        // _pcanConnectionSettings channel and baud rate.
                        OnPropertyChanged(nameof(CanConnectionSummary));
                        _logger?.LogInformation("CAN: Connected = {Connected}", IsConnected);
                    });
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "CAN connection failed");
                    Dispatcher.UIThread.Post(() =>
                    {
                        IsConnected = false;
                        StatusMessage = $"CAN connection failed: {ex.Message}";
                    });
                    _ = System.Threading.Tasks.Task.Delay(5000).ContinueWith(_ =>
                        Dispatcher.UIThread.Post(() => StatusMessage = null));
                }
            });
        }

        /// <summary>
        /// Stops CAN telemetry, resets PBS data and stops the optional cloud upload. The finally
        /// always clears IsCanTransport and the hardware version and sets IsConnected to false on
        /// the UI thread, so the UI ends up disconnected even when stopping throws.
        /// </summary>
        private void DisconnectCanAsync()
        {
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // A throw here skips the PBS reset and the cloud stop, but the finally below
                    // still runs.
                    await _canTelemetryService.StopAsync();
                    _pbsTelemetryService.Reset();
                    
                    // Stop CAN cloud upload service when disconnecting
                    if (_canCloudUploadService != null)
                    {
                        try
                        {
                            await _canCloudUploadService.StopAsync();
                            _logger?.LogInformation("CAN cloud upload service stopped");
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Failed to stop CAN cloud upload service");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "CAN disconnect error");
                }
                finally
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _config.IsCanTransport = false;
                        _config.ClearHardwareVersion();
                        IsConnected = false;
                    });
                }
            });
        }

        /// <summary>
        /// CAN UDS connect. It initialises the UDS client, reads the device ID and system info,
        /// checks for an OTA update, starts telemetry, then on the UI thread marks the connection
        /// as EV with Ev110 and offers any update. Unlike UART, telemetry is already running when
        /// the update is offered and is stopped only if the user accepts.
        /// </summary>
        private void ConnectCanUdsAsync()
        {
            if (_canUdsTelemetryService == null)
            {
                _logger?.LogError("CAN UDS: Service not available (not registered in DI)");
                Dispatcher.UIThread.Post(() =>
                {
                    StatusMessage = "CAN UDS service not available";
                });
                return;
            }

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    _logger?.LogInformation("CAN UDS: Starting connection…");
                    
                    // Read firmware version from system info before checking for update
                    string? currentVersion = null;
                    string? deviceType = null;
                    FirmwareMetadataResponse? updateAvailable = null;
                    
                    // Initialize UDS client for OTA operations
                    if (_udsClient != null)
                    {
                        _logger?.LogInformation("CAN UDS: Initializing UDS client...");
                        // A throw from InitializeAsync is not caught locally. It ends the whole
                        // connect through the outer catch.
                        await _udsClient.InitializeAsync();
                    }
                    
                    try
                    {
                        _logger?.LogInformation("CAN UDS: Reading device info for OTA check...");
                        
                        // Read device ID via UDS for OTA device type
                        if (_udsSystemService != null)
                        {
                            var deviceId = await _udsSystemService.ReadDeviceIdAsync();
                            // Uses the same helper as the UART flow, so both transports give
                            // CheckForUpdateAsync a device type in the same form.
                            deviceType = Core.BmsCommunicationConfig.ExtractDeviceTypeHex(deviceId);
                            _config.DeviceId = deviceId;
                            
                            if (!string.IsNullOrEmpty(deviceType))
                            {
                                _logger?.LogInformation("CAN UDS: Device type for OTA: {DeviceType}", deviceType);
                            }
                            
                            // Read system info for firmware version
                            try
                            {
                                var systemInfo = await _udsSystemService.ReadSystemInfoAsync();
                                currentVersion = systemInfo.FwVersion;
                                _config.FirmwareVersionText = systemInfo.FwVersion;
                                _config.PackSerial = systemInfo.PackSerial;
                                _config.SetHardwareVersionFromString(systemInfo.HwVersion);
                                _logger?.LogInformation("CAN UDS: Current firmware version: {Version}, HW: {HwVersion}", 
                                    currentVersion, systemInfo.HwVersion);
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "CAN UDS: Failed to read firmware version from system info");
                                // Continue without version
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "CAN UDS: Failed to read device info; will skip OTA check");
                    }

                    // Check for OTA update (same flow as UART EV) before starting telemetry
                    try
                    {
                        await Task.Delay(100);
                        // The OTA check runs only with a usable version; null, empty and the
                        // string "--" all skip it.
                        if (!string.IsNullOrEmpty(currentVersion) && currentVersion != "--")
                        {
                            _logger?.LogInformation("CAN UDS: Checking for firmware update...");

                            updateAvailable = await _otaService.CheckForUpdateAsync(currentVersion, deviceType);

                            // Check if this is a "NO_UPDATE_NEEDED" response (OTA check successful, no update needed)
                            if (updateAvailable != null && updateAvailable.Version == "NO_UPDATE_NEEDED")
                            {
                                _logger?.LogInformation("CAN UDS: OTA check successful - no update needed");
                                updateAvailable = null; // Convert to null to skip OTA flow
                            }
                            else if (updateAvailable != null)
                            {
                                _logger?.LogInformation("CAN UDS: OTA update available: {Version}", updateAvailable.Version);
                            }
                        }
                        else
                        {
                            _logger?.LogInformation("CAN UDS: Skipping OTA check (invalid firmware version)");
                        }
                        await Task.Delay(100);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "CAN UDS: OTA check failed (e.g. offline or network error); continuing without firmware update");
                        updateAvailable = null;
                        await Task.Delay(100);
                    }

                    _logger?.LogInformation("CAN UDS: Starting telemetry...");
                    
                    // Start telemetry BEFORE showing OTA dialog
                    await _canUdsTelemetryService!.StartAsync();

                    // Set connected state
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // Written before IsConnected so the children receive Connected(Can). Board
                        // type and protocol are fixed to EV and Ev110 for UDS whatever device ID
                        // was read above.
                        _config.IsCanTransport = true;
                        _config.BoardType = Core.BoardType.EV; // EV protocol requires cell metrics
                        _config.ParameterProtocol = Core.ParameterProtocol.Ev110; // EV110 protocol required for parameter read/write
                        // Connection state follows IsRunning. If StartAsync returned without
                        // running, IsConnected stays false and no update is offered.
                        IsConnected = _canUdsTelemetryService.IsRunning;
                        OnPropertyChanged(nameof(CanConnectionSummary));
                        _logger?.LogInformation("CAN UDS: Connected = {Connected}, ParameterProtocol = {Protocol}", IsConnected, _config.ParameterProtocol);
                        
                        // Offer the OTA update after connection is established (telemetry is now running)
                        if (updateAvailable != null && IsConnected)
                        {
                            try
                            {
                                _logger?.LogInformation("CAN UDS: OTA update available: {Version}", updateAvailable.Version);
                                
                                if (!await ShowOtaUpdateConfirmationAsync(updateAvailable, currentVersion))
                                {
                                    _logger?.LogInformation("CAN UDS: User declined OTA update");
                                }
                                else
                                {
                                    _logger?.LogInformation("CAN UDS: User confirmed - starting OTA update to version: {Version}", updateAvailable.Version);
                                    IsOtaUpdateInProgress = true;
                                    _otaOverlay.IsVisible = true;

                                    // Stop telemetry before OTA (release UDS/CAN channel so OTA can use it)
                                    await _canUdsTelemetryService.StopAsync();

                                    var progress = new Progress<FirmwareFlashProgress>(p =>
                                    {
                                        Dispatcher.UIThread.Post(() => _otaOverlay.UpdateProgress(p));
                                    });

                                    var success = await _otaService.ApplyUpdateAsync(updateAvailable, progress, currentVersion);

                                    IsOtaUpdateInProgress = false;
                                    _otaOverlay.IsVisible = false;

                                    if (success)
                                    {
                                        // Automatically disconnect after successful OTA update to allow device reboot and allow reconnection
                                        _logger?.LogInformation("CAN UDS: OTA update completed - disconnecting to allow device reboot");
                                        // Awaited here, unlike the UART path, so _config has been
                                        // reset and IsConnected is false before the success
                                        // message is shown.
                                        await DisconnectCanUdsAfterFirmwareUpgradeAsync();
                                        StatusMessage = "Firmware updated successfully - please reconnect to device";
                                        _logger?.LogInformation("CAN UDS: OTA update completed successfully - user should reconnect");
                                    }
                                    else
                                    {
                                        StatusMessage = "Firmware update failed - check logs for details";
                                        _logger?.LogWarning("CAN UDS: OTA update failed - restarting telemetry");
                                        // Restart telemetry if OTA failed (device is still connected, just OTA failed)
                                        if (_canUdsTelemetryService != null && !_canUdsTelemetryService.IsRunning)
                                        {
                                            await _canUdsTelemetryService.StartAsync();
                                        }
                                    }
                                    // Clears the OTA result message 10 seconds later, whatever
                                    // message is showing by then.
                                    _ = Task.Delay(10000).ContinueWith(_ => Dispatcher.UIThread.Post(() => StatusMessage = null));
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogError(ex, "CAN UDS: Error during OTA update");
                                // The exception path clears the in-progress flag and overlay
                                // itself, because the normal reset lines above were skipped.
                                IsOtaUpdateInProgress = false;
                                _otaOverlay.IsVisible = false;
                                
                                // Restart telemetry if OTA failed (device is still connected)
                                if (_canUdsTelemetryService != null && !_canUdsTelemetryService.IsRunning)
                                {
                                    await _canUdsTelemetryService.StartAsync();
                                }
                            }
                        }
                        else if (updateAvailable == null)
                        {
                            _logger?.LogInformation("CAN UDS: No OTA update available");
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "CAN UDS connection failed");
                    Dispatcher.UIThread.Post(() =>
                    {
                        IsConnected = false;
                        StatusMessage = $"CAN UDS connection failed: {ex.Message}";
                    });
                    _ = System.Threading.Tasks.Task.Delay(5000).ContinueWith(_ =>
                        Dispatcher.UIThread.Post(() => StatusMessage = null));
                }
            });
        }

        /// <summary>
        /// Returns at once when there is no UDS service. Otherwise it stops telemetry and, in the
        /// finally, resets transport, board type, parameter protocol and hardware version before
        /// clearing IsConnected, so a later UART connect starts from Standard defaults.
        /// </summary>
        private void DisconnectCanUdsAsync()
        {
            if (_canUdsTelemetryService == null) return;

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    _logger?.LogInformation("CAN UDS: Disconnecting…");
                    await _canUdsTelemetryService.StopAsync();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "CAN UDS disconnect error");
                }
                finally
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _config.IsCanTransport = false;
                        _config.BoardType = Core.BoardType.Standard; // Reset to Standard when disconnecting
                        _config.ParameterProtocol = Core.ParameterProtocol.Standard; // Reset to Standard protocol
                        _config.ClearHardwareVersion();
                        IsConnected = false;
                        _logger?.LogInformation("CAN UDS: Disconnected");
                    });
                }
            });
        }

        /// <summary>
        /// Client disconnect only. Used after firmware upgrade when the device may already be rebooting.
        /// </summary>
        private System.Threading.Tasks.Task DisconnectCanUdsAfterFirmwareUpgradeAsync()
        {
            // Unlike DisconnectCanUdsAsync this returns a Task that completes only after the
            // UI-thread reset, so the upgrade service and the OTA flow can await it. A stop
            // failure is logged and the reset still runs.
            if (_canUdsTelemetryService == null)
                return System.Threading.Tasks.Task.CompletedTask;

            return System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        _logger?.LogInformation("CAN UDS: Disconnecting after firmware upgrade…");
                        await _canUdsTelemetryService.StopAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "CAN UDS disconnect after firmware upgrade failed");
                    }
                }
                finally
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _config.IsCanTransport = false;
                        _config.BoardType = Core.BoardType.Standard;
                        _config.ParameterProtocol = Core.ParameterProtocol.Standard;
                        _config.ClearHardwareVersion();
                        IsConnected = false;
                        _logger?.LogInformation("CAN UDS: Disconnected after firmware upgrade");
                    });
                }
            });
        }

        /// <summary>
        /// Mode dispatch as in ConnectAsync. The UART path resets _config to defaults, posts a
        /// telemetry stop, stops cloud sync, closes the port, clears the board UUID and finally
        /// reports the port's own state.
        /// </summary>
        private void DisconnectAsync()
        {
            if (IsCanUdsMode) { DisconnectCanUdsAsync(); return; }
            if (IsCanMode) { DisconnectCanAsync(); return; }

            Task.Run(async () =>
            {
                try
                {
                    // Reset connection config to defaults so next connection can start fresh
                    _config.BoardType = Core.BoardType.Standard;
                    _config.ParameterProtocol = Core.ParameterProtocol.Standard;
                    _config.IsCanTransport = false;
                    _config.ClearHardwareVersion();
                    // Posted rather than awaited; the rest of the shutdown continues on this task.
                    Dispatcher.UIThread.Post(() => _telemetryService.Stop());

                    // Stop UART cloud sync services
                    try
                    {
                        if (_uartRealtimeSyncService != null)
                        {
                            await _uartRealtimeSyncService.StopAsync();
                            _logger?.LogInformation("UART cloud sync services stopped (realtime)");
                        }

                        if (_uartDebugSyncService != null)
                        {
                            await _uartDebugSyncService.StopAsync();
                            _logger?.LogInformation("UART cloud sync services stopped (debug)");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Error stopping UART cloud sync services");
                    }

                    // Disconnect serial port
                    await _serialService.DisconnectAsync();

                    // Clear the board UUID to prevent stale UUID usage
                    if (_uartConnectionContext != null)
                    {
                        _uartConnectionContext.BoardUuid = null;
                    }

                    // Update UI state on dispatcher thread
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Taken from the port itself rather than forced to false. Tab visibility
                        // is then recomputed because BoardType was reset to Standard above.
                        IsConnected = _serialService.IsConnected;
                        UpdateBmsControlTabVisibility();
                        UpdateInverterTabVisibility();
                    });
                }
                catch (Exception)
                {
                    Dispatcher.UIThread.Post(() => IsConnected = false);
                }
            });
        }

        /// <summary>
        /// Ignored in CAN modes. In UART mode it re-reads the port state on the UI thread, stops
        /// telemetry if the port has closed, and shows the error for 5 seconds.
        /// </summary>
        private void OnSerialServiceError(object? sender, string error)
        {
            if (IsCanMode || IsCanUdsMode) return; // ignore serial errors when USB CAN is active
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                IsConnected = _serialService.IsConnected;
                if (!IsConnected)
                {
                    _telemetryService.Stop();
                }
                StatusMessage = $"Error: {error}";
                // Auto-clear error message after 5 seconds
                _ = Task.Delay(5000).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusMessage = null));
            });
        }

        /// <summary>
        /// Each type test skips a command that is not the expected RelayCommand type. The three
        /// preview and version-click commands have no CanExecute, so they are not refreshed.
        /// </summary>
        private void RaiseCommandCanExecuteChanged()
        {
            if (ConnectCommand is RelayCommand<object> rc) rc.RaiseCanExecuteChanged();
            if (DisconnectCommand is RelayCommand<object> dc) dc.RaiseCanExecuteChanged();
            if (SelectTabCommand is RelayCommand<NavigationItem> stc) stc.RaiseCanExecuteChanged();
            if (RefreshPortsCommand is RelayCommand<object> rpc) rpc.RaiseCanExecuteChanged();
            // RelayCommand<object?> and RelayCommand<object> are the same runtime type, so this
            // test matches OpenCanConnectionDialogCommand.
            if (OpenCanConnectionDialogCommand is RelayCommand<object> ocd) ocd.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Accepts a ConnectionType or its name without regard to case; for example "canuds" parses
        /// to CanUds. Anything else falls back to the current mode, a non-CAN mode returns without
        /// a dialog, and the prompt runs fire-and-forget.
        /// </summary>
        private void OnCanRadioClicked(object? parameter)
        {
            if (IsConnected || IsOtaUpdateInProgress)
                return;

            ConnectionType mode = parameter switch
            {
                ConnectionType t => t,
                string s when Enum.TryParse<ConnectionType>(s, true, out var parsed) => parsed,
                _ => SelectedConnectionType
            };

            if (mode != ConnectionType.Can && mode != ConnectionType.CanUds)
                return;

            // The mode switches before the dialog opens, so tabs, PBS state and labels change even
            // if the dialog is then cancelled.
            if (SelectedConnectionType != mode)
                SelectedConnectionType = mode;

            _ = PromptCanConnectionAsync(mode);
        }

        /// <summary>
        /// _canDialogOpen blocks a second dialog while one is open and is cleared in the finally
        /// even if the dialog throws. ConfigureAwait(true) resumes on the captured context before
        /// the connect call is started.
        /// </summary>
        private async Task PromptCanConnectionAsync(ConnectionType mode)
        {
            if (_canDialogOpen || IsConnected)
                return;

            _canDialogOpen = true;
            try
            {
                var proceed = await ShowCanConnectionDialogAsync(mode).ConfigureAwait(true);
                if (!proceed)
                    return;

                if (mode == ConnectionType.CanUds)
                    ConnectCanUdsAsync();
                else
                    ConnectCanAsync();
            }
            finally
            {
                _canDialogOpen = false;
            }
        }

        /// <summary>
        /// Builds a new dialog view model over the shared PCAN settings and channel discovery. The
        /// result is true only when the dialog returns exactly true, so closing the dialog or a
        /// null result counts as cancel.
        /// </summary>
        private async Task<bool> ShowCanConnectionDialogAsync(ConnectionType mode)
        {
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var viewModel = new CanConnectionDialogViewModel(
                    mode,
                    _pcanConnectionSettings,
                    _pcanChannelDiscovery);

                var dialog = new Views.CanConnectionDialog(viewModel);

                // Without a classic desktop lifetime and a main window, no dialog is shown and
                // false is returned.
                if (Avalonia.Application.Current?.ApplicationLifetime
                    is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                    || desktop.MainWindow is not Avalonia.Controls.Window parentWindow)
                {
                    _logger?.LogError("CAN connection dialog: MainWindow is null");
                    return false;
                }

                // Black at alpha 180 of 255 over the window. ZIndex 1000 draws it above the grid's
                // other children.
                var overlay = new Avalonia.Controls.Border
                {
                    Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.FromArgb(180, 0, 0, 0), 1),
                    ZIndex = 1000
                };

                if (parentWindow.Content is Avalonia.Controls.Grid mainGrid)
                {
                    // Spans every row and column of the grid, or one of each when the grid defines
                    // none.
                    Avalonia.Controls.Grid.SetRowSpan(overlay,
                        mainGrid.RowDefinitions.Count > 0 ? mainGrid.RowDefinitions.Count : 1);
                    Avalonia.Controls.Grid.SetRow(overlay, 0);
                    Avalonia.Controls.Grid.SetColumnSpan(overlay,
                        mainGrid.ColumnDefinitions.Count > 0 ? mainGrid.ColumnDefinitions.Count : 1);
                    Avalonia.Controls.Grid.SetColumn(overlay, 0);
                    mainGrid.Children.Add(overlay);
                    try
                    {
                        var result = await dialog.ShowDialog<bool?>(parentWindow).ConfigureAwait(true);
                        return result == true;
                    }
                    finally
                    {
                        mainGrid.Children.Remove(overlay);
                    }
                }

                // When the window content is not a Grid, the dialog is shown without the overlay.
                var dialogResult = await dialog.ShowDialog<bool?>(parentWindow).ConfigureAwait(true);
                return dialogResult == true;
            });
        }

        /// <summary>
        /// Stops per-pack telemetry, disables every tab not titled Packs, and selects a Packs tab
        /// when Tabs contains one. The status note clears after 3 seconds unless another message
        /// replaced it.
        /// </summary>
        private void OnEnterParallelMode()
        {
            _wasInParallelMode = true;

            // Stop individual pack polling when entering parallel mode
            _telemetryService.Stop();

            // Disable other tabs, force Packs tab selection
            UpdateTabEnabledStates();

            // Force switch to Packs tab
            var packsTab = Tabs.FirstOrDefault(t => t.Title == "Packs");
            if (packsTab != null)
                SelectedTab = packsTab;

            StatusMessage = "Parallel mode: Only Packs tab available";
            RaiseCommandCanExecuteChanged();

            // Auto-clear message after 3 seconds
            _ = Task.Delay(3000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                // Compares the text first, so a newer message set in the meantime is not wiped.
                if (StatusMessage == "Parallel mode: Only Packs tab available")
                    StatusMessage = null;
            }));
        }

        /// <summary>
        /// Undoes OnEnterParallelMode: it stops PacksViewModel polling if it is running, re-enables
        /// the tabs and restarts per-pack telemetry when connected.
        /// </summary>
        private void OnExitParallelMode()
        {
            _wasInParallelMode = false;

            // Stop parallel pack polling if it is still running
            if (_packsViewModel.IsPolling)
            {
                _packsViewModel.StopPolling();
            }

            // Re-enable all tabs
            UpdateTabEnabledStates();

            // Resume individual pack polling
            if (IsConnected)
            {
                _telemetryService.Start(TimeSpan.FromSeconds(2));
            }

            StatusMessage = "Individual pack mode restored";
            RaiseCommandCanExecuteChanged();

            // Auto-clear message after 3 seconds
            _ = Task.Delay(3000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                if (StatusMessage == "Individual pack mode restored")
                    StatusMessage = null;
            }));
        }

        /// <summary>
        /// Reads IsParallelMode at call time. SelectedPack's SetProperty has already stored the new
        /// pack when enter or exit runs, so the flag reflects the new selection.
        /// </summary>
        private void UpdateTabEnabledStates()
        {
            foreach (var tab in Tabs)
            {
                // Disable all tabs except Packs in parallel mode
                tab.IsEnabled = !IsParallelMode || tab.Title == "Packs";
            }
        }

        /// <summary>
        /// Counts clicks that come no more than 2 seconds apart. For example, clicks at 0, 1 and
        /// 2.5 s count 1, 2 and 3, but a click at 5 s (a 2.5 s gap) restarts the count at 1. The
        /// seventh counted click reveals Debug Info and Config, unlocks bootloader recovery mode
        /// and resets the counter.
        /// </summary>
        private void HandleAppVersionClick()
        {
            var now = DateTime.Now;
            
            // Reset counter if timeout exceeded
            if (_lastAppVersionClickTime.HasValue)
            {
                var elapsed = (now - _lastAppVersionClickTime.Value).TotalSeconds;
                if (elapsed > ClickTimeoutSeconds)
                {
                    _appVersionClickCount = 0;
                }
            }

            _lastAppVersionClickTime = now;
            _appVersionClickCount++;

            // Show hidden tabs after 7 clicks
            if (_appVersionClickCount >= 7)
            {
                // Show Debug Info tab
                var debugInfoTab = Tabs.FirstOrDefault(t => t.Title == "Debug Info");
                if (debugInfoTab != null && !debugInfoTab.IsVisible)
                {
                    debugInfoTab.IsVisible = true;
                }

                // Show Config tab
                var calibrationTab = Tabs.FirstOrDefault(t => t.Title == "Config");
                if (calibrationTab != null && !calibrationTab.IsVisible)
                {
                    calibrationTab.IsVisible = true;
                }

                // Unlock bootloader recovery flash mode
                _firmwareViewModel.UnlockBootloaderRecoveryMode();

                // Reset counter after showing
                _appVersionClickCount = 0;
                // A null time makes the next click start a fresh count without a timeout check.
                _lastAppVersionClickTime = null;
            }
        }

        /// <summary>
        /// Checks BMS provisioning status after connection and shows provisioning dialog if required.
        /// </summary>
        /// <param name="packSubIndex">Pack subindex.</param>
        /// <param name="cachedUuid">UUID fetched earlier (optional). When empty, this method fetches it once; avoid double GetUuid in flow.</param>
        private async Task<bool> CheckAndHandleProvisioningAsync(ushort packSubIndex, string? cachedUuid)
        {
            // Returns true when the device is provisioned, when provisioning completes, or when a
            // debug flag bypasses a failure. It returns false on a UUID failure, a cancel or any
            // exception. It runs on the UART connect task, so StatusMessage is set from that
            // thread.
            try
            {
                _logger?.LogInformation("Checking BMS provisioning status...");
                
                // Use UUID from caller when available to avoid second GetUuid (e.g. from ConnectAsync display fetch)
                var uuid = cachedUuid ?? string.Empty;
                // A whitespace-only cached UUID is treated as missing and fetched again.
                if (string.IsNullOrWhiteSpace(uuid))
                {
                    ProductionInfoResponse uuidResult;
                    try
                    {
                        // The exception filter swallows a fetch exception only when SkipUuidCheck
                        // is set. Otherwise the exception reaches the outer catch and the method
                        // returns false.
                        uuidResult = await _bmsClient.GetUuidAsync(packSubIndex);
                    }
                    catch (Exception) when (Core.Debug.AppDebugFlags.SkipUuidCheck)
                    {
                        _logger?.LogWarning("DEBUG BYPASS: UUID fetch failed, continuing");
                        return true;
                    }
                    if (!uuidResult.IsSuccess || string.IsNullOrWhiteSpace(uuidResult.Uuid))
                    {
                        _logger?.LogWarning("Failed to fetch UUID for provisioning check");
                        if (Core.Debug.AppDebugFlags.SkipUuidCheck)
                        {
                            _logger?.LogWarning("DEBUG BYPASS: Skipping UUID check");
                            return true;
                        }
                        StatusMessage = "Failed to get device UUID";
                        return false;
                    }
                    uuid = uuidResult.Uuid;
                }
                
                // Check if BMS is already provisioned
                var isProvisioned = await _provisioningCommands.CheckProvisioningStatusAsync(packSubIndex);
                // The SkipProvisioningCheck bypass is tested before the provisioned result, so it
                // only changes the not-provisioned case.
                if (!isProvisioned && Core.Debug.AppDebugFlags.SkipProvisioningCheck)
                {
                    _logger?.LogWarning("DEBUG BYPASS: Skipping provisioning check");
                    return true;
                }
                
                if (isProvisioned)
                {
                    _logger?.LogInformation("Device is already provisioned");
                    return true;
                }
                
                _logger?.LogInformation("Device is NOT provisioned. Showing provisioning dialog...");
                StatusMessage = "Device requires provisioning";
                
                // Show provisioning dialog
                var result = await ShowProvisioningDialogAsync(uuid); // Use fetched UUID
                
                if (result)
                {
                    _logger?.LogInformation("Provisioning completed successfully");
                    StatusMessage = "Device provisioned successfully";
                    _ = Task.Delay(3000).ContinueWith(_ => Dispatcher.UIThread.Post(() => StatusMessage = null));
                    return true;
                }
                else
                {
                    _logger?.LogWarning("Provisioning was cancelled or failed");
                    StatusMessage = "Provisioning cancelled";
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error checking provisioning status");
                StatusMessage = $"Provisioning check failed: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Shows the provisioning dialog for initial device setup.
        /// </summary>
        /// <param name="cachedUuid">UUID fetched earlier (optional). Passed so the dialog does not need to fetch it again.</param>
        public async Task<bool> ShowProvisioningDialogAsync(string cachedUuid)
        {
            // Resolves a ProvisioningViewModel from DI on the UI thread, sets it up for the
            // selected pack and UUID, and shows the modal dialog over a dimming overlay. Every
            // inner or outer failure is logged with its type and message and gives false, and the
            // result is true only when the dialog returns true.
            try
            {
                _logger?.LogInformation("ShowProvisioningDialogAsync: Starting, cachedUuid={Uuid}", cachedUuid);
                
                return await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        // Get a ProvisioningViewModel instance from DI
                        _logger?.LogInformation("ShowProvisioningDialogAsync: Attempting to get ProvisioningViewModel from DI...");
                        // GetRequiredService throws when the type is not registered, and the inner
                        // catch turns that into false.
                        var provisioningViewModel = _serviceProvider.GetRequiredService<ProvisioningViewModel>();
                        _logger?.LogInformation("ShowProvisioningDialogAsync: ProvisioningViewModel retrieved successfully");
                        
                        // Use SelectedPack.SubIndex (1-based from UI) for protocol, default to 1 if null
                        ushort packSubIndex = SelectedPack?.SubIndex ?? 1;
                        _logger?.LogInformation("ShowProvisioningDialogAsync: Setting PackSubIndex={PackSubIndex}, UUID={Uuid}", packSubIndex, cachedUuid);
                        provisioningViewModel.PackSubIndex = packSubIndex;
                        // The ?? covers a null argument even though the parameter is declared
                        // non-nullable.
                        provisioningViewModel.Uuid = cachedUuid ?? string.Empty; // UUID from caller (no duplicate GetUuid)
                        // The device info is read for that pack, with that UUID.
                        _ = provisioningViewModel.InitializeDeviceInfoAsync();

                        _logger?.LogInformation("ShowProvisioningDialogAsync: Creating ProvisioningDialog...");
                        var dialog = new Views.ProvisioningDialog(provisioningViewModel);
                        _logger?.LogInformation("ShowProvisioningDialogAsync: ProvisioningDialog created successfully");

                        // Get the main window
                        _logger?.LogInformation("ShowProvisioningDialogAsync: Finding main window...");
                        if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                            || desktop.MainWindow is not Avalonia.Controls.Window parentWindow)
                        {
                            _logger?.LogError("ShowProvisioningDialogAsync: MainWindow is null - cannot show dialog");
                            return false;
                        }

                        _logger?.LogInformation("ShowProvisioningDialogAsync: MainWindow found, preparing overlay...");
                        // Create semi-transparent overlay that covers entire window
                        var overlay = new Avalonia.Controls.Border
                        {
                            Background = new Avalonia.Media.SolidColorBrush(
                                Avalonia.Media.Color.FromArgb(180, 0, 0, 0), 1),
                            ZIndex = 1000
                        };

                        // Add overlay to main grid if available
                        if (parentWindow.Content is Avalonia.Controls.Grid mainGrid)
                        {
                            _logger?.LogInformation("ShowProvisioningDialogAsync: MainGrid found, adding overlay and showing dialog...");
                            // Set grid position/span to cover entire window
                            Avalonia.Controls.Grid.SetRowSpan(overlay, 3); // Header + Content + StatusBar
                            Avalonia.Controls.Grid.SetRow(overlay, 0);
                            Avalonia.Controls.Grid.SetColumnSpan(overlay, 1);
                            
                            mainGrid.Children.Add(overlay);
                            
                            try
                            {
                                _logger?.LogInformation("ShowProvisioningDialogAsync: Showing dialog as modal...");
                                var result = await dialog.ShowDialog<bool?>(parentWindow);
                                _logger?.LogInformation("ShowProvisioningDialogAsync: Dialog closed with result={Result}", result);
                                return result ?? false;
                            }
                            finally
                            {
                                _logger?.LogInformation("ShowProvisioningDialogAsync: Removing overlay...");
                                mainGrid.Children.Remove(overlay);
                            }
                        }
                        else
                        {
                            _logger?.LogWarning("ShowProvisioningDialogAsync: MainGrid is null, showing dialog without overlay...");
                            var result = await dialog.ShowDialog<bool?>(parentWindow);
                            _logger?.LogInformation("ShowProvisioningDialogAsync: Dialog closed with result={Result}", result);
                            return result ?? false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error showing provisioning dialog (inner): Type={ExceptionType}, Message={Message}, StackTrace={StackTrace}", 
                            ex.GetType().FullName, ex.Message, ex.StackTrace);
                        if (ex.InnerException != null)
                        {
                            _logger?.LogError("Inner Exception: Type={InnerExceptionType}, Message={InnerMessage}", 
                                ex.InnerException.GetType().FullName, ex.InnerException.Message);
                        }
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error showing provisioning dialog (outer): Type={ExceptionType}, Message={Message}, StackTrace={StackTrace}", 
                    ex.GetType().FullName, ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                {
                    _logger?.LogError("Inner Exception: Type={InnerExceptionType}, Message={InnerMessage}", 
                        ex.InnerException.GetType().FullName, ex.InnerException.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Shows the OTA update confirmation dialog.
        /// </summary>
        /// <param name="updateInfo">Firmware metadata containing new version info.</param>
        /// <param name="currentVersion">Current firmware version.</param>
        private async Task<bool> ShowOtaUpdateConfirmationAsync(FirmwareMetadataResponse updateInfo, string? currentVersion)
        {
            // Waits on the UI thread for the confirm overlay's answer. Any exception, whether
            // inside the overlay call or from InvokeAsync itself, is logged and treated as a
            // decline, so the caller continues with a normal connection.
            try
            {
                return await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        var result = await _firmwareUpdateConfirmOverlay.ShowAndWaitForResponseAsync(currentVersion, updateInfo);
                        _logger?.LogInformation("OTA confirmation result: {Result}", result);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error showing OTA confirmation overlay");
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in OTA confirmation (outer)");
                return false;
            }
        }

        /// <summary>
        /// Disposes the FirmwareViewModel.
        /// </summary>
        public void DisposeFirmwareViewModel()
        {
            // Only FirmwareViewModel is disposed by this method.
            _firmwareViewModel?.Dispose();
        }
    }
}
