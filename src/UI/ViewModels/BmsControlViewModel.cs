/*
 * Lets the user compose a BMS state request and send it over the link reported by the
 * connection-type function. On CAN-UDS only the Mode is written, through the UDS control service
 * with telemetry paused. On UART only the Mode is written, through the BMS client. Otherwise the
 * full request goes through the CAN command service, after a confirmation dialog when dangerous
 * flags are set. Each setter replaces the _currentState record and re-evaluates Send, which stays
 * disabled until the relevant value differs from what was last sent successfully. A separate
 * section wraps an optional PBS ignition service, mirroring its mode and cyclic transmission into
 * bindable properties and a status line.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Connection;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

public sealed class BmsControlViewModel : ViewModelBase
{
    /// <summary>
    /// Enum values are cached once for the option lists the view binds to.
    /// </summary>
    private static readonly BmsMode[] BmsModes = Enum.GetValues<BmsMode>();
    private static readonly PrechargeType[] PrechargeTypes = Enum.GetValues<PrechargeType>();

    private readonly ICanCommandService _canCommandService;
    private readonly BmsClient? _bmsClient;
    private readonly UdsBmsControlService? _udsBmsControlService;
    private readonly CanUdsTelemetryService? _canUdsTelemetry;
    private readonly Func<ConnectionType> _getConnectionType;
    private readonly ILogger<BmsControlViewModel> _logger;
    private readonly PbsIgnitionService? _ignition;
    private bool _isPbsMode;
    /// <summary>
    /// Starting request shown by the controls: Standby, balancing off, threshold 0, internal
    /// precharge, every flag cleared.
    /// </summary>
    private BmsStateRequest _currentState = new(
        BmsMode.Standby,
        ActivateBalancing: false,
        SetBalancingThresholdMv: 0,
        PrechargeType: PrechargeType.Internal,
        ResetPersistentFlags: false,
        ChargerConnected: false,
        DisableInsulationMonitoring: false);

    /// <summary>
    /// There is one last-sent marker per transport. Each is set only after a successful send on
    /// that link, and all are cleared on disconnect, so CanSend compares only against what the
    /// current link actually accepted.
    /// </summary>
    private BmsStateRequest? _lastSentState;
    private BmsMode? _lastSentUdsMode;
    private BmsMode? _lastSentUartMode;
    private bool _isConnected;
    private string _statusMessage = string.Empty;
    private TopLevel? _topLevel;
    private string _ignitionStatus = string.Empty;

    public BmsControlViewModel(
        ICanCommandService canCommandService,
        Func<ConnectionType> getConnectionType,
        ILogger<BmsControlViewModel> logger,
        UdsBmsControlService? udsBmsControlService = null,
        CanUdsTelemetryService? canUdsTelemetry = null,
        BmsClient? bmsClient = null,
        PbsIgnitionService? pbsIgnitionService = null)
    {
        _canCommandService = canCommandService ?? throw new ArgumentNullException(nameof(canCommandService));
        _getConnectionType = getConnectionType ?? throw new ArgumentNullException(nameof(getConnectionType));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _udsBmsControlService = udsBmsControlService;
        _canUdsTelemetry = canUdsTelemetry;
        _bmsClient = bmsClient;
        _ignition = pbsIgnitionService;
        // RelayCommand queries CanSend for enablement; RaiseSendChanged asks it to query again.
        SendCommand = new RelayCommand<object>(_ => SendAsync(), _ => CanSend());
        SendIgnitionOnceCommand = new RelayCommand<object>(_ => _ignition?.SendOnce(), _ => CanSendIgnition);
        // Service state changes arrive through this event and are marshalled to the UI thread by
        // OnIgnitionStateChanged.
        if (_ignition != null)
            _ignition.StateChanged += OnIgnitionStateChanged;
        RefreshIgnition();
    }

    /// <summary>
    /// The connection type is read on every access rather than cached, so a transport switch
    /// changes Send's path without notifying this view model.
    /// </summary>
    private bool IsCanUdsMode => _getConnectionType() == ConnectionType.CanUds;
    private bool IsUartMode => _getConnectionType() == ConnectionType.Uart;

    public BmsMode[] BmsModeOptions => BmsModes;
    public PrechargeType[] PrechargeTypeOptions => PrechargeTypes;

    public BmsMode Mode
    {
        get => _currentState.Mode;
        set
        {
            // The early return keeps an identical assignment from raising notifications or
            // re-evaluating Send.
            if (_currentState.Mode == value) return;
            _currentState = _currentState with { Mode = value };
            OnPropertyChanged();
            RaiseSendChanged();
        }
    }

    public bool ActivateBalancing
    {
        get => _currentState.ActivateBalancing;
        set
        {
            if (_currentState.ActivateBalancing == value) return;
            _currentState = _currentState with { ActivateBalancing = value };
            OnPropertyChanged();
            RaiseSendChanged();
        }
    }

    public byte SetBalancingThresholdMv
    {
        get => _currentState.SetBalancingThresholdMv;
        set
        {
            if (_currentState.SetBalancingThresholdMv == value) return;
            _currentState = _currentState with { SetBalancingThresholdMv = value };
            OnPropertyChanged();
            // BalancingThresholdInt reads the same field, so its binding must be notified too.
            OnPropertyChanged(nameof(BalancingThresholdInt));
            RaiseSendChanged();
        }
    }

    /// <summary>
    /// Integer view of the byte threshold for numeric input. Out-of-range values are clamped before
    /// conversion, so 300 becomes 255 and -5 becomes 0.
    /// </summary>
    public int BalancingThresholdInt
    {
        get => _currentState.SetBalancingThresholdMv;
        set
        {
            var clamped = Math.Clamp(value, 0, 255);
            SetBalancingThresholdMv = (byte)clamped;
        }
    }

    public PrechargeType PrechargeType
    {
        get => _currentState.PrechargeType;
        set
        {
            if (_currentState.PrechargeType == value) return;
            _currentState = _currentState with { PrechargeType = value };
            OnPropertyChanged();
            RaiseSendChanged();
        }
    }

    public bool ResetPersistentFlags
    {
        get => _currentState.ResetPersistentFlags;
        set
        {
            if (_currentState.ResetPersistentFlags == value) return;
            _currentState = _currentState with { ResetPersistentFlags = value };
            OnPropertyChanged();
            RaiseSendChanged();
        }
    }

    public bool ChargerConnected
    {
        get => _currentState.ChargerConnected;
        set
        {
            if (_currentState.ChargerConnected == value) return;
            _currentState = _currentState with { ChargerConnected = value };
            OnPropertyChanged();
            RaiseSendChanged();
        }
    }

    public bool DisableInsulationMonitoring
    {
        get => _currentState.DisableInsulationMonitoring;
        set
        {
            if (_currentState.DisableInsulationMonitoring == value) return;
            _currentState = _currentState with { DisableInsulationMonitoring = value };
            OnPropertyChanged();
            RaiseSendChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand SendCommand { get; }

    /// <summary>
    /// A Window must be supplied here before a request with dangerous flags can be confirmed and
    /// sent.
    /// </summary>
    public void SetTopLevel(TopLevel topLevel)
    {
        _topLevel = topLevel ?? throw new ArgumentNullException(nameof(topLevel));
    }

    public void OnConnectionStateChanged(AppConnectionState state)
    {
        _isConnected = state.IsConnected;
        if (!state.IsConnected)
        {
            // Clearing the markers lets the first send after reconnecting go through even if it
            // matches the request sent before the disconnect.
            _lastSentState = null;
            _lastSentUdsMode = null;
            _lastSentUartMode = null;
            StopIgnition();
        }
        RaiseSendChanged();
        RefreshIgnition();
    }

    /// <summary>
    /// On CAN-UDS and UART only Mode is compared, so editing other fields does not re-enable Send
    /// there. For example, last UDS mode Standby with Mode Standby gives false, and changing Mode
    /// gives true. On the plain CAN path the whole record is compared with Equals.
    /// </summary>
    private bool CanSend()
    {
        if (!_isConnected) return false;
        if (IsCanUdsMode)
        {
            if (_udsBmsControlService == null) return false;
            return !_lastSentUdsMode.HasValue || _lastSentUdsMode.Value != Mode;
        }
        if (IsUartMode)
        {
            if (_bmsClient == null) return false;
            return !_lastSentUartMode.HasValue || _lastSentUartMode.Value != Mode;
        }
        // Any other connection type takes the full-request path, and nothing sent yet means Send
        // is enabled.
        if (!_lastSentState.HasValue) return true;
        return !_currentState.Equals(_lastSentState.Value);
    }

    private void RaiseSendChanged()
    {
        (SendCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// CanSend is rechecked because connection or state may have changed since the command was
    /// enabled. The CAN-UDS and UART branches return before the confirmation step because they send
    /// only Mode, not the dangerous flags. Each helper catches its own exceptions, which matters in
    /// an async void method.
    /// </summary>
    private async void SendAsync()
    {
        if (!CanSend()) return;
        if (IsCanUdsMode)
        {
            await SendUdsModeAsync().ConfigureAwait(true);
            return;
        }
        if (IsUartMode)
        {
            await SendUartModeAsync().ConfigureAwait(true);
            return;
        }
        // Confirmation is required whenever either flag is set. A cancelled dialog, or a missing
        // Window, aborts the send without changing any state.
        if (_currentState.ResetPersistentFlags || _currentState.DisableInsulationMonitoring)
        {
            var confirmed = await ConfirmDangerousAsync().ConfigureAwait(true);
            if (!confirmed) return;
        }

        try
        {
            var requestedState = _currentState;
            var result = await _canCommandService.SendBmsStateRequestAsync(requestedState).ConfigureAwait(true);
            if (result)
            {
                // Recorded only on success, so after a failure Send stays enabled for a retry. The
                // state sent is recorded, not one changed while the send was awaited.
                _lastSentState = requestedState;
                StatusMessage = "Command sent";
                _logger.LogInformation("BmsControl: f_BmsStateRequest sent successfully");
            }
            else
            {
                StatusMessage = "Failed to send command";
                _logger.LogWarning("BmsControl: CAN_Write returned failure for f_BmsStateRequest");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to send command";
            _logger.LogError(ex, "BmsControl: exception sending f_BmsStateRequest");
        }
        finally
        {
            // Send is re-evaluated whatever the outcome: a success greys it out, while a failure
            // leaves it available for a retry.
            RaiseSendChanged();
        }
    }

    private async Task SendUartModeAsync()
    {
        if (_bmsClient == null)
        {
            StatusMessage = "UART control unavailable";
            return;
        }
        try
        {
            // Mode is captured before the await, so a change made while the write is pending is
            // not recorded as sent.
            var requestedMode = Mode;
            var response = await _bmsClient.SetBmsOperatingModeAsync(requestedMode).ConfigureAwait(true);
            if (response.IsSuccess)
            {
                _lastSentUartMode = requestedMode;
                StatusMessage = "BMS mode sent (UART)";
                _logger.LogInformation("BmsControl: BMS mode {Mode} sent via UART command 0x34", requestedMode);
            }
            else
            {
                // The device status is shown as two hex digits so the user can see why the mode
                // was rejected.
                StatusMessage = $"BMS mode rejected (status 0x{response.Status:X2})";
                _logger.LogWarning("BmsControl: UART 0x34 returned status 0x{Status:X2}", response.Status);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to send BMS mode";
            _logger.LogError(ex, "BmsControl: UART BMS operating mode write failed");
        }
        finally
        {
            RaiseSendChanged();
        }
    }

    private async Task SendUdsModeAsync()
    {
        if (_udsBmsControlService == null)
        {
            StatusMessage = "CAN-UDS control unavailable";
            return;
        }
        try
        {
            var requestedMode = Mode;
            // The write is treated as successful if it returns without throwing; any failure must
            // surface as an exception to reach the catch below.
            await WithPausedUdsTelemetryAsync(async () =>
            {
                await _udsBmsControlService.WriteBmsModeAsync(requestedMode).ConfigureAwait(true);
            }).ConfigureAwait(true);
            _lastSentUdsMode = requestedMode;
            StatusMessage = "BMS mode sent (CAN-UDS)";
            _logger.LogInformation("BmsControl: BMS mode {Mode} written via DID 0x{Did:X4}", requestedMode, UdsBmsControlService.DidBmsModeControl);
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to send BMS mode";
            _logger.LogError(ex, "BmsControl: CAN-UDS BMS mode write failed");
        }
        finally
        {
            RaiseSendChanged();
        }
    }

    /// <summary>
    /// Runs the operation with UDS telemetry paused. Resume sits in finally, so telemetry restarts
    /// even when the operation throws. Without a telemetry service the operation simply runs
    /// directly.
    /// </summary>
    private async Task WithPausedUdsTelemetryAsync(Func<Task> operation)
    {
        if (_canUdsTelemetry == null)
        {
            await operation().ConfigureAwait(true);
            return;
        }

        _canUdsTelemetry.Pause();
        try
        {
            await operation().ConfigureAwait(true);
        }
        finally
        {
            _canUdsTelemetry.Resume();
        }
    }

    private async Task<bool> ConfirmDangerousAsync()
    {
        // ShowDialog needs an owner Window. If none was set, or the TopLevel is not a Window, the
        // send is refused rather than made without confirmation.
        if (_topLevel is not Window owner)
        {
            _logger.LogWarning("BmsControl: no TopLevel; blocking send until the view is attached");
            return false;
        }

        var confirmButton = new Button
        {
            Content = "Send",
            MinWidth = 100,
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 100,
        };

        var dialog = new Window
        {
            Title = "Confirm action",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Icon = owner.Icon,
        };

        // The button handlers close the dialog with true or false. Closing it any other way yields
        // null, which the comparison below treats as cancel.
        confirmButton.Click += (_, _) => dialog.Close(true);
        cancelButton.Click += (_, _) => dialog.Close(false);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    Text = "You are about to send a request that resets persistent flags and/or disables insulation monitoring. Continue?",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        cancelButton,
                        confirmButton,
                    },
                },
            },
        };

        var result = await dialog.ShowDialog<bool?>(owner).ConfigureAwait(true);
        return result == true;
    }

    public bool IsPbsMode
    {
        get => _isPbsMode;
        set
        {
            // The rest of the setter runs only when SetProperty reports a change. Leaving PBS mode
            // stops cyclic transmission and resets the mode to Idle; the refresh runs in both
            // directions.
            if (!SetProperty(ref _isPbsMode, value)) return;
            if (!value) StopIgnition();
            RefreshIgnition();
        }
    }

    /// <summary>
    /// Ignition sending requires a service, a live connection and PBS mode together.
    /// </summary>
    public bool CanSendIgnition => _ignition != null && _isConnected && IsPbsMode;

    /// <summary>
    /// These radio-style setters act only on true. When the selection moves, the button being
    /// unchecked writes false, and ignoring that keeps it from overriding the newly checked mode.
    /// </summary>
    public bool IsIgnitionIdle
    {
        get => IgnitionMode == PbsIgnitionMode.Idle;
        set { if (value) IgnitionMode = PbsIgnitionMode.Idle; }
    }

    public bool IsIgnitionDischarge
    {
        get => IgnitionMode == PbsIgnitionMode.Discharge;
        set { if (value) IgnitionMode = PbsIgnitionMode.Discharge; }
    }

    public bool IsIgnitionCharge
    {
        get => IgnitionMode == PbsIgnitionMode.Charge;
        set { if (value) IgnitionMode = PbsIgnitionMode.Charge; }
    }

    /// <summary>
    /// Cyclic transmission starts only when CanSendIgnition holds; otherwise a request to turn it
    /// on falls through to StopCyclic. The refresh then re-raises IgnitionCyclic so the bound
    /// toggle rereads the service's actual state.
    /// </summary>
    public bool IgnitionCyclic
    {
        get => _ignition?.IsCyclic ?? false;
        set
        {
            if (_ignition == null || value == _ignition.IsCyclic) return;
            if (value && CanSendIgnition)
                _ignition.StartCyclic();
            else
                _ignition.StopCyclic();
            RefreshIgnition();
        }
    }

    public string IgnitionStatus
    {
        get => _ignitionStatus;
        private set => SetProperty(ref _ignitionStatus, value);
    }

    public ICommand SendIgnitionOnceCommand { get; }

    /// <summary>
    /// Also called on disconnect and when leaving PBS mode, so the service is never left
    /// transmitting or in a non-Idle mode after either.
    /// </summary>
    public void StopIgnition()
    {
        if (_ignition == null) return;
        _ignition.StopCyclic();
        _ignition.Mode = PbsIgnitionMode.Idle;
    }

    /// <summary>
    /// Without a service, this reads as Idle and writes are dropped.
    /// </summary>
    private PbsIgnitionMode IgnitionMode
    {
        get => _ignition?.Mode ?? PbsIgnitionMode.Idle;
        set { if (_ignition != null) _ignition.Mode = value; }
    }

    /// <summary>
    /// The refresh is posted to the UI thread because it raises change notifications for bound
    /// properties.
    /// </summary>
    private void OnIgnitionStateChanged() => Dispatcher.UIThread.Post(RefreshIgnition);

    /// <summary>
    /// Every ignition property is computed from the service rather than stored, so all of them are
    /// re-raised together with the command's enablement. Example: cyclic on, mode Charge, TxCount
    /// 12 gives "TX ON · Mode=Charge (its byte value) · sent 12". When the service reports that the
    /// last send failed, a warning is prefixed to that line.
    /// </summary>
    private void RefreshIgnition()
    {
        OnPropertyChanged(nameof(CanSendIgnition));
        OnPropertyChanged(nameof(IsIgnitionIdle));
        OnPropertyChanged(nameof(IsIgnitionDischarge));
        OnPropertyChanged(nameof(IsIgnitionCharge));
        OnPropertyChanged(nameof(IgnitionCyclic));
        (SendIgnitionOnceCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
        if (_ignition == null || !CanSendIgnition)
        {
            IgnitionStatus = "Connect over CAN to send";
            return;
        }
        var mode = _ignition.Mode;
        var status = $"TX {(_ignition.IsCyclic ? "ON" : "off")} · Mode={mode} ({(byte)mode}) · sent {_ignition.TxCount}";
        IgnitionStatus = _ignition.LastSendFailed
            ? "Send failed — check the CAN bus and adapter · " + status
            : status;
    }
}
