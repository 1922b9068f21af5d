/*
 * Keeps the user's BMS control choices in one immutable BmsStateRequest record, replaces it in
 * each property setter and re-evaluates whether SendCommand can run. On send, the path depends on
 * the current connection type. CAN-UDS writes only the mode through the UDS control service, with
 * telemetry paused. UART sends only the mode through the BMS client. Any other type sends the full
 * state request through the CAN command service, after a confirmation dialog when risky flags are
 * set. Each path remembers what it last sent successfully, a disconnect clears that memory, and
 * SetTopLevel must supply an owning Window before the confirmation dialog can appear.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Connection;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

public sealed class BmsControlViewModel : ViewModelBase
{
    /// <summary>
    /// Cached once, so the option lists bind to the same arrays instead of enumerating the enums on
    /// each read.
    /// </summary>
    private static readonly BmsMode[] BmsModes = Enum.GetValues<BmsMode>();
    private static readonly PrechargeType[] PrechargeTypes = Enum.GetValues<PrechargeType>();
    private readonly ICanCommandService _canCommandService;
    private readonly BmsClient? _bmsClient;
    private readonly UdsBmsControlService? _udsBmsControlService;
    private readonly CanUdsTelemetryService? _canUdsTelemetry;
    private readonly Func<ConnectionType> _getConnectionType;
    private readonly ILogger<BmsControlViewModel> _logger;
    /// <summary>
    /// These hold the last successful send for each transport. CanSend compares against them to
    /// block resending an identical request, and all three are cleared on disconnect.
    /// </summary>
    private BmsStateRequest? _lastSentState;
    private BmsMode? _lastSentUdsMode;
    private BmsMode? _lastSentUartMode;
    private bool _isConnected;
    private TopLevel? _topLevel;
    /// <summary>
    /// The starting selection before any user input is standby mode, internal precharge, every flag
    /// off and a zero threshold.
    /// </summary>
    private BmsStateRequest _currentState = new(
        Mode: BmsMode.Standby,
        ActivateBalancing: false,
        SetBalancingThresholdMv: 0,
        PrechargeType: PrechargeType.Internal,
        ResetPersistentFlags: false,
        ChargerConnected: false,
        DisableInsulationMonitoring: false);

    private string _statusMessage = string.Empty;

    public BmsControlViewModel(
        ICanCommandService canCommandService,
        Func<ConnectionType> getConnectionType,
        ILogger<BmsControlViewModel> logger,
        UdsBmsControlService? udsBmsControlService = null,
        CanUdsTelemetryService? canUdsTelemetry = null,
        BmsClient? bmsClient = null)
    {
        _canCommandService = canCommandService ?? throw new ArgumentNullException(nameof(canCommandService));
        _getConnectionType = getConnectionType ?? throw new ArgumentNullException(nameof(getConnectionType));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _udsBmsControlService = udsBmsControlService;
        _canUdsTelemetry = canUdsTelemetry;
        _bmsClient = bmsClient;

        SendCommand = new RelayCommand<object>(_ => SendAsync(), _ => CanSend());
    }

    /// <summary>
    /// The connection type is read on every access, so a change of transport is picked up by the
    /// next CanSend or SendAsync without any notification.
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
            if (_currentState.Mode == value)
            {
                return;
            }

            // The record is replaced rather than mutated, so _lastSentState keeps the earlier
            // snapshot for the equality check in CanSend.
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
            if (_currentState.ActivateBalancing == value)
            {
                return;
            }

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
            var clamped = value > 255 ? (byte)255 : value;
            if (_currentState.SetBalancingThresholdMv == clamped)
            {
                return;
            }

            _currentState = _currentState with { SetBalancingThresholdMv = clamped };
            OnPropertyChanged();
            // The int wrapper reads the same field, so it is notified too, which keeps both
            // bindings in sync.
            OnPropertyChanged(nameof(BalancingThresholdInt));
            RaiseSendChanged();
        }
    }

    /// <summary>
    /// Int-typed view of the threshold for controls that produce ints. Out-of-range input is
    /// clamped, for example 300 becomes 255 and -5 becomes 0. The value then goes through the byte
    /// setter, which handles change detection and notifications.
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
            if (_currentState.PrechargeType == value)
            {
                return;
            }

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
            if (_currentState.ResetPersistentFlags == value)
            {
                return;
            }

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
            if (_currentState.ChargerConnected == value)
            {
                return;
            }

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
            if (_currentState.DisableInsulationMonitoring == value)
            {
                return;
            }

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

    public void SetTopLevel(TopLevel topLevel)
    {
        // ConfirmDangerousAsync needs this value and refuses the risky CAN send until it is a
        // Window.
        _topLevel = topLevel ?? throw new ArgumentNullException(nameof(topLevel));
    }

    public void OnConnectionStateChanged(AppConnectionState state)
    {
        _isConnected = state.IsConnected;
        // After a disconnect nothing is assumed to have reached the BMS, so the same values can be
        // sent again once reconnected.
        if (!state.IsConnected)
        {
            _lastSentState = null;
            _lastSentUdsMode = null;
            _lastSentUartMode = null;
        }

        RaiseSendChanged();
    }

    private bool CanSend()
    {
        if (!_isConnected)
        {
            return false;
        }

        // In CAN-UDS and UART modes only Mode is sent, so only a change of mode re-enables
        // sending. Changes to the other fields are ignored on these paths.
        if (IsCanUdsMode)
        {
            if (_udsBmsControlService is null)
            {
                return false;
            }

            return !_lastSentUdsMode.HasValue || _lastSentUdsMode.Value != Mode;
        }

        if (IsUartMode)
        {
            if (_bmsClient is null)
            {
                return false;
            }

            return !_lastSentUartMode.HasValue || _lastSentUartMode.Value != Mode;
        }

        // On the generic CAN path sending is enabled until the first success. After that it is
        // enabled only when some field differs from the sent record, compared by record value
        // equality.
        if (!_lastSentState.HasValue)
        {
            return true;
        }

        return !_currentState.Equals(_lastSentState.Value);
    }

    private void RaiseSendChanged()
    {
        (SendCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
    }

    private async void SendAsync()
    {
        // Checked again because the command can be invoked after state has changed since the last
        // CanExecute query.
        if (!CanSend())
        {
            return;
        }

        if (IsCanUdsMode)
        {
            await SendUdsModeAsync();
            return;
        }

        if (IsUartMode)
        {
            await SendUartModeAsync();
            return;
        }

        // Confirmation is asked only on this path, because the mode-only paths never send these
        // flags.
        if (_currentState.ResetPersistentFlags || _currentState.DisableInsulationMonitoring)
        {
            var confirmed = await ConfirmDangerousAsync();
            if (!confirmed)
            {
                return;
            }
        }

        try
        {
            // The state is captured before the await, so edits made during the send are not
            // recorded as sent.
            var requestedState = _currentState;
            var success = await _canCommandService.SendBmsStateRequestAsync(requestedState);
            if (success)
            {
                _lastSentState = requestedState;
                StatusMessage = "Command sent";
                _logger.LogInformation(
                    "BmsControl: f_BmsStateRequest sent successfully");
            }
            else
            {
                StatusMessage = "Failed to send command";
                _logger.LogWarning(
                    "BmsControl: CAN_Write returned failure for f_BmsStateRequest");
            }
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Failed to send command";
            _logger.LogError(
                ex,
                "BmsControl: exception sending f_BmsStateRequest");
        }
        finally
        {
            // Re-evaluates the command, so after a success it stays disabled until the state
            // changes again.
            RaiseSendChanged();
        }
    }

    private async Task SendUartModeAsync()
    {
        if (_bmsClient is null)
        {
            StatusMessage = "UART control unavailable";
            return;
        }

        try
        {
            var requestedMode = Mode;
            var response = await _bmsClient.SetBmsOperatingModeAsync(requestedMode);
            if (response.IsSuccess)
            {
                _lastSentUartMode = requestedMode;
                StatusMessage = "BMS mode sent (UART)";
                _logger.LogInformation("BmsControl: BMS mode {Mode} sent via UART command 0x34", requestedMode);
            }
            else
            {
                // A rejection shows the status byte as two hex digits. The last-sent mode is not
                // updated, so the same mode can be retried.
                StatusMessage = $"BMS mode rejected (status 0x{response.Status:X2})";
                _logger.LogWarning(
                    "BmsControl: UART 0x34 returned status 0x{Status:X2}",
                    response.Status);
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
        if (_udsBmsControlService is null)
        {
            StatusMessage = "CAN-UDS control unavailable";
            return;
        }

        try
        {
            var requestedMode = Mode;
            // Telemetry is paused around the write and resumed afterwards. An exception from the
            // write skips the success bookkeeping below.
            await WithPausedUdsTelemetryAsync(
                async () => await _udsBmsControlService.WriteBmsModeAsync(requestedMode));

            // No result value is checked on this path: finishing the write without an exception
            // counts as success.
            _lastSentUdsMode = requestedMode;
            StatusMessage = "BMS mode sent (CAN-UDS)";
            _logger.LogInformation(
                "BmsControl: BMS mode {Mode} written via DID 0x{Did:X4}",
                requestedMode,
                (ushort)0x4061);
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Failed to send BMS mode";
            _logger.LogError(
                ex,
                "BmsControl: CAN-UDS BMS mode write failed");
        }
        finally
        {
            RaiseSendChanged();
        }
    }

    private async Task WithPausedUdsTelemetryAsync(Func<Task> operation)
    {
        // Without a telemetry service the operation simply runs directly.
        if (_canUdsTelemetry is null)
        {
            await operation();
            return;
        }

        _canUdsTelemetry.Pause();
        try
        {
            await operation();
        }
        finally
        {
            // This is in a finally block so a failed write cannot leave telemetry paused.
            _canUdsTelemetry.Resume();
        }
    }

    private async Task<bool> ConfirmDangerousAsync()
    {
        // The dialog needs a Window as its owner. Without one the send is refused rather than sent
        // unconfirmed.
        if (_topLevel is not Window parent)
        {
            _logger.LogWarning(
                "BmsControl: no TopLevel; blocking send until the view is attached");
            return false;
        }

        // The dialog is built in code on each call and takes its icon from the owner window.
        var dialog = new Window
        {
            Title = "Confirm action",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Icon = parent.Icon
        };

        var content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 16
        };
        content.Children.Add(new TextBlock
        {
            Text = "You are about to send a request that resets persistent flags and/or disables insulation monitoring. Continue?",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.Parse("#1F2937"))
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };

        var cancel = new Button { Content = "Cancel", MinWidth = 100 };
        // The values passed to Close become the ShowDialog result. Closing the window by other
        // means yields null.
        cancel.Click += (_, _) => dialog.Close(false);

        var ok = new Button { Content = "Send", MinWidth = 100 };
        ok.Click += (_, _) => dialog.Close(true);

        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        content.Children.Add(buttons);
        dialog.Content = content;

        var result = await dialog.ShowDialog<bool?>(parent);
        // Only an explicit click on Send confirms. Cancel or a null result returns false.
        return result == true;
    }
}
