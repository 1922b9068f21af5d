using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Infrastructure;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// Shell ViewModel for UUID Provisioning mode that wraps UuidProvisioningViewModel
/// Provides minimal UI chrome without loading full BMS data verification
/// </summary>
public class UuidProvisioningShellViewModel : ViewModelBase
{
    private readonly ISerialService _serialService;
    private readonly SettingsStore _settingsStore;
    private readonly ILogger<UuidProvisioningShellViewModel> _logger;

    private string _selectedPort;
    private bool _isConnected;
    private string _statusMessage;
    private string _version;

    public UuidProvisioningShellViewModel(
        ISerialService serialService,
        UuidProvisioningViewModel uuidProvisioningViewModel,
        SettingsStore settingsStore,
        ILogger<UuidProvisioningShellViewModel> logger)
    {
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        UuidProvisioningViewModel = uuidProvisioningViewModel ?? throw new ArgumentNullException(nameof(uuidProvisioningViewModel));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Set version
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        _version = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

        // Initialize commands
        ConnectCommand = new RelayCommand<object?>(
            execute: _ => ConnectAsync(),
            canExecute: _ => CanConnect);

        DisconnectCommand = new RelayCommand<object?>(
            execute: _ => DisconnectAsync(),
            canExecute: _ => CanDisconnect);

        RefreshPortsCommand = new RelayCommand<object?>(_ => RefreshAvailablePorts());

        // Subscribe to serial service events
        _serialService.ErrorOccurred += OnSerialServiceError;

        // Initialize available ports
        RefreshAvailablePorts();

        // Sync connection state
        IsConnected = _serialService.IsConnected;
    }

    /// <summary>
    /// Selected port for connection
    /// </summary>
    public string SelectedPort
    {
        get => _selectedPort;
        // A port change re-checks the commands, so Connect turns on once a port is selected.
        set
        {
            if (SetProperty(ref _selectedPort, value))
                RaiseCommandCanExecuteChanged();
        }
    }

    /// <summary>
    /// Connection state
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (SetProperty(ref _isConnected, value))
            {
                OnPropertyChanged(nameof(ConnectionStatus));
                OnPropertyChanged(nameof(ConnectionDotColor));
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanDisconnect));

                // The shell only ever reports Serial transport to the wrapped view, since it
                // connects only over a COM port.
                var state = value
                    ? AppConnectionState.Connected(BmsConnectionTransport.Serial)
                    : AppConnectionState.Disconnected;
                UuidProvisioningViewModel.OnConnectionStateChanged(state);

                RaiseCommandCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Current status message
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Application version
    /// </summary>
    public string Version
    {
        get => _version;
        set => SetProperty(ref _version, value);
    }

    /// <summary>
    /// Connection status string
    /// </summary>
    public string ConnectionStatus
    {
        get
        {
            if (!IsConnected)
                return "Disconnected";

            return "Connected";
        }
    }

    /// <summary>
    /// Connection dot color based on state
    /// </summary>
    public string ConnectionDotColor
    {
        get
        {
            if (!IsConnected)
                return "#9CA3AF"; // Gray

            return "#10B981"; // Green
        }
    }

    /// <summary>
    /// Whether connect is allowed
    /// </summary>
    public bool CanConnect
    {
        // Connecting needs both a disconnected state and a non-empty port.
        get => !IsConnected && !string.IsNullOrEmpty(SelectedPort);
    }

    /// <summary>
    /// Whether disconnect is allowed
    /// </summary>
    public bool CanDisconnect
    {
        get => IsConnected;
    }

    /// <summary>
    /// Wrapped UUID Provisioning ViewModel
    /// </summary>
    public UuidProvisioningViewModel UuidProvisioningViewModel { get; }

    /// <summary>
    /// Available COM ports
    /// </summary>
    public ObservableCollection<string> AvailablePorts { get; } = new();

    /// <summary>
    /// Connect command
    /// </summary>
    public ICommand ConnectCommand { get; }

    /// <summary>
    /// Disconnect command
    /// </summary>
    public ICommand DisconnectCommand { get; }

    /// <summary>
    /// Refresh ports command
    /// </summary>
    public ICommand RefreshPortsCommand { get; }

    /// <summary>
    /// Refreshes the list of available COM ports
    /// </summary>
    private void RefreshAvailablePorts()
    {
        // The list is cleared and refilled. The current selection is kept even if that port has
        // disappeared.
        AvailablePorts.Clear();
        var ports = _serialService.GetAvailablePorts();
        foreach (var port in ports)
        {
            AvailablePorts.Add(port);
        }

        // Auto-select first port if none selected
        if (string.IsNullOrEmpty(SelectedPort) && AvailablePorts.Count > 0)
        {
            SelectedPort = AvailablePorts[0];
        }
    }

    /// <summary>
    /// Connects to the selected COM port in UUID Provisioning mode
    /// </summary>
    private async void ConnectAsync()
    {
        if (string.IsNullOrEmpty(SelectedPort))
        {
            StatusMessage = "Please select a COM port";
            return;
        }

        try
        {
            StatusMessage = $"Connecting to {SelectedPort}...";
            _logger.LogInformation("Connecting to {Port} (UUID Provisioning mode - no provisioning check)", SelectedPort);

            // The baud rate comes from saved settings; this shell offers no baud selection.
            var baudRate = _settingsStore.LastBaudRate;

            await _serialService.ConnectAsync(SelectedPort, baudRate);

            // Use Avalonia Dispatcher to update UI properties
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The state is read back from the service instead of assumed, because ConnectAsync
                // may return without throwing and still leave the port closed.
                IsConnected = _serialService.IsConnected;

                if (IsConnected)
                {
                    StatusMessage = $"Connected to {SelectedPort}";
                    _logger.LogInformation("Successfully connected to {Port} in UUID Provisioning mode", SelectedPort);
                }
                else
                {
                    StatusMessage = "Connection failed";
                    _logger.LogWarning("Connection failed to {Port}", SelectedPort);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error connecting to {Port}", SelectedPort);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusMessage = $"Connection error: {ex.Message}";
                IsConnected = false;
            });
        }
    }

    /// <summary>
    /// Disconnects from the current port
    /// </summary>
    private async void DisconnectAsync()
    {
        try
        {
            // The status is set before the await, so this runs on the caller's thread, which for a
            // command is the UI thread.
            StatusMessage = "Disconnecting...";
            _logger.LogInformation("Disconnecting from {Port}", SelectedPort);

            await _serialService.DisconnectAsync();

            // Use Avalonia Dispatcher to update UI properties
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsConnected = _serialService.IsConnected;
                StatusMessage = "Disconnected";
                _logger.LogInformation("Disconnected successfully");
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disconnecting");
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // On failure IsConnected is left unchanged, so the UI keeps whatever state it
                // showed before the attempt.
                StatusMessage = $"Disconnect error: {ex.Message}";
            });
        }
    }

    private void OnSerialServiceError(object? sender, string errorMessage)
    {
        _logger.LogError("Serial service error: {Error}", errorMessage);
        // This event might be raised from a background thread, so use Dispatcher
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            StatusMessage = $"Error: {errorMessage}";
            IsConnected = false;
        });
    }

    private void RaiseCommandCanExecuteChanged()
    {
        (ConnectCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (DisconnectCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
    }
}
