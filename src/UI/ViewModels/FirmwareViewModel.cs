/*
 * Runs a firmware flash from the UI and picks the route from the connection type stored by
 * SetConnectionType: raw CAN and CAN UDS go to their upgrade services, and any other type reads
 * the file and sends it through the UART flasher. The UART flasher gets a cancellation source that
 * exists only for that run. Progress and StatusMessage are updated directly by the UART flasher's
 * reports, while the CAN services' events are posted to the UI thread. The connection flag, the
 * file selection and IsFlashing decide which of the three commands are enabled, and they are
 * re-evaluated whenever any of these changes.
 */
using System.IO;
using System.Windows.Input;
using Avalonia.Threading;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Models;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Core.OTA;
using BMS.Desktop.Core.OTA.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// Firmware tab: flashes the selected file with the transport of the connection — UART through
/// the BMS firmware commands, raw CAN through IFirmwareUpgradeService, CAN UDS through
/// CanUdsFirmwareUpgradeService (with bootloader recovery once unlocked).
/// </summary>
public class FirmwareViewModel : ViewModelBase, IDisposable
{
    private readonly FirmwareOtaService _uartFlasher;
    private readonly IFirmwareUpgradeService _canFirmwareUpgradeService;
    private readonly CanUdsFirmwareUpgradeService _canUdsFirmwareUpgradeService;
    private readonly UdsConfig _udsConfig;
    private readonly ILogger<FirmwareViewModel> _logger;

    /// <summary>
    /// Set after construction through SetSystemViewModel; while it is null, the pause and resume
    /// around a flash are skipped.
    /// </summary>
    private SystemViewModel? _systemViewModel;
    /// <summary>
    /// Any value other than Can and CanUds takes the UART branch in both FlashAsync and AbortAsync.
    /// </summary>
    private ConnectionType _connectionType;
    private bool _isConnected;
    private string? _selectedFilePath;
    private bool _isFlashing;
    private double _progress;
    private string _statusMessage = "Select a firmware file to update your device";
    /// <summary>
    /// Set by UnlockBootloaderRecoveryMode and never cleared here, so once unlocked, recovery mode
    /// is offered whenever the transport is CAN UDS.
    /// </summary>
    private bool _isRecoveryModeUnlocked;
    /// <summary>
    /// Has no effect in FlashAsync unless IsRecoveryModeAvailable is also true, so a true value
    /// left over after switching transport is ignored.
    /// </summary>
    private bool _useRecoveryMode;
    private string? _recoveryModeStatus;
    /// <summary>
    /// Exists only while a UART flash runs: FlashAsync creates it, AbortAsync cancels it, and
    /// FlashAsync's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _uartCts;

    public FirmwareViewModel(
        FirmwareOtaService uartFlasher,
        IFirmwareUpgradeService canFirmwareUpgradeService,
        CanUdsFirmwareUpgradeService canUdsFirmwareUpgradeService,
        UdsConfig udsConfig,
        ILogger<FirmwareViewModel> logger)
    {
        _uartFlasher = uartFlasher ?? throw new ArgumentNullException(nameof(uartFlasher));
        _canFirmwareUpgradeService = canFirmwareUpgradeService ?? throw new ArgumentNullException(nameof(canFirmwareUpgradeService));
        _canUdsFirmwareUpgradeService = canUdsFirmwareUpgradeService ?? throw new ArgumentNullException(nameof(canUdsFirmwareUpgradeService));
        _udsConfig = udsConfig ?? throw new ArgumentNullException(nameof(udsConfig));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Both CAN services report from their own threads.
        _canFirmwareUpgradeService.UpgradeProgressChanged += OnCanUpgradeProgress;
        // Both services share one handler, so whichever transport is active writes to the same
        // Progress and StatusMessage; Dispose removes both subscriptions.
        _canUdsFirmwareUpgradeService.UpgradeProgressChanged += OnCanUpgradeProgress;

        // The flash task is started and discarded, so the command returns at once and FlashAsync
        // reports failures through StatusMessage. It is enabled only with a connection, a chosen
        // file and no flash running, and RaiseCommands must run after any of these changes for the
        // button to follow.
        FlashFirmwareCommand = new RelayCommand<object>(_ => _ = FlashAsync(), _ => _isConnected && HasSelectedFile && !IsFlashing);
        // Abort is enabled only while IsFlashing is true.
        AbortCommand = new RelayCommand<object>(_ => _ = AbortAsync(), _ => IsFlashing);
        // Setting null through the property makes HasSelectedFile false and re-evaluates all three
        // commands.
        ClearSelectionCommand = new RelayCommand<object>(_ => SelectedFilePath = null, _ => HasSelectedFile && !IsFlashing);
    }

    public ICommand FlashFirmwareCommand { get; }
    public ICommand AbortCommand { get; }
    public ICommand ClearSelectionCommand { get; }

