/*
 * Takes a connected board through registration. A board check reads its identity and versions, an
 * RTC sync sets its clock, a UUID is allocated from the internal API, and registration sends the
 * form to the API, then writes the returned endpoint, device ID and access key to the board and
 * checks it again. Each command is enabled from shared state (connection, a busy flag, registered,
 * clock synced, form complete), and RaiseCommands re-evaluates all six whenever that state
 * changes. Failures are logged and shown as toasts, or as RTC error text for the clock step.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Layout;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Core.InternalApi;
using BMS.Desktop.Core.InternalApi.Models;
using BMS.Desktop.Core.Provisioning;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// Internal device-registration tool: checks the board's UUID, syncs its RTC, gets a new UUID
/// from the internal API, registers it with the device metadata, writes the issued identity to
/// the board (0x50) and shows the QR label.
/// </summary>
public class UuidProvisioningViewModel : ViewModelBase
{
    /// <summary>
    /// Every board call here targets this sub-index, so only that pack's identity, clock and
    /// versions are read or written.
    /// </summary>
    private const ushort PackSubIndex = 1;

    private readonly BmsClient _bmsClient;
    private readonly InternalApiService _internalApiService;
    private readonly DeviceLabelGenerator _labelGenerator;
    private readonly ILogger<UuidProvisioningViewModel> _logger;
    /// <summary>
    /// Stays null until SetNotificationManager is called, and while it is null ShowToast drops its
    /// messages.
    /// </summary>
    private WindowNotificationManager? _notificationManager;

    /// <summary>
    /// Updated only in OnConnectionStateChanged and read by every board command's predicate and by
    /// the RTC warning.
    /// </summary>
    private bool _isConnected;
    /// <summary>
    /// Changed only through SetBusy so the commands re-evaluate. It blocks the other steps while a
    /// sync, allocation or registration runs, but a board check on its own does not set it.
    /// </summary>
    private bool _isBusy;
    private bool _isCheckingBoard;
    private bool _isAlreadyRegistered;
    private string _existingUuid = string.Empty;
    private string _existingDeviceId = string.Empty;
    private string _existingSku = string.Empty;
    private bool _isCoinCellInstalled;
    private bool _isSyncingRtc;
    /// <summary>
    /// Cleared only on disconnect, so a completed sync keeps Register available across later board
    /// checks.
    /// </summary>
    private bool _isRtcSynced;
    private string _rtcSyncStatus = string.Empty;
    private string? _rtcErrorMessage;
    private string _generatedUuid = string.Empty;
    private string? _selectedProductType;
    private string _hardwareRevision = string.Empty;
    private string _firmwareVersion = string.Empty;
    private int _licenseTypeIndex;
    private string _orderId = string.Empty;
    private string _customerName = string.Empty;
    private bool _isRegistrationComplete;
    private string _registrationResult = string.Empty;
    /// <summary>
    /// Holds the plain device ID for the QR command. It is not cleared on disconnect, so the label
    /// of the last registration stays available.
    /// </summary>
    private string _registeredDeviceId = string.Empty;
    private string _testDeviceId = string.Empty;

    public UuidProvisioningViewModel(
        BmsClient bmsClient,
        InternalApiService internalApiService,
        DeviceLabelGenerator labelGenerator,
        ILogger<UuidProvisioningViewModel> logger)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _internalApiService = internalApiService ?? throw new ArgumentNullException(nameof(internalApiService));
        _labelGenerator = labelGenerator ?? throw new ArgumentNullException(nameof(labelGenerator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Board and API steps need a connection and no busy step; Get UUID is also disabled once
        // the board already carries production info.
        RecheckBoardCommand = new RelayCommand<object>(_ => _ = RecheckBoardAsync(), _ => _isConnected && !_isBusy);
        // RTC sync is offered only after the user confirms a coin cell is fitted; the
        // IsCoinCellInstalled setter re-evaluates this predicate.
        SyncRtcCommand = new RelayCommand<object>(_ => _ = SyncRtcAsync(), _ => _isConnected && !_isBusy && IsCoinCellInstalled);
        GetUuidCommand = new RelayCommand<object>(_ => _ = GetUuidAsync(), _ => _isConnected && !_isBusy && !IsAlreadyRegistered);
        RegisterCommand = new RelayCommand<object>(_ => _ = RegisterAsync(), _ => CanRegister);
        // ShowLabel runs synchronously and catches its own errors, reporting them as a toast.
        ShowQrLabelCommand = new RelayCommand<object>(_ => ShowLabel(_registeredDeviceId), _ => IsRegistrationComplete);
        // The test ID is trimmed before use, and whitespace-only text keeps the command disabled.
        GenerateTestQrCommand = new RelayCommand<object>(_ => ShowLabel(TestDeviceId.Trim()), _ => !string.IsNullOrWhiteSpace(TestDeviceId));
    }

    #region Commands

    public ICommand RecheckBoardCommand { get; }
    public ICommand SyncRtcCommand { get; }
    public ICommand GetUuidCommand { get; }
    public ICommand RegisterCommand { get; }
    public ICommand ShowQrLabelCommand { get; }
    public ICommand GenerateTestQrCommand { get; }

    #endregion

    #region Board status

    public bool IsCheckingBoard
    {
        get => _isCheckingBoard;
        private set => SetProperty(ref _isCheckingBoard, value);
    }

    /// <summary>The board already carries production info (a non-zero UUID).</summary>
    public bool IsAlreadyRegistered
    {
        get => _isAlreadyRegistered;
        private set
        {
            // SetAndRefresh re-evaluates every command, since Get UUID and Register both depend on
            // this flag; the derived warning needs its own notification.
            if (SetAndRefresh(ref _isAlreadyRegistered, value))
                OnPropertyChanged(nameof(ShowRtcNotSyncedWarning));
        }
    }

    public string ExistingUuid
    {
        get => _existingUuid;
        private set => SetProperty(ref _existingUuid, value);
    }

    public string ExistingDeviceId
    {
        get => _existingDeviceId;
        private set => SetProperty(ref _existingDeviceId, value);
    }

    public string ExistingSku
    {
        get => _existingSku;
        private set => SetProperty(ref _existingSku, value);
    }

    #endregion

    #region RTC

    public bool IsCoinCellInstalled
    {
        get => _isCoinCellInstalled;
        // A checkbox set by the user; SetAndRefresh matters here because the sync command's
        // predicate reads it.
        set => SetAndRefresh(ref _isCoinCellInstalled, value);
    }

    public bool IsSyncingRtc
    {
        get => _isSyncingRtc;
        private set => SetProperty(ref _isSyncingRtc, value);
    }

    public bool IsRtcSynced
    {
        get => _isRtcSynced;
        private set
        {
            // Register requires a synced clock, so the commands are re-evaluated here along with
            // the warning.
            if (SetAndRefresh(ref _isRtcSynced, value))
                OnPropertyChanged(nameof(ShowRtcNotSyncedWarning));
        }
    }

    public string RtcSyncStatus
    {
        get => _rtcSyncStatus;
        private set => SetProperty(ref _rtcSyncStatus, value);
    }

    public string? RtcErrorMessage
    {
        get => _rtcErrorMessage;
        private set
        {
            if (SetProperty(ref _rtcErrorMessage, value))
                OnPropertyChanged(nameof(HasRtcError));
        }
    }

    public bool HasRtcError => !string.IsNullOrEmpty(RtcErrorMessage);

    /// <summary>Registration needs a synced RTC: the board records its production date from it.</summary>
    public bool ShowRtcNotSyncedWarning => _isConnected && !IsAlreadyRegistered && !IsRtcSynced;

    #endregion

    #region Registration

    public string GeneratedUuid
    {
        get => _generatedUuid;
        private set
        {
            // An allocated UUID is one of Register's conditions, so the commands re-evaluate along
            // with HasGeneratedUuid.
            if (SetAndRefresh(ref _generatedUuid, value))
                OnPropertyChanged(nameof(HasGeneratedUuid));
        }
    }

    public bool HasGeneratedUuid => !string.IsNullOrEmpty(GeneratedUuid);

    /// <summary>SKUs offered by the internal API.</summary>
    public ObservableCollection<string> ProductTypes { get; } = new();

    public string? SelectedProductType
    {
        get => _selectedProductType;
        set => SetAndRefresh(ref _selectedProductType, value);
    }

    /// <summary>Read from the board (0x27).</summary>
    public string HardwareRevision
    {
        get => _hardwareRevision;
        set => SetAndRefresh(ref _hardwareRevision, value);
    }

    /// <summary>Read from the board (0x27).</summary>
    public string FirmwareVersion
    {
        get => _firmwareVersion;
        private set => SetAndRefresh(ref _firmwareVersion, value);
    }

    /// <summary>0 trial, 1 standard, 2 premium.</summary>
    public int LicenseTypeIndex
    {
        get => _licenseTypeIndex;
        // Plain SetProperty is enough because no command depends on the license choice; the index
        // goes into the registration request as it is.
        set => SetProperty(ref _licenseTypeIndex, value);
    }

    public string OrderId
    {
        get => _orderId;
        set => SetAndRefresh(ref _orderId, value);
    }

    public string CustomerName
    {
        get => _customerName;
        set => SetAndRefresh(ref _customerName, value);
    }

    public bool IsRegistrationComplete
    {
        get => _isRegistrationComplete;
        private set => SetAndRefresh(ref _isRegistrationComplete, value);
    }

    public string RegistrationResult
    {
        get => _registrationResult;
        private set => SetProperty(ref _registrationResult, value);
    }

    public string TestDeviceId
    {
        get => _testDeviceId;
        set => SetAndRefresh(ref _testDeviceId, value);
    }

    /// <summary>
    /// Register needs a connection, no running step, an unregistered board, a synced clock, an
    /// allocated UUID, a chosen SKU, both versions and a non-blank order and customer. Each of
    /// these setters goes through SetAndRefresh, so the button follows any change.
    /// </summary>
    private bool CanRegister =>
        _isConnected && !_isBusy && !IsAlreadyRegistered && IsRtcSynced && HasGeneratedUuid &&
        !string.IsNullOrEmpty(SelectedProductType) &&
        !string.IsNullOrWhiteSpace(HardwareRevision) && !string.IsNullOrWhiteSpace(FirmwareVersion) &&
        !string.IsNullOrWhiteSpace(OrderId) && !string.IsNullOrWhiteSpace(CustomerName);

    #endregion

    public void SetNotificationManager(WindowNotificationManager? notificationManager)
    {
        _notificationManager = notificationManager;
    }

    public void OnConnectionStateChanged(AppConnectionState state)
    {
        _isConnected = state.IsConnected;
        // A disconnect wipes everything read from or allocated for the board, so the next board
        // starts with no identity, clock state or UUID carried over; the typed form fields, the
        // product list and a finished registration are kept.
        if (!state.IsConnected)
        {
            IsAlreadyRegistered = false;
            IsRtcSynced = false;
            RtcSyncStatus = string.Empty;
            RtcErrorMessage = null;
            ExistingUuid = ExistingDeviceId = ExistingSku = string.Empty;
            HardwareRevision = FirmwareVersion = string.Empty;
            GeneratedUuid = string.Empty;
        }
        // The warning depends on _isConnected, a plain field, so it has to be notified explicitly
        // here.
        OnPropertyChanged(nameof(ShowRtcNotSyncedWarning));
        RaiseCommands();
        // Only a UART connection triggers an automatic board check on connect; other transports
        // wait for OnTabActivated.
        if (state.IsConnected && state.Transport == BmsConnectionTransport.Uart)
            _ = RefreshAsync();
    }

    public void OnTabActivated()
    {
        // Re-reads the board every time the tab is shown while connected; RefreshAsync fetches
        // product types only while the list is empty.
        if (_isConnected)
            _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        await RecheckBoardAsync();
        // Loading happens only while the list is empty, so a failed load is retried on the next
        // refresh and a successful one is kept.
        if (ProductTypes.Count > 0)
            return;
        try
        {
            foreach (var productType in await _internalApiService.GetProductTypesAsync())
                ProductTypes.Add(productType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load product types");
            ShowToast("Product types", $"Could not load product types: {ex.Message}", NotificationType.Error);
        }
    }

    /// <summary>
    /// Reads the board's UUID (0x51) and its hardware/firmware versions (0x27).
    /// </summary>
    private async Task RecheckBoardAsync()
    {
        IsCheckingBoard = true;
        try
        {
            var info = await _bmsClient.GetUuidAsync(PackSubIndex);
            // An unsuccessful response counts as not registered; an exception skips these
            // assignments and leaves the previous values in place.
            IsAlreadyRegistered = info.IsSuccess && info.HasProductionInfo;
            ExistingUuid = IsAlreadyRegistered ? info.Uuid : string.Empty;
            ExistingDeviceId = IsAlreadyRegistered ? info.DeviceId : string.Empty;
            // The type code is extracted even for an unregistered board, but an SKU name is shown
            // only for a registered board whose device ID yields a code.
            var typeCode = BmsCommunicationConfig.ExtractDeviceTypeCode(info.DeviceId);
            ExistingSku = IsAlreadyRegistered && typeCode.HasValue ? BmsCommunicationConfig.ProductNameForTypeCode(typeCode.Value) : string.Empty;

            // Versions are read after the UUID, so if the UUID read throws, they keep their
            // previous values.
            var manufacturerInfo = await _bmsClient.ReadManufacturerInfoAsync(PackSubIndex);
            // E.g. hardware major 2 and minor 1 give "2.1"; these values read from the board feed
            // the registration request.
            HardwareRevision = $"{manufacturerInfo.HardwareMajorVersion}.{manufacturerInfo.HardwareMinorVersion}";
            FirmwareVersion = manufacturerInfo.FormatFirmwareVersion();
            _logger.LogInformation("Board check: registered={Registered}, UUID={Uuid}, HW={Hw}, FW={Fw}",
                IsAlreadyRegistered, info.Uuid, HardwareRevision, FirmwareVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Board check failed");
            ShowToast("Board check", $"Board check failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsCheckingBoard = false;
        }
    }

    private async Task SyncRtcAsync()
    {
        SetBusy(true);
        IsSyncingRtc = true;
        RtcErrorMessage = null;
        try
        {
            // One local timestamp is both sent and shown, so the status text matches the time
            // written to the board.
            var now = DateTime.Now;
            var response = await _bmsClient.SetRtcTimeAsync(PackSubIndex, now);
            // On a rejected response the synced flag is left unchanged and the status is shown in
            // hex, e.g. 3 as 0x03.
            if (response.IsSuccess)
            {
                IsRtcSynced = true;
                RtcSyncStatus = $"Synced {now:yyyy-MM-dd HH:mm:ss}";
            }
            else
            {
                RtcErrorMessage = $"RTC sync failed (status 0x{response.Status:X2})";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RTC sync failed");
            RtcErrorMessage = $"RTC sync failed: {ex.Message}";
        }
        finally
        {
            IsSyncingRtc = false;
            SetBusy(false);
        }
    }

    private async Task GetUuidAsync()
    {
        SetBusy(true);
        try
        {
            // Clearing completion first disables the QR command for the previous device, and it
            // stays cleared if the allocation fails.
            IsRegistrationComplete = false;
            // The UUID is only held here until RegisterAsync writes it to the board; on failure
            // the previous value remains.
            GeneratedUuid = await _internalApiService.AllocateUuidAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UUID allocation failed");
            ShowToast("Get UUID", $"Could not get a UUID: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Registers the UUID with the metadata, then writes the identity the server issued to the
    /// board (0x50) and checks the board again.
    /// </summary>
    private async Task RegisterAsync()
    {
        SetBusy(true);
        try
        {
            // Captured once, so the request, the bytes written to the board and the result text
            // all use the same UUID.
            var uuid = GeneratedUuid;
            // The API call comes first because the endpoint, device ID and access key written to
            // the board come from its response.
            var registration = await _internalApiService.RegisterDeviceAsync(new DeviceRegistrationRequest
            {
                Uuid = uuid,
                Sku = SelectedProductType!,
                HardwareRevision = HardwareRevision,
                FirmwareVersion = FirmwareVersion,
                LicenseType = LicenseTypeIndex,
                OrderId = OrderId.Trim(),
                CustomerName = CustomerName.Trim()
            });

            // Hyphens are stripped before hex decoding; a UUID in 8-4-4-4-12 form leaves 32 hex
            // digits, giving 16 bytes. Text that is not valid hex throws and is reported by the
            // catch below.
            var uuidBytes = Convert.FromHexString(uuid.Replace("-", string.Empty));
            var write = await _bmsClient.SetProductionInfoAsync(PackSubIndex, uuidBytes, registration.Endpoint, registration.DeviceId, registration.AccessKey);
            // A rejected write becomes an exception, so it shares the error toast and skips the
            // completion steps.
            if (!write.IsSuccess)
                throw new InvalidOperationException($"Board rejected the production info (status 0x{write.Status:X2})");

            // Completion state is set only after the board accepted the write.
            _registeredDeviceId = registration.DeviceId;
            RegistrationResult = $"UUID: {uuid}\nDevice ID: {registration.DeviceId}";
            IsRegistrationComplete = true;
            ShowToast("Registration", $"Device {registration.DeviceId} registered", NotificationType.Success);
            // Re-reading lets IsAlreadyRegistered reflect the new identity, which disables Get
            // UUID and Register once the board reports production info.
            await RecheckBoardAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Device registration failed");
            ShowToast("Registration", $"Registration failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Shows the QR label of a device ID in a dialog with a Download button.
    /// </summary>
    private void ShowLabel(string deviceId)
    {
        try
        {
            // The PNG is generated before any window exists, so a generation failure is caught
            // before anything is shown.
            var labelViewModel = new QrLabelDialogViewModel(deviceId, _labelGenerator.GenerateLabelPng(deviceId));
            var window = new Window
            {
                Title = $"Device QR Label - {deviceId}",
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                DataContext = labelViewModel
            };
            // The dialog's own StorageProvider is passed as the download command's parameter.
            var download = new Button
            {
                Content = "Download",
                Command = labelViewModel.DownloadCommand,
                CommandParameter = window.StorageProvider,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 12 };
            panel.Children.Add(new Image { Source = labelViewModel.LabelImage, Width = 320 });
            panel.Children.Add(download);
            window.Content = panel;

            // With a classic desktop lifetime and a main window, the label opens as a dialog owned
            // by that window, and the returned task is not awaited; otherwise it opens as a
            // free-standing window.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
                _ = window.ShowDialog(owner);
            else
                window.Show();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show QR label for {DeviceId}", deviceId);
            ShowToast("QR label", $"Could not create the label: {ex.Message}", NotificationType.Error);
        }
    }

    private void ShowToast(string title, string message, NotificationType type)
    {
        _notificationManager?.Show(new Notification(title, message, type));
    }

    /// <summary>
    /// Each long step toggles the busy flag through here, so every command is re-evaluated both
    /// when the step starts and in its finally block.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        RaiseCommands();
    }

    private bool SetAndRefresh<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false without re-evaluating commands when the value is unchanged, so callers add
        // extra notifications only on a real change.
        if (!SetProperty(ref field, value, propertyName))
            return false;
        RaiseCommands();
        return true;
    }

    private void RaiseCommands()
    {
        // All six commands are built as RelayCommand<object>, so each cast succeeds and every
        // bound control re-queries its predicate.
        foreach (var command in new[] { RecheckBoardCommand, SyncRtcCommand, GetUuidCommand, RegisterCommand, ShowQrLabelCommand, GenerateTestQrCommand })
            (command as RelayCommand<object>)?.RaiseCanExecuteChanged();
    }
}
