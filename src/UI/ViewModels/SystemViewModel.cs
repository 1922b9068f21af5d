/*
 * Backs a system tab that shows the BMS real-time clock, manufacturer and pack details, and can
 * set the clock from the PC. Each read or write first asks _getConnectionType which path to use:
 * over CAN-UDS it goes through UdsSystemService, with CAN telemetry paused around the call;
 * otherwise it uses BmsClient over the serial link, addressed by the selected pack.
 * OnConnectionStateChanged, TryRefreshOnTabOpened, the commands and the pack selector all start
 * refreshes, and a serial-only timer re-reads the clock every 5 seconds. _refreshLock lets only
 * one clock read run at a time, and _isPaused makes reads already in flight drop their results.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Core.Parsing.Models;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// ViewModel for the system status, time, and manufacturer info tab
/// </summary>
public class SystemViewModel : ViewModelBase, IDisposable
{
    private readonly BmsClient _bmsClient;
    private readonly ISerialService _serialService;
    private readonly BmsCommunicationConfig _communicationConfig;
    /// <summary>
    /// Called again before every operation rather than cached, so a change of transport takes
    /// effect on the next read or write.
    /// </summary>
    private readonly Func<ConnectionType> _getConnectionType;
    /// <summary>
    /// Both services are optional; when the UDS service is null, every CAN-UDS operation only sets
    /// a status message and returns.
    /// </summary>
    private readonly UdsSystemService? _udsSystemService;
    private readonly CanUdsTelemetryService? _canUdsTelemetry;
    /// <summary>
    /// Created by StartAutoRefresh and disposed by StopAutoRefresh. It is non-null only while
    /// serial auto-refresh is running.
    /// </summary>
    private System.Threading.Timer? _rtcRefreshTimer;
    /// <summary>
    /// Only RefreshRtcAsync takes this, and it uses a zero timeout. A timer tick, command or pack
    /// change that arrives during a clock read is skipped, not queued.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _refreshLock = new(1, 1);
    private bool _isDisposed;
    private int _selectedPackIndex = 1; // 1-16, stored as ushort in protocol
    /// <summary>
    /// Checked before and after each await in the clock read, and on each timer tick. Pausing
    /// therefore stops both new and in-flight reads from writing to the display.
    /// </summary>
    private bool _isPaused;

    // RTC storage as bytes
    private byte _rtcYear;
    /// <summary>
    /// Written by the serial clock read and zeroed by ClearDisplayValues.
    /// </summary>
    private byte _rtcMonth;
    private byte _rtcDay;
    private byte _rtcHour;
    private byte _rtcMinute;
    private byte _rtcSecond;

    // UI bindings
    private string _rtcDateTimeDisplay = "--:--:--";
    private string _rtcDateDisplay = "----/--/--";
    private string _manufacturerName = "Not loaded";
    private string _companyInfo = "Not loaded";
    private string _hwVersion = "--";
    private string _fwVersion = "--";
    private string _batteryType = "Unknown";
    private string _batteryTypeBadgeColor = "#6B7280";
    private string _packName = "Not loaded";
    private string _packSerial = "Not loaded";
    private string _packVersion = "--";
    private string _statusMessage = "Connect to BMS to view RTC time and manufacturer info";
    private string _lastRefreshTime = "Not connected";
    private bool _isAutoRefreshEnabled = true; // Default to enabled

    /// <summary>
    /// Collection of available pack indices (1-16)
    /// </summary>
    public ObservableCollection<string> PackOptions { get; } = new();

    /// <summary>
    /// Currently selected pack index
    /// </summary>
    public int SelectedPackIndex
    {
        get => _selectedPackIndex;
        set
        {
            // SetProperty returns false when the same pack is chosen again, so no refresh is
            // started in that case.
            if (SetProperty(ref _selectedPackIndex, value))
            {
                OnPropertyChanged(nameof(SelectedPackIndexForComboBox));
                // Fire-and-forget. Both refresh methods catch their own exceptions and report them
                // through StatusMessage.
                _ = RefreshAllAsync(); // Refresh data when pack changes
            }
        }
    }

    /// <summary>
    /// Selected pack index for ComboBox (0-based: 0, 1, 2...)
    /// </summary>
    public int SelectedPackIndexForComboBox
    {
        // Converts between the 1-based pack number and the combo box position: position 0 gives
        // pack 1, and position 15 gives pack 16.
        get => _selectedPackIndex - 1;
        set => SelectedPackIndex = value + 1;
    }

    /// <summary>
    /// Pack sub-index for protocol (ushort)
    /// </summary>
    private ushort PackSubIndex => (ushort)_selectedPackIndex;

    /// <summary>
    /// RTC time display (as read from the BMS)
    /// </summary>
    public string RtcDateTimeDisplay
    {
        get => _rtcDateTimeDisplay;
        set => SetProperty(ref _rtcDateTimeDisplay, value);
    }

    /// <summary>
    /// RTC date display (as read from the BMS)
    /// </summary>
    public string RtcDateDisplay
    {
        get => _rtcDateDisplay;
        set => SetProperty(ref _rtcDateDisplay, value);
    }

    /// <summary>
    /// Manufacturer name
    /// </summary>
    public string ManufacturerName
    {
        get => _manufacturerName;
        set => SetProperty(ref _manufacturerName, value);
    }

    /// <summary>
    /// Company information
    /// </summary>
    public string CompanyInfo
    {
        get => _companyInfo;
        set => SetProperty(ref _companyInfo, value);
    }

    /// <summary>
    /// Hardware version (format: "major.minor")
    /// </summary>
    public string HwVersion
    {
        get => _hwVersion;
        set => SetProperty(ref _hwVersion, value);
    }

    /// <summary>
    /// Firmware version (format: "DDMMYY-Major-Minor")
    /// </summary>
    public string FwVersion
    {
        get => _fwVersion;
        set => SetProperty(ref _fwVersion, value);
    }

    /// <summary>
    /// Battery type (LFP or NMC)
    /// </summary>
    public string BatteryType
    {
        get => _batteryType;
        set => SetProperty(ref _batteryType, value);
    }

    /// <summary>
    /// Battery type badge color (hex format for CSS-like binding)
    /// LFP = Green (#10B981), NMC = Blue (#3B82F6), Unknown = Gray (#6B7280)
    /// </summary>
    public string BatteryTypeBadgeColor
    {
        get => _batteryTypeBadgeColor;
        set => SetProperty(ref _batteryTypeBadgeColor, value);
    }

    /// <summary>
    /// Pack name
    /// </summary>
    public string PackName
    {
        get => _packName;
        set => SetProperty(ref _packName, value);
    }

    /// <summary>
    /// Pack serial number
    /// </summary>
    public string PackSerial
    {
        get => _packSerial;
        set => SetProperty(ref _packSerial, value);
    }

    /// <summary>
    /// BMS pack version (0-65535)
    /// </summary>
    public string PackVersion
    {
        get => _packVersion;
        set => SetProperty(ref _packVersion, value);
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
    /// Last refresh timestamp
    /// </summary>
    public string LastRefreshTime
    {
        get => _lastRefreshTime;
        set => SetProperty(ref _lastRefreshTime, value);
    }

    /// <summary>
    /// Whether auto-refresh is enabled
    /// </summary>
    public bool IsAutoRefreshEnabled
    {
        get => _isAutoRefreshEnabled;
        set
        {
            if (SetProperty(ref _isAutoRefreshEnabled, value))
            {
                // Auto-refresh only starts on a live serial link. Enabling it while disconnected,
                // or disabling it, leaves the timer stopped.
                if (value && _serialService.IsConnected)
                {
                    StartAutoRefresh();
                }
                else
                {
                    StopAutoRefresh();
                }
            }
        }
    }

    /// <summary>
    /// Called by the host when global connection state changes.
    /// </summary>
    public void OnConnectionStateChanged(AppConnectionState state)
    {
        // The CAN-UDS check comes first, whatever state.Transport says. Only the serial branch
        // starts the 5-second timer; CAN-UDS connections get a single refresh, and plain CAN gets
        // only a message.
        if (state.IsConnected && _getConnectionType() == BMS.Desktop.UI.ConnectionType.CanUds)
        {
            StatusMessage = "Connected to BMS (CAN-UDS)";
            _ = RefreshAllAsync();
        }
        else if (state.IsConnected && state.Transport == BmsConnectionTransport.Serial &&
                 IsAutoRefreshEnabled && !_isPaused)
        {
            StartAutoRefresh();
            _ = RefreshAllAsync();
        }
        else if (state.IsConnected && state.Transport == BmsConnectionTransport.Can)
        {
            StatusMessage = "System information not available over CAN transport";
        }
        else if (!state.IsConnected)
        {
            // Disconnection stops the timer before clearing, so a later tick cannot refill the
            // fields that were just reset.
            StopAutoRefresh();
            StatusMessage = "Not connected - please connect to BMS first";
            ClearDisplayValues();
        }
    }

    /// <summary>
    /// Called by the host when this tab is activated — reloads when connected over CAN-UDS.
    /// </summary>
    public void TryRefreshOnTabOpened()
    {
        if (_isPaused) return;
        if (_getConnectionType() != BMS.Desktop.UI.ConnectionType.CanUds) return;
        // Returns only when a telemetry service exists and is not running. With no telemetry
        // service, the refresh still goes ahead.
        if (_canUdsTelemetry is { IsRunning: false }) return;
        _ = RefreshAllAsync();
    }

    /// <summary>
    /// Command to refresh RTC time from BMS
    /// </summary>
    public ICommand RefreshRtcCommand { get; }

    /// <summary>
    /// Command to sync RTC with PC time
    /// </summary>
    public ICommand SyncRtcCommand { get; }

    /// <summary>
    /// Command to refresh manufacturer info
    /// </summary>
    public ICommand RefreshManufacturerInfoCommand { get; }

    /// <summary>
    /// Command to refresh all data
    /// </summary>
    public ICommand RefreshAllCommand { get; }

    /// <summary>
    /// Initializes a new instance of SystemViewModel
    /// </summary>
    /// <param name="bmsClient">BMS protocol client</param>
    /// <param name="serialService">Serial port service</param>
    /// <param name="communicationConfig">Communication layer configuration</param>
    public SystemViewModel(BmsClient bmsClient, ISerialService serialService,
        BmsCommunicationConfig communicationConfig,
        Func<BMS.Desktop.UI.ConnectionType>? getConnectionType = null,
        UdsSystemService? udsSystemService = null,
        CanUdsTelemetryService? canUdsTelemetry = null)
    {
        Console.WriteLine("SystemViewModel: Constructor called");

        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _communicationConfig = communicationConfig ?? throw new ArgumentNullException(nameof(communicationConfig));
        // With no selector supplied, every operation takes the serial (BmsClient) path.
        _getConnectionType = getConnectionType ?? (() => BMS.Desktop.UI.ConnectionType.Uart);
        _udsSystemService = udsSystemService;
        _canUdsTelemetry = canUdsTelemetry;

        Console.WriteLine("SystemViewModel: Dependencies injected");

        // Initialize pack options (1-16)
        for (int i = 1; i <= 16; i++)
        {
            PackOptions.Add($"Pack {i}");
        }

        Console.WriteLine($"SystemViewModel: Added {PackOptions.Count} pack options");

        // Initialize commands
        RefreshRtcCommand = new RelayCommand<object?>(_ => _ = RefreshRtcAsync());
        SyncRtcCommand = new RelayCommand<object?>(_ => _ = SyncRtcWithPcAsync());
        RefreshManufacturerInfoCommand = new RelayCommand<object?>(_ => _ = RefreshManufacturerInfoAsync());
        RefreshAllCommand = new RelayCommand<object?>(_ => _ = RefreshAllAsync());

        Console.WriteLine("SystemViewModel: Commands initialized");
        Console.WriteLine($"SystemViewModel: Status message = '{StatusMessage}'");
        Console.WriteLine($"SystemViewModel: RTC display = '{RtcDateTimeDisplay}'");
        Console.WriteLine("SystemViewModel: Constructor completed successfully");
    }



    /// <summary>
    /// Starts automatic RTC refresh every 5 seconds
    /// </summary>
    private void StartAutoRefresh()
    {
        // Disposes any existing timer first, so repeated calls never leave two timers firing.
        StopAutoRefresh();

        // Update RTC every 5 seconds, first read after a 2-second delay.
        _rtcRefreshTimer = new System.Threading.Timer(async _ =>
        {
            if (_isPaused)
            {
                return;
            }

            try
            {
                await RefreshRtcAsync();
            }
            catch (Exception)
            {
                // Ignore errors in background refresh
            }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Stops automatic RTC refresh
    /// </summary>
    private void StopAutoRefresh()
    {
        // Disposing does not wait for a callback that is already running. That callback relies on
        // the pause and lock checks inside RefreshRtcAsync.
        _rtcRefreshTimer?.Dispose();
        _rtcRefreshTimer = null;
    }

    /// <summary>
    /// Pause auto-refresh without disabling it permanently
    /// </summary>
    public void PauseAutoRefresh()
    {
        // A refresh in flight is not waited for, since it may need this thread to finish; it bails
        // out at its next pause check instead of writing to the display.
        _isPaused = true;
        StopAutoRefresh();
    }

    /// <summary>
    /// Resume auto-refresh after being paused
    /// </summary>
    public void ResumeAutoRefresh()
    {
        // Resuming does not read right away. The first timer read comes 2 seconds later, and only
        // on a connected serial link with auto-refresh enabled.
        _isPaused = false;
        if (IsAutoRefreshEnabled && _serialService.IsConnected)
        {
            StartAutoRefresh();
        }
    }

    /// <summary>
    /// Reads RTC time from BMS
    /// </summary>
    private async Task RefreshRtcAsync()
    {
        // Non-blocking check: skip if another refresh is running
        if (!await _refreshLock.WaitAsync(0))
        {
            return;
        }
        try
        {
            // Every return from here on runs inside the try, so the finally always releases the
            // semaphore.
            if (_isPaused) return;

            if (_getConnectionType() == BMS.Desktop.UI.ConnectionType.CanUds)
            {
                if (_udsSystemService == null)
                {
                    StatusMessage = "UDS system service not available";
                    return;
                }
                try
                {
                    StatusMessage = "Reading RTC via CAN-UDS...";
                    // Telemetry is paused for the duration of the request and resumed even if it
                    // throws. See WithPausedUdsTelemetryAsync.
                    var udsRtc = await WithPausedUdsTelemetryAsync(() => _udsSystemService.ReadRtcTimeAsync());
                    // A pause that arrives while the request is pending discards the reply here,
                    // leaving the previous display untouched.
                    if (_isPaused) return;
                    var dt = udsRtc.ToDateTime();
                    RtcDateTimeDisplay = $"{udsRtc.Hours:D2}:{udsRtc.Minutes:D2}:{udsRtc.Seconds:D2}";
                    // The year comes from ToDateTime, while month and day come straight from the
                    // UDS fields.
                    RtcDateDisplay = $"{dt.Year:D4}-{udsRtc.Month:D2}-{udsRtc.Day:D2}";
                    LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
                    StatusMessage = "RTC time updated (CAN-UDS)";
                }
                catch (TimeoutException)
                {
                    StatusMessage = "RTC read timeout - check BMS connection";
                    RtcDateTimeDisplay = "--:--:--";
                    RtcDateDisplay = "----/--/--";
                }
                catch (Exception ex)
                {
                    StatusMessage = $"RTC read error: {ex.Message}";
                    RtcDateTimeDisplay = "--:--:--";
                    RtcDateDisplay = "----/--/--";
                }
                // The CAN-UDS branch handles its own errors and never falls through to the serial
                // path.
                return;
            }

            if (!_serialService.IsConnected)
            {
                StatusMessage = "Not connected - please connect to BMS first";
                RtcDateTimeDisplay = "--:--:--";
                RtcDateDisplay = "----/--/--";
                return;
            }

            if (_isPaused) return;
            // PackSubIndex addresses the selected pack, for example pack 3 sends sub-index 3.
            var response = await _bmsClient.GetRtcTimeAsync(PackSubIndex);
            if (_isPaused) return;

            // Store RTC components
            _rtcYear = response.Year;
            _rtcMonth = response.Month;
            _rtcDay = response.Date;
            _rtcHour = response.Hour;
            _rtcMinute = response.Minutes;
            _rtcSecond = response.Seconds;

            // Update display
            var fullYear = 2000 + response.Year;
            // Each field is padded to two digits: Hour 9, Minutes 5, Seconds 3 display as
            // "09:05:03".
            RtcDateTimeDisplay = $"{response.Hour:D2}:{response.Minutes:D2}:{response.Seconds:D2}";
            RtcDateDisplay = $"{fullYear:D4}-{response.Month:D2}-{response.Date:D2}"; // YYYY-MM-DD (ISO format)
            LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
            StatusMessage = "RTC time updated";
        }
        catch (TimeoutException)
        {
            // Timeouts and other errors both reset the clock fields to placeholders, so a stale
            // time never stays on screen beside an error.
            StatusMessage = "RTC read timeout - check BMS connection";
            RtcDateTimeDisplay = "--:--:--";
            RtcDateDisplay = "----/--/--";
        }
        catch (Exception ex)
        {
            StatusMessage = $"RTC read error: {ex.Message}";
            RtcDateTimeDisplay = "--:--:--";
            RtcDateDisplay = "----/--/--";
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Syncs RTC with PC time
    /// </summary>
    private async Task SyncRtcWithPcAsync()
    {
        // Clock writes do not take _refreshLock or check _isPaused, so a sync can overlap a
        // background read.
        if (_getConnectionType() == BMS.Desktop.UI.ConnectionType.CanUds)
        {
            if (_udsSystemService == null)
            {
                StatusMessage = "UDS system service not available";
                return;
            }

            try
            {
                StatusMessage = "Syncing RTC with PC time (CAN-UDS)...";
                var pcTime = DateTime.Now;
                // The PC's local time is captured once. That same value is sent and shown in the
                // success message.
                var udsRtc = UdsRtcTime.FromDateTime(pcTime);
                await WithPausedUdsTelemetryAsync(() => _udsSystemService.WriteRtcTimeAsync(udsRtc));
                StatusMessage = $"RTC synced successfully at {pcTime:HH:mm:ss}";
                // After a short wait the clock is read back. The read-back returns silently if
                // another read still holds _refreshLock.
                await Task.Delay(200);
                await RefreshRtcAsync();
            }
            catch (TimeoutException)
            {
                StatusMessage = "RTC sync timeout - check BMS connection";
            }
            catch (InvalidOperationException ex) when (IsSecurityLockoutError(ex))
            {
                StatusMessage = "RTC sync failed: security lockout - wait and retry or power-cycle ECU";
            }
            catch (Exception ex)
            {
                StatusMessage = $"RTC sync error: {ex.Message}";
            }
            return;
        }

        if (!_serialService.IsConnected)
        {
            StatusMessage = "Not connected - please connect to BMS first";
            return;
        }

        try
        {
            StatusMessage = "Syncing RTC with PC time...";

            var pcTime = DateTime.Now;
            var response = await _bmsClient.SetRtcTimeAsync(PackSubIndex, pcTime);

            // A reply with a failure status is not an exception. The status is shown as two hex
            // digits, for example 5 becomes "0x05".
            if (response.IsSuccess)
            {
                StatusMessage = $"RTC synced successfully at {pcTime:HH:mm:ss}";
                await Task.Delay(200);
                await RefreshRtcAsync();
            }
            else
            {
                StatusMessage = $"RTC sync failed with status code 0x{response.Status:X2}";
            }
        }
        catch (TimeoutException)
        {
            StatusMessage = "RTC sync timeout - check BMS connection";
        }
        catch (Exception ex)
        {
            StatusMessage = $"RTC sync error: {ex.Message}";
        }
    }

    /// <summary>
    /// Reads manufacturer information from BMS
    /// </summary>
    private async Task RefreshManufacturerInfoAsync()
    {
        // Unlike the clock read, this path has no lock and no pause checks. A pause does not stop
        // its results from being shown.
        if (_getConnectionType() == BMS.Desktop.UI.ConnectionType.CanUds)
        {
            if (_udsSystemService == null)
            {
                StatusMessage = "UDS system service not available";
                return;
            }
            try
            {
                StatusMessage = "Reading system info via CAN-UDS...";
                var udsInfo = await WithPausedUdsTelemetryAsync(() => _udsSystemService.ReadSystemInfoAsync());
                ApplyUdsSystemInfo(udsInfo);
                LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
                StatusMessage = "System info loaded successfully (CAN-UDS)";
            }
            catch (TimeoutException)
            {
                StatusMessage = "System info read timeout - check BMS connection";
            }
            catch (Exception ex)
            {
                StatusMessage = $"System info error: {ex.Message}";
            }
            return;
        }

        if (!_serialService.IsConnected)
        {
            StatusMessage = "Not connected - please connect to BMS first";
            return;
        }

        try
        {
            StatusMessage = "Reading manufacturer info...";

            var response = await _bmsClient.ReadManufacturerInfoAsync(PackSubIndex);

            // Blank or whitespace text fields are shown as "Unknown" rather than empty.
            ManufacturerName = string.IsNullOrWhiteSpace(response.ManufacturerName) ? "Unknown" : response.ManufacturerName;
            CompanyInfo = string.IsNullOrWhiteSpace(response.CompanyInfo) ? "Unknown" : response.CompanyInfo;
            HwVersion = $"{response.HardwareMajorVersion}.{response.HardwareMinorVersion}";

            // Store hardware version in communication layer config
            _communicationConfig.SetHardwareVersion(response.HardwareMajorVersion, response.HardwareMinorVersion);
            FwVersion = response.FormatFirmwareVersion();

            // Labels and badge colours match ApplyBatteryTypeDisplay, which serves the CAN-UDS
            // path.
            BatteryType = response.BatteryType switch
            {
                BMS.Desktop.Core.Parsing.Models.BatteryType.LFP => "LFP (Lithium Iron Phosphate)",
                BMS.Desktop.Core.Parsing.Models.BatteryType.NMC => "NMC (Nickel Manganese Cobalt)",
                _ => "Unknown"
            };

            BatteryTypeBadgeColor = response.BatteryType switch
            {
                BMS.Desktop.Core.Parsing.Models.BatteryType.LFP => "#10B981", // Green (emerald-500)
                BMS.Desktop.Core.Parsing.Models.BatteryType.NMC => "#3B82F6", // Blue (blue-500)
                _ => "#6B7280" // Gray (gray-500)
            };

            PackName = string.IsNullOrWhiteSpace(response.PackName) ? "Unknown" : response.PackName;
            PackSerial = string.IsNullOrWhiteSpace(response.PackSerial) ? "Unknown" : response.PackSerial;
            // On the serial path every pack version is shown as a number, including 0. The CAN-UDS
            // path shows "--" for 0.
            PackVersion = $"{response.PackVersion}";

            LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
            StatusMessage = "Manufacturer info loaded successfully";
        }
        catch (TimeoutException)
        {
            StatusMessage = "Manufacturer info read timeout - check BMS connection";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Manufacturer info error: {ex.Message}";
        }
    }

    /// <summary>
    /// Refreshes all data
    /// </summary>
    private async Task RefreshAllAsync()
    {
        // The two reads run in sequence. If the clock read is skipped because another read holds
        // the lock, the manufacturer read still runs.
        await RefreshRtcAsync();
        await RefreshManufacturerInfoAsync();
    }

    /// <summary>
    /// Maps the CAN-UDS reply onto the same properties the serial path fills, using "--" for
    /// missing versions and "Unknown" for missing names.
    /// </summary>
    private void ApplyUdsSystemInfo(UdsSystemInfo info)
    {
        ManufacturerName = string.IsNullOrWhiteSpace(info.ManufacturerName) ? "Unknown" : info.ManufacturerName;
        CompanyInfo = string.IsNullOrWhiteSpace(info.CompanyInfo) ? "Unknown" : info.CompanyInfo;
        HwVersion = string.IsNullOrWhiteSpace(info.HwVersion) ? "--" : info.HwVersion;
        // Receives the raw string even when it is blank, although the display shows "--" in that
        // case.
        _communicationConfig.SetHardwareVersionFromString(info.HwVersion);
        FwVersion = string.IsNullOrWhiteSpace(info.FwVersion) ? "--" : info.FwVersion;
        PackSerial = string.IsNullOrWhiteSpace(info.PackSerial) ? "Unknown" : info.PackSerial;
        ApplyBatteryTypeDisplay(info.BatteryTypeCode);
        PackName = string.IsNullOrWhiteSpace(info.PackName) ? "Unknown" : info.PackName;
        PackVersion = info.PackVersion > 0 ? info.PackVersion.ToString() : "--";
    }

    /// <summary>
    /// Code 0 maps to LFP and code 1 to NMC. Null and any other value fall to the gray "Unknown"
    /// badge.
    /// </summary>
    private void ApplyBatteryTypeDisplay(byte? batteryTypeCode)
    {
        switch (batteryTypeCode)
        {
            case 0:
                BatteryType = "LFP (Lithium Iron Phosphate)";
                BatteryTypeBadgeColor = "#10B981";
                break;
            case 1:
                BatteryType = "NMC (Nickel Manganese Cobalt)";
                BatteryTypeBadgeColor = "#3B82F6";
                break;
            default:
                BatteryType = "Unknown";
                BatteryTypeBadgeColor = "#6B7280";
                break;
        }
    }

    private static bool IsSecurityLockoutError(Exception ex)
    {
        // Walks the exception and each InnerException in turn, so a lockout code wrapped by other
        // layers is still found.
        for (Exception? inner = ex; inner != null; inner = inner.InnerException!)
        {
            // The match is a case-insensitive substring search on the message text.
            if (inner.Message.Contains("0x36", StringComparison.OrdinalIgnoreCase) ||
                inner.Message.Contains("NRC=0x36", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Wraps a UDS request returning a value. Telemetry is paused first so its traffic does not mix
    /// with the request, and the finally resumes it even if the request throws.
    /// </summary>
    private async Task<T> WithPausedUdsTelemetryAsync<T>(Func<Task<T>> operation)
    {
        // With no telemetry service, the operation simply runs on its own.
        if (_canUdsTelemetry == null)
        {
            return await operation();
        }

        _canUdsTelemetry.Pause();
        try
        {
            return await operation();
        }
        finally
        {
            _canUdsTelemetry.Resume();
        }
    }

    /// <summary>
    /// Same pause-then-resume wrapping for operations that return no value, such as the clock
    /// write.
    /// </summary>
    private async Task WithPausedUdsTelemetryAsync(Func<Task> operation)
    {
        if (_canUdsTelemetry == null)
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
            _canUdsTelemetry.Resume();
        }
    }

    /// <summary>
    /// Clears all display values
    /// </summary>
    private void ClearDisplayValues()
    {
        // Restores the constructor defaults for every display field except StatusMessage, which
        // the caller sets.
        RtcDateTimeDisplay = "--:--:--";
        RtcDateDisplay = "----/--/--";
        _rtcYear = 0;
        _rtcMonth = 0;
        _rtcDay = 0;
        _rtcHour = 0;
        _rtcMinute = 0;
        _rtcSecond = 0;

        ManufacturerName = "Not loaded";
        CompanyInfo = "Not loaded";
        HwVersion = "--";
        FwVersion = "--";
        BatteryType = "Unknown";
        BatteryTypeBadgeColor = "#6B7280";
        PackName = "Not loaded";
        PackSerial = "Not loaded";
        PackVersion = "--";

        LastRefreshTime = "Not connected";
    }

    /// <summary>
    /// Disposes the ViewModel and releases resources
    /// </summary>
    public void Dispose()
    {
        // Repeated calls are harmless: after the first call the flag makes them return at once.
        if (_isDisposed)
            return;

        // The timer is stopped before the semaphore is disposed, which keeps new timer ticks from
        // reaching it.
        StopAutoRefresh();
        _refreshLock?.Dispose();

        _isDisposed = true;
    }
}
