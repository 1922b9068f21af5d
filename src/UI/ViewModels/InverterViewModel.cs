/*
 * A view model that shows inverter readings relayed by the BMS over UART: PV power and voltage,
 * battery SOC, SOH and voltage, charge and discharge power, grid voltage and frequency, and two
 * further power values. Connection-state changes start or stop one background poll loop. The loop
 * pauses while telemetry is stopped or the serial link is down. Once per connection it decides
 * between live mode (a raw relay request repeated on a timer) and passive mode (an input-register
 * read done only on request). Every UI update goes through Post, which drops results once polling
 * has stopped.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Telemetry;

namespace BMS.Desktop.UI.ViewModels;

public class InverterViewModel : ViewModelBase
{
    /// <summary>
    /// If the BMS reports this CAN protocol id, ResolveReadModeAsync chooses live mode.
    /// </summary>
    private const int LuxPowerCanProtocolId = 7;
    /// <summary>
    /// The protocol query and live reads always use sub-index 1, whatever pack is selected.
    /// </summary>
    private const ushort LivePackSubIndex = 1;
    /// <summary>
    /// Live reads repeat at this interval when no refresh request comes in first.
    /// </summary>
    private static readonly TimeSpan LivePollInterval = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Delay before retrying mode resolution after the protocol query threw.
    /// </summary>
    private static readonly TimeSpan ResolveRetryInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Hardware major version 3 or higher needs at least this firmware; older boards need
    /// MinLiveFirmwareLegacy. For example, firmware 1.5.0 qualifies on hardware 3 but not on
    /// hardware 2, where 2.0.4 is required.
    /// </summary>
    private static readonly Version MinLiveFirmwareHwV3 = new(1, 1, 0);
    private static readonly Version MinLiveFirmwareLegacy = new(2, 0, 4);

    private readonly BmsClient _bmsClient;
    private readonly ISerialService _serialService;
    private readonly BmsCommunicationConfig _config;
    private readonly TelemetryService _telemetryService;
    /// <summary>
    /// Starts at count 0 with a maximum of 1, so the poll loop blocks on it until RequestRefresh
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim _refreshSignal = new(0, 1);

    /// <summary>
    /// Non-null only while polling is active; Post also uses it as its gate.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// StartPolling resets this, so the read mode is worked out again on each new connection.
    /// </summary>
    private ReadMode _readMode = ReadMode.Unresolved;
    /// <summary>
    /// Time of the last delivered live read, quoted in failure messages to mark the shown values as
    /// stale.
    /// </summary>
    private string? _lastGoodRefreshTime;

    private int _selectedPackIndex = 1; // Default to Pack 1 (index 1)

    public int SelectedPackIndex
    {
        get => _selectedPackIndex;
        set
        {
            // SetProperty returns true only on a real change, so picking the same pack again does
            // not trigger a refresh.
            if (SetProperty(ref _selectedPackIndex, value))
            {
                // Notify that the combo box bound property has also changed
                OnPropertyChanged(nameof(SelectedPackIndexForComboBox));
                // Trigger data refresh when pack changes - serialized with polling
                RequestRefresh();
            }
        }
    }

    public int SelectedPackIndexForComboBox
    {
        get => _selectedPackIndex - 1;  // 0-based index for Pack 1-16
        // Converts the 0-based combo position back to a pack number; position 15 becomes pack 16.
        set => SelectedPackIndex = value + 1;
    }

    private ushort PackSubIndex => (ushort)_selectedPackIndex;

    private string _ppv1Display = "--";
    public string Ppv1Display
    {
        get => _ppv1Display;
        set => SetProperty(ref _ppv1Display, value);
    }

    private string _vpv1Display = "--";
    public string Vpv1Display
    {
        get => _vpv1Display;
        set => SetProperty(ref _vpv1Display, value);
    }

    private string _ppv2Display = "--";
    public string Ppv2Display
    {
        get => _ppv2Display;
        set => SetProperty(ref _ppv2Display, value);
    }

    private string _vpv2Display = "--";
    public string Vpv2Display
    {
        get => _vpv2Display;
        set => SetProperty(ref _vpv2Display, value);
    }

    private string _socDisplay = "--";
    public string SocDisplay
    {
        get => _socDisplay;
        set => SetProperty(ref _socDisplay, value);
    }

    private string _sohDisplay = "--";
    public string SohDisplay
    {
        get => _sohDisplay;
        set => SetProperty(ref _sohDisplay, value);
    }

    private string _vbatDisplay = "--";
    public string VbatDisplay
    {
        get => _vbatDisplay;
        set => SetProperty(ref _vbatDisplay, value);
    }

    private string _pchargeDisplay = "--";
    public string PchargeDisplay
    {
        get => _pchargeDisplay;
        set => SetProperty(ref _pchargeDisplay, value);
    }

    private string _pdischargeDisplay = "--";
    public string PdischargeDisplay
    {
        get => _pdischargeDisplay;
        set => SetProperty(ref _pdischargeDisplay, value);
    }

    private string _vacRDisplay = "--";
    public string VacRDisplay
    {
        get => _vacRDisplay;
        set => SetProperty(ref _vacRDisplay, value);
    }

    private string _facDisplay = "--";
    public string FacDisplay
    {
        get => _facDisplay;
        set => SetProperty(ref _facDisplay, value);
    }

    private string _ptouserDisplay = "--";
    public string PtouserDisplay
    {
        get => _ptouserDisplay;
        set => SetProperty(ref _ptouserDisplay, value);
    }

    private string _pinvDisplay = "--";
    public string PinvDisplay
    {
        get => _pinvDisplay;
        set => SetProperty(ref _pinvDisplay, value);
    }

    private string _statusMessage = "Connect to BMS via UART to view inverter data";
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    private string _lastRefreshTime = "Not connected";
    public string LastRefreshTime
    {
        get => _lastRefreshTime;
        set => SetProperty(ref _lastRefreshTime, value);
    }

    public ObservableCollection<string> PackOptions { get; } = new();

    public ICommand ReadDataCommand { get; }

    public InverterViewModel(BmsClient bmsClient, ISerialService serialService, BmsCommunicationConfig config,
        TelemetryService telemetryService)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));

        // Adds labels for packs 1 to 16; label i sits at position i-1, which matches
        // SelectedPackIndexForComboBox.
        for (int i = 1; i <= 16; i++)
        {
            PackOptions.Add($"Pack {i}");
        }

        // The command only signals the poll loop, so manual reads stay serialized with timed ones.
        ReadDataCommand = new RelayCommand<object>(_ => RequestRefresh());
    }

    /// <summary>
    /// A connected state with any other transport matches no branch and leaves the view unchanged.
    /// </summary>
    public void OnConnectionStateChanged(AppConnectionState state)
    {
        if (state.IsConnected && state.Transport == BmsConnectionTransport.Uart)
        {
            StatusMessage = "Connected to BMS (UART)";
            StartPolling();
        }
        else if (state.IsConnected && state.Transport == BmsConnectionTransport.Can)
        {
            // Polling is stopped before the values are cleared, so a result the loop has already
            // queued finds _pollCts null and cannot overwrite the cleared display.
            StopPolling();
            StatusMessage = "Inverter data not available over CAN transport";
            ClearDisplayValues();
        }
        else if (!state.IsConnected)
        {
            StopPolling();
            StatusMessage = "Not connected - please connect to BMS first";
            ClearDisplayValues();
        }
    }

    /// <summary>
    /// If the loop is not running, the release stays pending, and the next loop's first wait
    /// returns at once.
    /// </summary>
    public void TryRefreshOnTabOpened()
    {
        if (!_serialService.IsConnected)
        {
            return;
        }

        RequestRefresh();
    }

    // Kicks the polling loop into an immediate refresh. SemaphoreSlim(0, 1) caps the
    // pending count at 1, so extra releases are dropped rather than stacking into a burst.
    private void RequestRefresh()
    {
        try
        {
            _refreshSignal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Refresh already pending.
        }
    }

    private void StartPolling()
    {
        // A repeated UART-connected notification must not start a second loop.
        if (_pollCts is not null)
        {
            return;
        }

        _readMode = ReadMode.Unresolved;
        _lastGoodRefreshTime = null;
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;
        // The token also goes to Task.Run, so a cancel that lands before the task starts skips the
        // loop.
        _ = Task.Run(() => PollLoopAsync(token), token);
    }

    private void StopPolling()
    {
        // Cancelling wakes the loop out of Task.Delay or WaitAsync with
        // OperationCanceledException; the loop keeps only the token.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    private async Task PollLoopAsync(CancellationToken token)
    {
        // Tracks whether the pause message has been posted, so it is sent once per pause instead
        // of every second.
        var paused = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!_telemetryService.IsRunning || !_serialService.IsConnected)
                {
                    // The pause message appears only when telemetry has stopped while the link is
                    // up; a dropped link gets its status from OnConnectionStateChanged.
                    if (!paused && _serialService.IsConnected)
                    {
                        paused = true;
                        Post(() => StatusMessage = "Paused while another operation is using the BMS");
                    }

                    await Task.Delay(1000, token);
                    continue;
                }

                paused = false;

                if (_readMode == ReadMode.Unresolved)
                {
                    await ResolveReadModeAsync(token);
                    // Still unresolved means the protocol query threw; ineligible firmware and a
                    // non-matching protocol both set Passive and are never retried.
                    if (_readMode == ReadMode.Unresolved)
                    {
                        await Task.Delay(ResolveRetryInterval, token);
                        continue;
                    }
                }

                if (_readMode == ReadMode.Live)
                {
                    await ReadLiveAsync();
                }
                else
                {
                    await ReadPassiveAsync();
                }

                // Passive mode waits until RequestRefresh fires. Live mode wakes after 120 s or
                // sooner on request. A false result on timeout is ignored, because both outcomes
                // lead to another read.
                var wait = _readMode == ReadMode.Live ? LivePollInterval : Timeout.InfiniteTimeSpan;
                await _refreshSignal.WaitAsync(wait, token);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown via token cancellation.
        }
    }

    private async Task ResolveReadModeAsync(CancellationToken token)
    {
        var firmware = _config.FirmwareVersion;
        // Only standard boards that are not HV powerwall devices qualify; a missing firmware
        // version also falls back to passive.
        var eligibleBoard = _config.BoardType == BoardType.Standard && !_config.IsHvPowerwallDevice;
        var minFirmware = _config.HardwareMajorVersion >= 3 ? MinLiveFirmwareHwV3 : MinLiveFirmwareLegacy;

        if (!eligibleBoard || firmware is null || firmware < minFirmware)
        {
            SetReadMode(ReadMode.Passive, "Live inverter polling needs newer firmware - read on demand via 0x71");
            return;
        }

        try
        {
            var protocol = await _bmsClient.ReadInverterProtocolAsync(LivePackSubIndex);
            // Stops a reply that arrives after cancellation from setting the mode.
            token.ThrowIfCancellationRequested();

            if (protocol.CanProtocolId == LuxPowerCanProtocolId)
            {
                SetReadMode(ReadMode.Live, "Live inverter polling (0x81)");
            }
            else
            {
                SetReadMode(ReadMode.Passive, "Inverter protocol is not LuxPower - read on demand via 0x71");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the loop exits; any other error leaves the mode
            // Unresolved for a later retry.
            throw;
        }
        catch (Exception ex)
        {
            Post(() => StatusMessage = $"Could not read inverter protocol: {ex.Message}");
        }
    }

    private void SetReadMode(ReadMode mode, string message)
    {
        _readMode = mode;
        Post(() => StatusMessage = message);
    }

    private async Task ReadLiveAsync()
    {
        try
        {
            var response = await _bmsClient.SendInverterRawCommandAsync(
                LivePackSubIndex, LuxPowerReadAll.BuildRequest());

            // A relay failure is turned into an exception so it reaches the same status path as
            // transport errors.
            if (response.RelayFailed)
            {
                throw new InvalidOperationException($"BMS could not relay to inverter (status {response.Status})");
            }

            var values = LuxPowerReadAll.Decode(response.RawResponse);
            // The timestamp is taken on the worker thread when the reply arrives, not when the UI
            // callback runs.
            var now = DateTime.Now.ToString("HH:mm:ss");

            Post(() =>
            {
                Ppv1Display = $"{values.Ppv1W}";
                Vpv1Display = $"{values.Vpv1V:F1}";
                Ppv2Display = $"{values.Ppv2W}";
                Vpv2Display = $"{values.Vpv2V:F1}";
                SocDisplay = $"{values.SocPercent}";
                SohDisplay = $"{values.SohPercent}";
                VbatDisplay = $"{values.VbatV:F1}";
                PchargeDisplay = $"{values.PchargeW}";
                PdischargeDisplay = $"{values.PdischargeW}";
                VacRDisplay = $"{values.VacRV:F1}";
                FacDisplay = $"{values.FacHz:F2}";
                PtouserDisplay = $"{values.PtouserW}";
                PinvDisplay = $"{values.PinvW}";

                // Set inside the UI callback, so only results that were actually shown count as
                // the last good read.
                _lastGoodRefreshTime = now;
                LastRefreshTime = now;
                StatusMessage = "Live inverter data (0x81)";
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unlike passive reads, a failed live read keeps the old values on screen and only
            // changes the status.
            var detail = ex is TimeoutException ? "read timed out" : ex.Message;
            // The closure reads _lastGoodRefreshTime on the UI thread at dispatch time, after any
            // earlier success has been recorded.
            Post(() => StatusMessage = _lastGoodRefreshTime is null
                ? $"Live read failed: {detail}"
                : $"Live read failed: {detail} - showing data from {_lastGoodRefreshTime}");
        }
    }

    private async Task ReadPassiveAsync()
    {
        Post(() => StatusMessage = "Reading inverter data...");

        InverterInputRegistersFrame response;
        try
        {
            // Passive reads follow the selected pack, unlike the fixed sub-index used in live
            // mode.
            response = await _bmsClient.GetInverterInputRegistersAsync((ushort)SelectedPackIndex);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to end the poll loop instead of showing an error.
            throw;
        }
        catch (TimeoutException)
        {
            Post(() =>
            {
                StatusMessage = "Read timeout - check BMS connection";
                // Failed passive reads clear the values so nothing stale stays on screen.
                ClearDisplayValues();
            });
            return;
        }
        catch (Exception ex)
        {
            Post(() =>
            {
                StatusMessage = $"Read error: {ex.Message}";
                ClearDisplayValues();
            });
            return;
        }

        Post(() =>
        {
            Ppv1Display = $"{response.Ppv1:F0}";
            Vpv1Display = $"{response.Vpv1:F1}";
            Ppv2Display = $"{response.Ppv2:F0}";
            Vpv2Display = $"{response.Vpv2:F1}";
            SocDisplay = $"{response.SOC}";
            SohDisplay = $"{response.SOH}";
            VbatDisplay = $"{response.Vbat:F1}";
            PchargeDisplay = $"{response.Pcharge:F0}";
            PdischargeDisplay = $"{response.Pdischarge:F0}";
            VacRDisplay = $"{response.VacR:F1}";
            FacDisplay = $"{response.Fac:F2}";
            PtouserDisplay = $"{response.Ptouser:F0}";
            PinvDisplay = $"{response.Pinv:F0}";

            LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
            StatusMessage = "Inverter data loaded successfully";
        });
    }

    // Skips delivery if polling stopped while the relay was in flight (disconnect).
    private void Post(Action action)
    {
        // The first check avoids queuing work after a stop. The second check, on the UI thread,
        // catches a stop that happens between queuing and running.
        if (_pollCts is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_pollCts is not null)
            {
                action();
            }
        });
    }

    /// <summary>
    /// Runs on the caller's thread, so it must be called on the UI thread: either directly from
    /// OnConnectionStateChanged or inside a Post callback.
    /// </summary>
    private void ClearDisplayValues()
    {
        Ppv1Display = "--";
        Vpv1Display = "--";
        Ppv2Display = "--";
        Vpv2Display = "--";
        SocDisplay = "--";
        SohDisplay = "--";
        VbatDisplay = "--";
        PchargeDisplay = "--";
        PdischargeDisplay = "--";
        VacRDisplay = "--";
        FacDisplay = "--";
        PtouserDisplay = "--";
        PinvDisplay = "--";
        // Resets the refresh label together with the values.
        LastRefreshTime = "Not connected";
    }

    /// <summary>
    /// Unresolved until ResolveReadModeAsync chooses; Live or Passive then holds until StartPolling
    /// resets it.
    /// </summary>
    private enum ReadMode
    {
        Unresolved,
        Live,
        Passive,
    }
}