    public string? SelectedFilePath
    {
        get => _selectedFilePath;
        set
        {
            // Only a real change notifies the derived properties and re-evaluates the commands,
            // because Flash and Clear both depend on HasSelectedFile.
            if (SetProperty(ref _selectedFilePath, value))
            {
                OnPropertyChanged(nameof(HasSelectedFile));
                OnPropertyChanged(nameof(SelectFileButtonText));
                RaiseCommands();
            }
        }
    }

    public bool HasSelectedFile => !string.IsNullOrEmpty(SelectedFilePath);

    /// <summary>
    /// Shows only the file name, e.g. C:\fw\bms_v2.bin shows as bms_v2.bin; the null-forgiving
    /// operator relies on HasSelectedFile having ruled out null.
    /// </summary>
    public string SelectFileButtonText => HasSelectedFile ? Path.GetFileName(SelectedFilePath)! : "Select firmware file";

    public bool IsFlashing
    {
        get => _isFlashing;
        private set
        {
            // CanSelectFile and CanAbort are computed from IsFlashing rather than stored, so they
            // are notified here; all three commands depend on it as well.
            if (SetProperty(ref _isFlashing, value))
            {
                OnPropertyChanged(nameof(CanSelectFile));
                OnPropertyChanged(nameof(CanAbort));
                RaiseCommands();
            }
        }
    }

    public bool CanSelectFile => !IsFlashing;

    public bool CanAbort => IsFlashing;

    /// <summary>0-100.</summary>
    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>Shown once unlocked (seven version clicks) and only for CAN UDS.</summary>
    public bool IsRecoveryModeAvailable => _isRecoveryModeUnlocked && _connectionType == ConnectionType.CanUds;

    /// <summary>Checking it reads the device's mode, so the user sees which flow will be used.</summary>
    public bool UseRecoveryMode
    {
        get => _useRecoveryMode;
        set
        {
            if (SetProperty(ref _useRecoveryMode, value))
            {
                // A probe runs only when the box is checked while connected and recovery is
                // available. Checking it in any other state leaves the earlier status in place,
                // and unchecking clears the status.
                if (value && _isConnected && IsRecoveryModeAvailable)
                    _ = ProbeEcuModeAsync();
                else if (!value)
                    RecoveryModeStatus = null;
            }
        }
    }

    public string? RecoveryModeStatus
    {
        get => _recoveryModeStatus;
        private set
        {
            if (SetProperty(ref _recoveryModeStatus, value))
                OnPropertyChanged(nameof(HasRecoveryModeStatus));
        }
    }

    public bool HasRecoveryModeStatus => !string.IsNullOrEmpty(RecoveryModeStatus);

    public void SetSystemViewModel(SystemViewModel systemViewModel) => _systemViewModel = systemViewModel;

    public void SetConnectionType(ConnectionType connectionType)
    {
        // Only availability is notified; UseRecoveryMode keeps its value, and FlashAsync ignores
        // it unless availability holds.
        _connectionType = connectionType;
        OnPropertyChanged(nameof(IsRecoveryModeAvailable));
    }

    public void OnConnectionStateChanged(AppConnectionState state)
    {
        _isConnected = state.IsConnected;
        // While a flash runs, its progress owns StatusMessage, so a connection change rewrites it
        // only when idle; the commands are re-evaluated in either case because Flash depends on
        // the connection flag.
        if (!IsFlashing)
            StatusMessage = state.IsConnected
                ? "Select a firmware file to update your device"
                : "Connect to a device to update its firmware";
        RaiseCommands();
    }

    public void UnlockBootloaderRecoveryMode()
    {
        _isRecoveryModeUnlocked = true;
        OnPropertyChanged(nameof(IsRecoveryModeAvailable));
    }

    private async Task FlashAsync()
    {
        // Path and transport are captured before the first await, so a later change of connection
        // type does not switch services in the middle of this run.
        var path = SelectedFilePath!;
        var transport = _connectionType;
        IsFlashing = true;
        Progress = 0;
        StatusMessage = "Starting firmware update...";
        // RTC polling on the System tab would share the UART with the flash.
        _systemViewModel?.PauseAutoRefresh();
        _logger.LogInformation("Flashing {File} over {Transport}", path, transport);
        try
        {
            bool success;
            switch (transport)
            {
                case ConnectionType.Can:
                    success = await _canFirmwareUpgradeService.StartUpgradeAsync(path);
                    break;
                case ConnectionType.CanUds:
                    // The recovery flag is true only when the tool is unlocked, the transport is
                    // CAN UDS and the user checked the box.
                    success = await _canUdsFirmwareUpgradeService.StartUpgradeAsync(path, IsRecoveryModeAvailable && UseRecoveryMode);
                    break;
                default:
                    // Created before the file is read, so AbortAsync already finds a source to
                    // cancel while the UART flash is under way.
                    _uartCts = new CancellationTokenSource();
                    var image = await File.ReadAllBytesAsync(path);
                    // Progress reaches OnUartProgress through InlineProgress, and cancellation
                    // arrives through the token that AbortAsync triggers.
                    success = await _uartFlasher.FlashAsync(image, null, new InlineProgress(OnUartProgress), _uartCts.Token);
                    break;
            }
            // The result is only logged; the status text stays as the last progress report left
            // it.
            _logger.LogInformation("Firmware flash finished: success={Success}", success);
        }
        catch (OperationCanceledException)
        {
            // Cancellation on the UART path is caught ahead of the general handler, so an abort is
            // shown as such and not logged as an error.
            StatusMessage = "Firmware update aborted";
        }
        catch (Exception ex)
        {
            // Any other failure, including a file that cannot be read, is logged and shown with
            // its message.
            _logger.LogError(ex, "Firmware flash failed");
            StatusMessage = $"Firmware update failed: {ex.Message}";
        }
        finally
        {
            // Cleanup runs whatever the outcome: dropping the UART source makes a later abort a
            // no-op, clearing IsFlashing re-enables the commands, and the System tab resumes
            // polling.
            _uartCts?.Dispose();
            _uartCts = null;
            IsFlashing = false;
            _systemViewModel?.ResumeAutoRefresh();
        }
    }

    private async Task AbortAsync()
    {
        StatusMessage = "Aborting firmware update...";
        // Abort follows the current connection type and only requests the stop; FlashAsync still
        // runs its own cleanup once the flash call returns.
        switch (_connectionType)
        {
            case ConnectionType.Can:
                await _canFirmwareUpgradeService.AbortUpgradeAsync();
                break;
            case ConnectionType.CanUds:
                await _canUdsFirmwareUpgradeService.AbortUpgradeAsync();
                break;
            default:
                // A null source means no UART flash is running, so the null-conditional call does
                // nothing.
                _uartCts?.Cancel();
                break;
        }
    }

    private async Task ProbeEcuModeAsync()
    {
        RecoveryModeStatus = "Reading device mode...";
        var (success, mode) = await _canUdsFirmwareUpgradeService.ReadEcuModeAsync();
        // Three outcomes: no reading, a mode equal to ExpectedBootloaderEcuMode, or any other
        // mode. X2 prints the mode as two hex digits, e.g. 10 as 0x0A.
        RecoveryModeStatus = !success || mode == null
            ? "Device mode could not be read - the normal flow will be used"
            : mode == _udsConfig.ExpectedBootloaderEcuMode
                ? $"Device is in bootloader mode (0x{mode:X2}) - flashing to the recovery address"
                : $"Device is not in bootloader mode (0x{mode:X2}) - the normal flow will be used";
    }

    private void OnUartProgress(FirmwareFlashProgress progress)
    {
        // Called synchronously on the reporting thread through InlineProgress, so unlike the CAN
        // handler it sets the properties without posting.
        Progress = progress.ProgressPercent;
        StatusMessage = progress.StatusMessage;
    }

    private void OnCanUpgradeProgress(FirmwareUpgradeProgress progress)
    {
        // Posting moves the update onto the UI thread, where bound property notifications must be
        // raised; posts at the same priority run in the order they were queued.
        Dispatcher.UIThread.Post(() =>
        {
            Progress = progress.ProgressPercent;
            StatusMessage = progress.StatusMessage;
        });
    }

    /// <summary>
    /// The casts succeed because the constructor builds all three commands as
    /// RelayCommand&lt;object&gt;; each listener then re-queries CanExecute.
    /// </summary>
    private void RaiseCommands()
    {
        (FlashFirmwareCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
        (AbortCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
        (ClearSelectionCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        // Unsubscribing stops the CAN services' events from reaching this view model after
        // disposal; a UART flash still in progress is cancelled as well.
        _canFirmwareUpgradeService.UpgradeProgressChanged -= OnCanUpgradeProgress;
        _canUdsFirmwareUpgradeService.UpgradeProgressChanged -= OnCanUpgradeProgress;
        _uartCts?.Cancel();
    }

    /// <summary>
    /// Reports on the flashing thread itself, so progress is in order with the final status.
    /// </summary>
    private sealed class InlineProgress : IProgress<FirmwareFlashProgress>
    {
        private readonly Action<FirmwareFlashProgress> _report;

        public InlineProgress(Action<FirmwareFlashProgress> report) => _report = report;

        /// <summary>
        /// Calls the callback synchronously, unlike Progress&lt;T&gt;, which posts to the
        /// synchronization context captured when it is created.
        /// </summary>
        public void Report(FirmwareFlashProgress value) => _report(value);
    }
}
