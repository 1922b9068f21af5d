/*
 * Backs a battery-management parameter editor. It builds a numbered parameter table whose layout
 * depends on the configured protocol (Ev110 or standard versions 1–3) and a device flag, and reads
 * values into it over either the UART client or the UDS service. The user edits one selected
 * parameter at a time with range checks. Changes are tracked against a baseline integer array, and
 * the whole table is written back in one operation. The Functions Control checkboxes are packed as
 * bits into a single parameter slot on every write, and separate commands read and write the
 * inverter protocol and balance-control settings. EnsureParametersForProtocol runs before each
 * read or write, and SaveBaseline runs after each successful read, write or restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.UI.Models;
using BMS.Desktop.UI.Views;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// Keeps one Parameters list that is rebuilt whenever the active layout changes;
/// DisplayedParameters and each group's Parameters are regenerated from it and hold the same item
/// instances, so editing a displayed item edits the master list.
/// </summary>
public class ParametersViewModel : ViewModelBase
{
    /// <summary>
    /// Used for the UART path, and for the inverter-protocol and balance-control commands whatever
    /// the connection type is.
    /// </summary>
    private readonly BmsClient _bmsClient;
    private readonly ISerialService _serialService;
    /// <summary>
    /// Optional; when null, a CanUds connection falls back to the _bmsClient path, because every
    /// UDS branch also requires this field to be non-null.
    /// </summary>
    private readonly BMS.Desktop.Core.Can.Uds.UdsParameterService? _udsParameterService;
    /// <summary>
    /// Optional; in CanUds mode its IsRunning flag decides whether an automatic read may start, and
    /// it is paused around every UDS parameter operation.
    /// </summary>
    private readonly BMS.Desktop.Core.Can.Uds.CanUdsTelemetryService? _canUdsTelemetry;
    /// <summary>
    /// Invoked at the start of each operation rather than cached, so a connection switch is seen by
    /// the next read or write.
    /// </summary>
    private readonly Func<ConnectionType> _getConnectionType;
    /// <summary>
    /// ParameterProtocol and IsHvPowerwallDevice select the table layout and parameter count, and
    /// the whole object is passed along to every parameter write.
    /// </summary>
    private readonly BmsCommunicationConfig _config;
    private readonly Microsoft.Extensions.Logging.ILogger<ParametersViewModel>? _logger;
    /// <summary>
    /// Only used when it is a Window, because the auto-calculation dialogs need a Window owner; any
    /// other TopLevel makes the dialog path fall back to a status message.
    /// </summary>
    private TopLevel? _topLevel;
    /// <summary>
    /// When null, ShowToast only writes a debug log entry and shows nothing.
    /// </summary>
    private WindowNotificationManager? _notificationManager;
    private ParameterItem? _selectedParameter;
    private string _findText = string.Empty;
    private bool _orderByFunc;
    private bool _orderByIndex = true;
    private string _editValue = string.Empty;
    private string _statusMessage = string.Empty;
    private string _validationErrorMessage = string.Empty;
    /// <summary>
    /// Gate for the automatic read on tab activation; it is cleared whenever the layout is rebuilt
    /// or the connection changes.
    /// </summary>
    private bool _hasInitialRead;
    /// <summary>
    /// Together with the two fields after it, records which layout Parameters currently holds; null
    /// (after a disconnect) forces the next EnsureParametersForLayout call to rebuild.
    /// </summary>
    private ParameterProtocol? _parametersInitializedForProtocol;
    private bool _parametersInitializedEv110V2;
    /// <summary>
    /// Snapshot of the write array from the last successful read, write or restore, indexed by
    /// parameter number with slot 0 unused; null means nothing has been read yet, so no unsaved
    /// changes are reported.
    /// </summary>
    private int[]? _baselineValues;
    private bool _hasUnsavedChanges;
    private int _parametersInitializedStandardVersion = 1;
    /// <summary>
    /// The standard layout version in use: 1, 2 or 3. It is forced to 1 whenever the protocol is
    /// Ev110, where it plays no part in the layout.
    /// </summary>
    private int _standardParameterVersion = 1;

    // Functions Control checkboxes
    private bool _heatingEnable = true;
    /// <summary>
    /// These five flags map to bits 0–4 of the functions control parameter; ClearDisplayValues puts
    /// them back to these same defaults on disconnect.
    /// </summary>
    private bool _coolingEnable = true;
    private bool _buzzer = true;
    private bool _currentLimit = false;
    private bool _antiThief = false;

    // Inverter protocol settings
    private byte _interfaceSelection = 0; // 0=CAN, 1=RS485
    /// <summary>
    /// Names are keys into CanProtocolMap and VersionMap; a name missing from its map is written as
    /// 0x01.
    /// </summary>
    private string _selectedCanProtocol = "NONE";
    private string _selectedCanVersion = "1.0";
    private string _selectedRs485Protocol = "NONE";
    private string _selectedRs485Version = "1.0";

    // Balance control
    private bool _balancingEnabled;

    /// <summary>
    /// Master list in ascending index order; each item is subscribed to OnParameterPropertyChanged
    /// while it belongs to the list.
    /// </summary>
    public ObservableCollection<ParameterItem> Parameters { get; } = new();
    /// <summary>
    /// Flattened view in group order, then index order; ParameterCountText counts this list.
    /// </summary>
    public ObservableCollection<ParameterItem> DisplayedParameters { get; } = new();
    public ObservableCollection<ParameterGroup> ParameterGroups { get; } = new();

    public ParameterItem? SelectedParameter
    {
        get => _selectedParameter;
        set
        {
            // Every derived property is notified only when the selection actually changes, so
            // reselecting the same item keeps the text the user was typing.
            if (SetProperty(ref _selectedParameter, value))
            {
                OnPropertyChanged(nameof(SelectedParameterMin));
                OnPropertyChanged(nameof(SelectedParameterMax));
                OnPropertyChanged(nameof(SelectedParameterInfo));
                OnPropertyChanged(nameof(HasSelectedParameter));
                OnPropertyChanged(nameof(CanEditSelectedParameter));
                // Assigning EditValue runs validation against the new item; the error is then
                // cleared on the next line, so a fresh selection never opens with an error
                // showing.
                EditValue = value?.Value ?? string.Empty;
                ValidationErrorMessage = string.Empty;
                if (value != null)
                {
                    // Expands the selected item's group so the item is visible even when it was
                    // chosen through Find or code rather than by a click in the tree.
                    ExpandGroupContaining(value);
                }
                RaiseCommandCanExecute();
            }
        }
    }

    public string FindText
    {
        get => _findText;
        set => SetProperty(ref _findText, value);
    }

    public bool OrderByFunc
    {
        get => _orderByFunc;
        set
        {
            // Turning one ordering flag on turns the other off through its setter, but turning one
            // off leaves the other as it is; each change triggers a regrouping.
            if (SetProperty(ref _orderByFunc, value))
            {
                if (value) OrderByIndex = false;
                RefreshDisplayedParameters();
            }
        }
    }

    public bool OrderByIndex
    {
        get => _orderByIndex;
        set
        {
            if (SetProperty(ref _orderByIndex, value))
            {
                if (value) OrderByFunc = false;
                RefreshDisplayedParameters();
            }
        }
    }

    public string EditValue
    {
        get => _editValue;
        set
        {
            // Each keystroke revalidates and re-evaluates Modify, Apply, Reset and Write, so the
            // buttons follow the typed text immediately.
            if (SetProperty(ref _editValue, value))
            {
                ValidateEditValue();
                RaiseCommandCanExecute();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // Same notifications as SetStatusMessage raises, but without toasts or thread
            // marshalling, so this setter must be used from the UI thread.
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
                OnPropertyChanged(nameof(IsStatusError));
                OnPropertyChanged(nameof(IsStatusSuccess));
                OnPropertyChanged(nameof(IsStatusNeutral));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Classified purely from the message text by IsErrorStatus.
    /// </summary>
    public bool IsStatusError => IsErrorStatus(StatusMessage);

    /// <summary>
    /// For example, "Successfully read 105 parameters." is a success, while any message containing
    /// "failed" is an error even if it starts with "Successfully".
    /// </summary>
    public bool IsStatusSuccess =>
        HasStatusMessage &&
        !IsStatusError &&
        StatusMessage.StartsWith("Successfully", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Covers progress and informational text such as "Reading parameters..." or "Found parameter
    /// 9: …".
    /// </summary>
    public bool IsStatusNeutral => HasStatusMessage && !IsStatusError && !IsStatusSuccess;

    public string ValidationErrorMessage
    {
        get => _validationErrorMessage;
        set
        {
            if (SetProperty(ref _validationErrorMessage, value))
            {
                OnPropertyChanged(nameof(HasValidationError));
            }
        }
    }

    public bool HasValidationError => !string.IsNullOrWhiteSpace(ValidationErrorMessage);
    public string ParameterCountText => $"{DisplayedParameters.Count} parameters";
    public string SelectedParameterMin => SelectedParameter == null ? string.Empty : $"Min: {SelectedParameter.MinValue}";
    public string SelectedParameterMax => SelectedParameter == null ? string.Empty : $"Max: {SelectedParameter.MaxValue}";
    /// <summary>
    /// For example, index 3 shows "#3 - Current Limiting Startup A", and index 2 shows "#2 -
    /// Battery Cell Number" with no trailing space because its unit is empty.
    /// </summary>
    public string SelectedParameterInfo => SelectedParameter == null
        ? "No parameter selected"
        : $"#{SelectedParameter.Index} - {SelectedParameter.Name}{(string.IsNullOrEmpty(SelectedParameter.Unit) ? "" : " " + SelectedParameter.Unit)}";
    public bool HasSelectedParameter => SelectedParameter != null;
    public bool CanEditSelectedParameter => IsParameterEditable(SelectedParameter);

    /// <summary>
    /// An item can be shown yet still locked: the item's own flag and the enabled state of its
    /// category in ParameterCategories must both be true.
    /// </summary>
    private static bool IsParameterEditable(ParameterItem? parameter)
    {
        return parameter != null &&
            parameter.IsEditable &&
            ParameterCategories.IsGroupEnabled(parameter.Category);
    }

    public bool ShowFunctionControl => true;

    // Functions Control checkbox properties
    public bool HeatingEnable
    {
        get => _heatingEnable;
        set
        {
            // Checkbox changes count as unsaved changes because BuildWriteValuesFromUi overwrites
            // the functions control slot from these flags, even though that parameter's own Value
            // text stays the same.
            if (SetProperty(ref _heatingEnable, value))
            {
                UpdateHasUnsavedChanges();
            }
        }
    }

    public bool CoolingEnable
    {
        get => _coolingEnable;
        set
        {
            if (SetProperty(ref _coolingEnable, value))
            {
                UpdateHasUnsavedChanges();
            }
        }
    }

    public bool Buzzer
    {
        get => _buzzer;
        set
        {
            if (SetProperty(ref _buzzer, value))
            {
                UpdateHasUnsavedChanges();
            }
        }
    }

    public bool CurrentLimit
    {
        get => _currentLimit;
        set
        {
            if (SetProperty(ref _currentLimit, value))
            {
                UpdateHasUnsavedChanges();
            }
        }
    }

    public bool AntiThief
    {
        get => _antiThief;
        set
        {
            if (SetProperty(ref _antiThief, value))
            {
                UpdateHasUnsavedChanges();
            }
        }
    }

    // Inverter protocol properties
    /// <summary>
    /// Selected external interface: 0 = CAN, 1 = RS485.
    /// </summary>
    public byte InterfaceSelection
    {
        get => _interfaceSelection;
        set
        {
            // IsCanInterface is derived from this byte, so the two must be notified together for
            // radio buttons bound to either one.
            if (SetProperty(ref _interfaceSelection, value))
            {
                OnPropertyChanged(nameof(IsCanInterface));
            }
        }
    }

    /// <summary>
    /// Indicates whether the selected interface is CAN.
    /// </summary>
    public bool IsCanInterface
    {
        get => _interfaceSelection == 0;
        set
        {
            // Assigning false does nothing; switching to RS485 has to go through
            // UpdateInverterSelectedInterface or InterfaceSelection directly.
            if (value)
            {
                InterfaceSelection = 0;
            }
        }
    }

    /// <summary>
    /// Called by the view when an interface radio is checked; the index is 0 = CAN, 1 = RS485.
    /// </summary>
    public void UpdateInverterSelectedInterface(int interfaceIndex) => InterfaceSelection = (byte)interfaceIndex;

    /// <summary>
    /// Selected CAN protocol name (e.g., "NONE", "GOODWE", "GROWATT").
    /// </summary>
    public string SelectedCanProtocol
    {
        get => _selectedCanProtocol;
        set => SetProperty(ref _selectedCanProtocol, value);
    }

    /// <summary>
    /// Selected CAN protocol version (e.g., "1.0", "2.0").
    /// </summary>
    public string SelectedCanVersion
    {
        get => _selectedCanVersion;
        set => SetProperty(ref _selectedCanVersion, value);
    }

    /// <summary>
    /// Selected RS485 protocol name (e.g., "NONE", "VOLTRONIC", "SEPLOS").
    /// </summary>
    public string SelectedRs485Protocol
    {
        get => _selectedRs485Protocol;
        set => SetProperty(ref _selectedRs485Protocol, value);
    }

    /// <summary>
    /// Selected RS485 protocol version (e.g., "1.0", "2.0").
    /// </summary>
    public string SelectedRs485Version
    {
        get => _selectedRs485Version;
        set => SetProperty(ref _selectedRs485Version, value);
    }

    /// <summary>
    /// Whether cell balancing should be enabled.
    /// </summary>
    public bool BalancingEnabled
    {
        get => _balancingEnabled;
        set => SetProperty(ref _balancingEnabled, value);
    }

    // Protocol mappings for inverter communication
    public static readonly Dictionary<string, byte> CanProtocolMap = new()
    {
        { "NONE", 0x01 },
        { "LOCAL", 0x02 },
        { "GOODWE", 0x03 },
        { "GROWATT", 0x04 },
        { "SOLIS", 0x05 },
        { "SELPOS", 0x06 },
        { "LUXPOWER", 0x07 },
        { "MUST", 0x08 },
        { "VICTRON", 0x09 },
        { "PYLON", 0x0A },
        { "MEGAREVO", 0x0B },
        { "AFORE", 0x0C },
        { "IMEON", 0x0D },
        { "SCHNEIDER", 0x0E },
        { "GENIXGREEN", 0x0F },
        { "INHENERGY", 0x10 },
        { "SMA", 0x11 },
        { "GINLONG", 0x12 },
        { "DONNERGY", 0x13 },
        { "SENERGY", 0x14 },
        { "SUNWAYS", 0x15 },
        { "STUDER", 0x16 },
        { "INVT", 0x17 },
        { "KSTAR", 0x18 },
        { "DEYE", 0x19 },
        { "PYTHONTECH", 0x1A }
    };

    /// <summary>
    /// The same byte stands for different names here and in CanProtocolMap, so reads and writes
    /// must each use the map that matches the interface.
    /// </summary>
    public static readonly Dictionary<string, byte> Rs485ProtocolMap = new()
    {
        { "NONE", 0x01 },
        { "LOCAL", 0x02 },
        { "VOLTRONIC", 0x03 },
        { "SEPLOS", 0x04 },
        { "LTW", 0x05 },
        { "PACE", 0x06 },
        { "MUST", 0x07 },
        { "SRNE", 0x08 },
        { "BAYKEE", 0x09 },
        { "SMK", 0x0A },
        { "AFORE", 0x0B },
        { "GENIXGREEN", 0x0C },
        { "BITTA", 0x0D },
        { "STONE", 0x0E },
        { "PYLON", 0x0F },
        { "EPEVER", 0x10 },
        { "KSTAR", 0x11 }
    };

    /// <summary>
    /// Shared by both interfaces; "1.0" maps to 0x01 and each step up adds one, so "1.5" is 0x06.
    /// </summary>
    public static readonly Dictionary<string, byte> VersionMap = new()
    {
        { "1.0", 0x01 },
        { "1.1", 0x02 },
        { "1.2", 0x03 },
        { "1.3", 0x04 },
        { "1.4", 0x05 },
        { "1.5", 0x06 }
    };

    /// <summary>
    /// Protocol lists are sorted case-insensitively for display; VersionOptions keeps the
    /// dictionary's insertion order instead.
    /// </summary>
    public ObservableCollection<string> CanProtocolOptions { get; } = new(
        CanProtocolMap.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
    public ObservableCollection<string> Rs485ProtocolOptions { get; } = new(
        Rs485ProtocolMap.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
    public ObservableCollection<string> VersionOptions { get; } = new(VersionMap.Keys);

    /// <summary>
    /// Always enabled; ReadParametersAsync reports a missing or invalid response through the status
    /// message.
    /// </summary>
    public ICommand ReadCommand { get; }
    /// <summary>
    /// Enabled only while HasUnsavedChanges is true, so nothing can be written before a baseline
    /// exists from a read, write or restore.
    /// </summary>
    public ICommand WriteCommand { get; }
    
    /// <summary>
    /// Gets whether there are unsaved changes to parameters (different from last read/write).
    /// </summary>
    public bool HasUnsavedChanges => _hasUnsavedChanges;
    
    public ICommand ModifyCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand FindCommand { get; }
    public ICommand RestoreDefaultsCommand { get; }
    public ICommand InverterReadCommand { get; }
    public ICommand InverterWriteCommand { get; }
    public ICommand BalanceReadCommand { get; }
    public ICommand BalanceWriteCommand { get; }

    public ParametersViewModel(
        BmsClient bmsClient,
        ISerialService serialService,
        BMS.Desktop.Core.Can.Uds.UdsParameterService? udsParameterService,
        Func<ConnectionType> getConnectionType,
        BmsCommunicationConfig config,
        BMS.Desktop.Core.Can.Uds.CanUdsTelemetryService? canUdsTelemetry = null,
        Microsoft.Extensions.Logging.ILogger<ParametersViewModel>? logger = null)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _udsParameterService = udsParameterService;
        _canUdsTelemetry = canUdsTelemetry;
        _getConnectionType = getConnectionType ?? throw new ArgumentNullException(nameof(getConnectionType));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger;

        // Builds the default layout for the configured protocol before any read, so the table
        // shows definition defaults instead of being empty; the standard version starts at 1.
        EnsureParametersForProtocol();

        // Every handler is async void and catches its own exceptions, because an exception
        // escaping an async void method is raised on the synchronization context rather than
        // returned to the command.
        ReadCommand = new RelayCommand<object?>(_ => ReadParametersAsync(showToast: true));
        WriteCommand = new RelayCommand<object?>(_ => WriteParametersAsync(), _ => HasUnsavedChanges);
        // Modify checks only editability and non-blank text; unlike Apply, it performs no numeric
        // or range check.
        ModifyCommand = new RelayCommand<object?>(_ => ModifyParameter(), _ => IsParameterEditable(SelectedParameter) && !string.IsNullOrWhiteSpace(EditValue));
        ApplyCommand = new RelayCommand<object?>(_ => ApplyParameter(), _ => CanApplyParameter());
        ResetCommand = new RelayCommand<object?>(_ => ResetEditValue(), _ => SelectedParameter != null);
        FindCommand = new RelayCommand<object?>(_ => FindParameter());
        RestoreDefaultsCommand = new RelayCommand<object?>(_ => RestoreDefaults());
        InverterReadCommand = new RelayCommand<object?>(_ => ReadInverterProtocolAsync());
        InverterWriteCommand = new RelayCommand<object?>(_ => WriteInverterProtocolAsync());
        BalanceReadCommand = new RelayCommand<object?>(_ => ReadBalanceControlAsync());
        BalanceWriteCommand = new RelayCommand<object?>(_ => WriteBalanceControlAsync());
    }

    /// <summary>
    /// Only these four commands have a CanExecute predicate; the others are always enabled and need
    /// no refresh.
    /// </summary>
    private void RaiseCommandCanExecute()
    {
        (ModifyCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (ApplyCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (ResetCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (WriteCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
    }

    private void OnParameterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Value edits matter for change tracking; other property notifications from an item
        // are ignored.
        if (e.PropertyName == "Value")
        {
            UpdateHasUnsavedChanges();
        }
    }

    private void UpdateHasUnsavedChanges()
    {
        var hasChanges = ComputeHasUnsavedChanges();
        // The WriteCommand button is refreshed only when the flag actually flips, which avoids a
        // re-query on every keystroke-driven value change.
        if (SetProperty(ref _hasUnsavedChanges, hasChanges, nameof(HasUnsavedChanges)))
        {
            (WriteCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        }
    }

    private bool ComputeHasUnsavedChanges()
    {
        if (_baselineValues == null)
        {
            return false;
        }

        var current = BuildWriteValuesFromUi();
        // Compares slots 1 through the active count numerically. For example, changing index 9
        // from "3400" to "3450" makes slot 9 differ, and typing "3400" back returns false; "03400"
        // also parses to 3400 and counts as unchanged.
        for (int i = 1; i <= GetActiveParameterCount(); i++)
        {
            if (current[i] != _baselineValues[i])
            {
                return true;
            }
        }
        return false;
    }

    private void SaveBaseline()
    {
        // Built from the UI, so the baseline includes the functions control bits packed from the
        // checkboxes as well as the parsed texts.
        _baselineValues = BuildWriteValuesFromUi();
        UpdateHasUnsavedChanges();
    }

    private int[] BuildWriteValuesFromUi()
    {
        // Sized count + 1 so parameter numbers index the array directly; slot 0 is left at 0.
        var values = new int[GetActiveMinArraySize()];
        foreach (var parameter in Parameters)
        {
            // Indices outside 1..count and texts that do not parse are skipped, leaving 0 in that
            // slot; write paths validate parsing separately before sending.
            if (parameter.Index >= 1
                && parameter.Index <= GetActiveParameterCount()
                && int.TryParse(parameter.Value, out var value))
            {
                values[parameter.Index] = value;
            }
        }

        var functionsControlIndex = GetFunctionsControlIndex();
        if (functionsControlIndex > 0)
        {
            // The checkbox state wins over the stored text. For example, Heating, Cooling and
            // Buzzer on with the others off gives 1 + 8 + 16 = 25 in this slot.
            values[functionsControlIndex] = ComputeFunctionControlValue();
        }

        return values;
    }

    /// <summary>
    /// Bit layout: 0 Heating, 1 CurrentLimit, 2 AntiThief, 3 Cooling, 4 Buzzer;
    /// UpdateFunctionControlsFromParameter decodes the same bit positions.
    /// </summary>
    private int ComputeFunctionControlValue()
    {
        var value = 0;
        if (HeatingEnable) value |= 1 << 0;
        if (CurrentLimit) value |= 1 << 1;
        if (AntiThief) value |= 1 << 2;
        if (CoolingEnable) value |= 1 << 3;
        if (Buzzer) value |= 1 << 4;
        return value;
    }

    private int GetFunctionsControlIndex()
    {
        // Matches the definition tables: Ev110 and standard v1 hold Functions Control at 102, v2
        // at 103 because Charge Constant Current is inserted before it, and v3 at 111 after its
        // renumbering.
        if (_config.ParameterProtocol == ParameterProtocol.Ev110)
        {
            return 102;
        }

        return _standardParameterVersion switch
        {
            2 => 103,
            3 => 111,
            _ => 102
        };
    }


    public void SetTopLevel(TopLevel? topLevel)
    {
        _topLevel = topLevel;
    }

    public void SetNotificationManager(WindowNotificationManager? notificationManager)
    {
        _notificationManager = notificationManager;
    }

    private void ShowToast(string title, string message, NotificationType type)
    {
        if (_notificationManager is null)
        {
            _logger?.LogDebug("NotificationManager not set; toast skipped: {Title} - {Message}", title, message);
            return;
        }

        // Errors and any other types stay on screen longest (6 s), success 4 s, information 3 s.
        var duration = type switch
        {
            NotificationType.Information => TimeSpan.FromSeconds(3),
            NotificationType.Success => TimeSpan.FromSeconds(4),
            _ => TimeSpan.FromSeconds(6)
        };

        void Show()
        {
            _notificationManager.Show(new Notification(title, message, type, duration));
        }

        // Notifications must be shown on the UI thread; calls coming from continuations of async
        // transport work are posted instead.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Show();
        }
        else
        {
            Dispatcher.UIThread.Post(Show);
        }
    }

    private int GetActiveParameterCount()
    {
        // Ev110 holds 101 core parameters plus a 7-entry tail (108), or an 8-entry tail on the
        // powerwall layout (109), which matches GetEv110TailParameterDefinitions.
        if (_config.ParameterProtocol == ParameterProtocol.Ev110)
        {
            return _config.IsHvPowerwallDevice ? 109 : 108;
        }

        return Core.Parsing.ParameterWireCodec.StandardParameterWireCodec
            .GetParameterCount(_standardParameterVersion);
    }

    private bool IsEv110V2LayoutActive() => _config.IsHvPowerwallDevice;

    /// <summary>
    /// For example, an Ev110 non-powerwall table needs an array of at least 109 entries: slots
    /// 1–108 plus the unused slot 0.
    /// </summary>
    private int GetActiveMinArraySize() => GetActiveParameterCount() + 1;

    private static int GetStandardVersionFromValues(int[] parameterValues)
    {
        if (parameterValues.Length < 2)
            return 1;

        // Slot 1 holds the reported parameter version; only 2 or 3 switch the layout, and any
        // other value falls back to 1. For example, 7 yields 1.
        var version = parameterValues[1];
        return version is 2 or 3 ? version : 1;
    }

    private void EnsureParametersForProtocol()
    {
        // Ev110 layouts ignore the standard version, so 1 is passed to keep
        // _standardParameterVersion fixed for that protocol.
        EnsureParametersForLayout(
            _config.ParameterProtocol == ParameterProtocol.Ev110 ? 1 : _standardParameterVersion);
    }

    private void EnsureParametersForLayout(int standardVersion)
    {
        var ev110V2 = _config.ParameterProtocol == ParameterProtocol.Ev110 && IsEv110V2LayoutActive();
        // Rebuilds only when the protocol, the Ev110 powerwall flag or, for standard protocols,
        // the version differs from what was built last; otherwise the current items and their
        // values are kept.
        if (_parametersInitializedForProtocol == _config.ParameterProtocol
            && _parametersInitializedEv110V2 == ev110V2
            && (_config.ParameterProtocol == ParameterProtocol.Ev110
                || _parametersInitializedStandardVersion == standardVersion))
        {
            return;
        }

        // Values carry over by index number, not by name, so after a switch to or from the v3
        // layout a slot keeps the previous text of whatever parameter used that number until a
        // read fills it.
        var previousValues = Parameters.ToDictionary(p => p.Index, p => p.Value);
        foreach (var parameter in Parameters)
        {
            // Old items are unsubscribed before removal so their later changes cannot alter
            // unsaved-change tracking.
            parameter.PropertyChanged -= OnParameterPropertyChanged;
        }
        Parameters.Clear();

        _standardParameterVersion = _config.ParameterProtocol == ParameterProtocol.Ev110
            ? 1
            : standardVersion;

        foreach (var (index, name, unit, category, defaultValue, min, max) in GetParameterDefinitions())
        {
            var previousValue = previousValues.TryGetValue(index, out var retainedValue)
                ? retainedValue
                : defaultValue;
            var isEditable = index != 1;
            // Index 1 (the version slot) and the functions control slot are never editable
            // directly; the latter changes only through the checkboxes.
            var functionsControlIndex = GetFunctionsControlIndex();
            if (functionsControlIndex > 0 && index == functionsControlIndex)
            {
                isEditable = false;
            }
            // Category is assigned from GetCategoryForParameter(index), so grouping follows the
            // index ranges there rather than the labels in the definition tuples.
            Parameters.Add(new ParameterItem
            {
                Index = index,
                Name = name,
                Unit = unit,
                Category = GetCategoryForParameter(index),
                Value = previousValue,
                MinValue = min,
                MaxValue = max,
                IsEditable = isEditable
            });
        }

        // Subscriptions are added only after the list is complete, so filling Parameters does not
        // trigger change tracking item by item.
        foreach (var parameter in Parameters)
        {
            parameter.PropertyChanged += OnParameterPropertyChanged;
        }

        _parametersInitializedForProtocol = _config.ParameterProtocol;
        _parametersInitializedStandardVersion = _standardParameterVersion;
        _parametersInitializedEv110V2 = ev110V2;
        // A new layout invalidates the old baseline; _hasUnsavedChanges is set without
        // notification, and RaiseCommandCanExecute below then disables Write.
        _hasInitialRead = false;
        _baselineValues = null;
        _hasUnsavedChanges = false;
        OnPropertyChanged(nameof(ShowFunctionControl));
        RefreshDisplayedParameters();
        RaiseCommandCanExecute();
    }

    private IEnumerable<(int Index, string Name, string Unit, string Category, string DefaultValue, int MinValue, int MaxValue)> GetParameterDefinitions()
    {
        // Standard v3 supplies its own complete renumbered list; every other layout is the 101
        // core entries followed by a protocol- or version-specific tail.
        if (_config.ParameterProtocol != ParameterProtocol.Ev110 && _standardParameterVersion == 3)
        {
            foreach (var definition in GetStandardV3ParameterDefinitions())
                yield return definition;
            yield break;
        }

        foreach (var definition in GetCoreParameterDefinitions())
            yield return definition;

        if (_config.ParameterProtocol == ParameterProtocol.Ev110)
        {
            foreach (var definition in GetEv110TailParameterDefinitions())
                yield return definition;
            yield break;
        }

        if (_standardParameterVersion == 2)
        {
            foreach (var definition in GetStandardV2TailParameterDefinitions())
                yield return definition;
        }
        else
        {
            foreach (var definition in GetStandardV1TailParameterDefinitions())
                yield return definition;
        }
    }

    private static IEnumerable<(int Index, string Name, string Unit, string Category, string DefaultValue, int MinValue, int MaxValue)> GetCoreParameterDefinitions()
    {
        // Indices 1–101 in ascending order; standard v3 reuses these entries with shifted indices.
        return [
            (1, "Parameter Version", "", "Basic", "1", 1, 3), // 1-3
            (2, "Battery Cell Number", "", "Basic", "16", 1, 136),
            (3, "Current Limiting Startup", "A", "Basic", "100", 50, 210),
            (4, "Sampling Resistance", "0.1mΩ", "Basic", "10", 10, 20),
            (5, "Battery Rest Current", "mA", "Basic", "50", 15, 15),

            (6, "Balance Mode", "", "Balance", "0", 0, 3),
            (7, "Balanced Over Temperature Prohibition", "°C", "Balance", "45", 50, 100),
            (8, "Balanced Under Temperature Prohibition", "°C", "Balance", "5", -20, 0),
            (9, "Balance Starting Voltage", "mV", "Balance", "3400", 2400, 4100),
            (10, "Balance Starting Delta Voltage", "mV", "Balance", "100", 0, 100),
            (11, "Balance Stop Delta Voltage", "mV", "Balance", "20", 0, 100),

            (12, "Cell Over Voltage Alarm", "mV", "Voltage", "3550", 2400, 4100),
            (13, "Cell Over Voltage Alarm Recovery", "mV", "Voltage", "3500", 2400, 4100),
            (14, "Cell Under Voltage Alarm", "mV", "Voltage", "3000", 2400, 4100),
            (15, "Cell Under Voltage Alarm Recovery", "mV", "Voltage", "3100", 2400, 4100),
            (16, "Pack Voltage Over Voltage Alarm", "mV", "Voltage", "56800", 20000, 60000),
            (17, "Pack Voltage Over Voltage Alarm Recovery", "mV", "Voltage", "56000", 20000, 60000),
            (18, "Pack Voltage Under Voltage Alarm", "mV", "Voltage", "48000", 20000, 60000),
            (19, "Pack Voltage Under Voltage Alarm Recovery", "mV", "Voltage", "49600", 20000, 60000),

            (20, "Battery Standby Over Temperature Alarm", "°C", "Temperature", "50", -20, 70),
            (21, "Battery Standby Under Temperature Alarm", "°C", "Temperature", "-10", -20, 70),
            (22, "Battery Charging Over Temperature Alarm", "°C", "Temperature", "55", -20, 70),
            (23, "Battery Charging Over Temperature Alarm Recovery", "°C", "Temperature", "50", -20, 70),
            (24, "Battery Discharge Over Temperature Alarm", "°C", "Temperature", "55", -20, 70),
            (25, "Battery Discharge Over Temperature Alarm Recovery", "°C", "Temperature", "50", -20, 70),
            (26, "Battery Charging Under Temperature Alarm", "°C", "Temperature", "0", -20, 70),
            (27, "Battery Charging Under Temperature Alarm Recovery", "°C", "Temperature", "5", -20, 70),
            (28, "Battery Discharge Under Temperature Alarm", "°C", "Temperature", "-10", -20, 70),
            (29, "Battery Discharge Under Temperature Alarm Recovery", "°C", "Temperature", "-5", -20, 70),
            (30, "Environment Over Temperature Alarm", "°C", "Temperature", "50", -20, 70),
            (31, "Environment Under Temperature Alarm", "°C", "Temperature", "-20", -20, 70),
            (32, "Power Over Temperature Alarm", "°C", "Temperature", "80", -30, 115),
            (33, "Power Under Temperature Alarm", "°C", "Temperature", "-20", -30, 115),

            (34, "Discharge Over Current Alarm", "mA", "Current", "100000", 0, 250000),
            (35, "Discharge Over Current Alarm Recovery", "mA", "Current", "80000", 0, 250000),
            (36, "Charging Over Current Alarm", "mA", "Current", "50000", 0, 250000),
            (37, "Charging Over Current Alarm Recovery", "mA", "Current", "40000", 0, 250000),

            (38, "Voltage Difference Alarm", "mV", "Voltage", "150", 0, 1000),
            (39, "Voltage Difference Alarm Recovery", "mV", "Voltage", "100", 0, 1000),
            (40, "Voltage Difference Protection", "mV", "Voltage", "200", 0, 1000),

            (41, "Cell Over Voltage Protection", "mV", "Voltage", "3650", 2400, 4100),
            (42, "Cell Over Voltage Delay", "ms", "Voltage", "2000", 0, 10000),
            (43, "Cell Over Voltage Recovery", "mV", "Voltage", "3550", 2400, 4100),
            (44, "Cell Under Voltage Protection", "", "Voltage", "2800", 2000, 4100),
            (45, "Cell Under Voltage Delay", "ms", "Voltage", "2000", 0, 10000),
            (46, "Cell Under Voltage Recovery", "mV", "Voltage", "3000", 2400, 4100),
            (47, "Cell Shutdown Voltage", "mV", "Voltage", "2500", 1700, 3000),
            (48, "Cell Shutdown Time", "min", "Voltage", "60", 0, 30),
            (49, "Pack Over Voltage Protection", "mV", "Voltage", "58400", 20000, 60000),
            (50, "Pack Over Voltage Delay", "ms", "Voltage", "2000", 0, 10000),
            (51, "Pack Over Voltage Recovery", "mV", "Voltage", "56800", 20000, 60000),
            (52, "Pack Under Voltage Protection", "mV", "Voltage", "44800", 20000, 60000),
            (53, "Pack Under Voltage Delay", "ms", "Voltage", "2000", 0, 10000),
            (54, "Pack Under Voltage Recovery", "mV", "Voltage", "48000", 20000, 60000),

            (55, "Battery Charging Over Temperature Protection", "°C", "Temperature", "60", -20, 70),
            (56, "Battery Charging Over Temperature Recovery", "°C", "Temperature", "55", -20, 70),
            (57, "Battery Charging Under Temperature Protection", "°C", "Temperature", "-5", -20, 70),
            (58, "Battery Charging Under Temperature Recovery", "°C", "Temperature", "0", -20, 70),
            (59, "Battery Discharge Over Temperature Protection", "°C", "Temperature", "60", -20, 70),
            (60, "Battery Discharge Over Temperature Recovery", "°C", "Temperature", "55", -20, 70),
            (61, "Battery Discharge Under Temperature Protection", "°C", "Temperature", "-15", -20, 70),
            (62, "Battery Discharge Under Temperature Recovery", "°C", "Temperature", "-10", -20, 70),
            (63, "Environment Over Temperature Protection", "°C", "Temperature", "60", 50, 75),
            (64, "Environment Over Temperature Recovery", "°C", "Temperature", "55", -20, 70),
            (65, "Environment Under Temperature Protection", "°C", "Temperature", "-25", -30, 0),
            (66, "Environment Under Temperature Recovery", "°C", "Temperature", "-20", -20, 70),
            (67, "Power Over Temperature Protection", "°C", "Temperature", "90", 90, 120),
            (68, "Power Over Temperature Recovery", "°C", "Temperature", "80", -30, 115),
            (69, "Power Under Temperature Protection", "°C", "Temperature", "-25", -40, 0),
            (70, "Power Under Temperature Recovery", "°C", "Temperature", "-20", -30, 115),

            (71, "Charging Over Current Protection", "mA", "Current", "60000", 0, 250000),
            (72, "Charging Over Current Protection Recovery", "mA", "Current", "50000", 0, 250000),
            (73, "Charge Over Current Protect Delay", "ms", "Current", "2000", 0, 10000),
            (74, "Charge Over Current Protect Recovery Delay", "ms", "Current", "2000", 0, 600000),
            (75, "Number Of Charging Over Current Automatic Locking", "", "Current", "3", 0, 10),
            (76, "Effective Lock Time Of Charging Over Current", "ms", "Current", "300000", 0, 60000),

            (77, "Discharge Over Current Protection 1", "mA", "Current", "120000", 0, 250000),
            (78, "Discharge Over Current Protection 1 Recovery", "mA", "Current", "100000", 0, 250000),
            (79, "Discharge Over Current Protection 1 Delay", "ms", "Current", "2000", 0, 10000),
            (80, "Discharge Over Current Protection 1 Recovery Delay", "ms", "Current", "2000", 0, 600000),
            (81, "Number Of Discharging Over Current Automatic Locking 1", "", "Current", "3", 0, 10),
            (82, "Effective Lock Time Of Discharging Over Current 1", "ms", "Current", "300000", 0, 60000),

            (83, "Discharge Over Current Protection 2", "mA", "Current", "150000", 0, 250000),
            (84, "Discharge Over Current Protection 2 Recovery Delay", "ms", "Current", "500", 0, 1000),
            (85, "Discharge Over Current Recovery Delay 2", "ms", "Current", "2000", 0, 600000),
            (86, "Number Of Discharging Over Current Automatic Locking 2", "", "Current", "3", 0, 10),
            (87, "Effective Lock Time Of Discharging Over Current 2", "ms", "Current", "300000", 0, 600000),

            (88, "Short Circuit Protection", "", "Protection", "1", 0, 9),
            (89, "Precharge Maximum Time", "ms", "Protection", "30000", 0, 20000),
            (90, "Short Circuit Protection Delay", "ms", "Protection", "500", 1, 1000),
            (91, "Short Circuit Recovery Time Delay", "s", "Protection", "60", 0, 6000),
            (92, "Short Circuit Auto Lock Times", "", "Protection", "5", 0, 10),
            (93, "Short Circuit Effective Lock Time", "S", "Protection", "300", 0, 1800),

            (94, "Start Temperature Of Heat Sink", "°C", "Capacity", "45", 40, 60),
            (95, "End Temperature Of Heat Sink", "°C", "Capacity", "40", 0, 40),
            (96, "Heating Start Temperature", "°C", "Capacity", "5", -30, 10),
            (97, "Heating End Temperature", "°C", "Capacity", "10", 0, 20),
            (98, "Auto Shutdown", "min", "Capacity", "120", 0, 60000),
            (99, "Auto Wake Up", "min", "Capacity", "1440", 0, 2000),
            (100, "Charge Stop Voltage", "mV", "Capacity", "3450", 0, 60000),
            (101, "Charge Stop Current", "mA", "Capacity", "5000", 0, 2000)
        ];
    }

    private static IEnumerable<(int Index, string Name, string Unit, string Category, string DefaultValue, int MinValue, int MaxValue)> GetStandardV1TailParameterDefinitions()
    {
        // Standard v1 tail gives a 105-entry table, with Restore Default Parameter last.
        yield return (102, "Functions Control", "", "Control", "0", 0, 65535);
        yield return (103, "Warning Enable", "", "Control", "65535", 0, 65535);
        yield return (104, "Protect Enable", "", "Control", "65535", 0, 65535);
        yield return (105, "Restore Default Parameter", "", "Other", "0", 0, 1);
    }

    private static IEnumerable<(int Index, string Name, string Unit, string Category, string DefaultValue, int MinValue, int MaxValue)> GetStandardV2TailParameterDefinitions()
    {
        // Inserting Charge Constant Current at 102 shifts the remaining tail entries by one,
        // ending the v2 table at 106.
        yield return (102, "Charge Constant Current", "mA", "Capacity", "50000", 500, 100000);
        yield return (103, "Functions Control", "", "Control", "0", 0, 65535);
        yield return (104, "Warning Enable", "", "Control", "65535", 0, 65535);
        yield return (105, "Protect Enable", "", "Control", "65535", 0, 65535);
        yield return (106, "Restore Default Parameter", "", "Other", "0", 0, 1);
    }

    private static IEnumerable<(int Index, string Name, string Unit, string Category, string DefaultValue, int MinValue, int MaxValue)> GetStandardV3ParameterDefinitions()
    {
        // Materialized once because it is filtered four times below.
        var core = GetCoreParameterDefinitions().ToList();

        foreach (var item in core.Where(item => item.Index <= 8))
            yield return item;

        yield return (9, "Balance Over Temperature Warning", "°C", "Balance", "0", 0, 85);
        yield return (10, "Balance Filter Temperature Protection", "°C", "Balance", "0", 0, 85);
        yield return (11, "Balance Filter Temperature Warning", "°C", "Balance", "0", 0, 85);

        // Renumbering: core 1–8 keep their index, 9–11 move to 12–14, 12–19 to 16–23, and 20–101
        // to 28–109, leaving 9–11, 15, 24–27 and 110–114 for v3-only entries.
        // MapStandardParameterIndex applies the same shifts.
        foreach (var item in core.Where(item => item.Index >= 9 && item.Index <= 11))
            yield return (item.Index + 3, item.Name, item.Unit, item.Category, item.DefaultValue, item.MinValue, item.MaxValue);

        yield return (15, "Balancing Recovery Time", "s", "Balance", "0", 0, 65535);

        foreach (var item in core.Where(item => item.Index >= 12 && item.Index <= 19))
            yield return (item.Index + 4, item.Name, item.Unit, item.Category, item.DefaultValue, item.MinValue, item.MaxValue);

        yield return (24, "Cell Over Voltage Hard Clear", "mV", "Hard Clear", "0", 2000, 4000);
        yield return (25, "Cell Under Voltage Hard Clear", "mV", "Hard Clear", "0", 2000, 4000);
        yield return (26, "Pack Over Voltage Hard Clear", "mV", "Hard Clear", "0", 35000, 70000);
        yield return (27, "Pack Under Voltage Hard Clear", "mV", "Hard Clear", "0", 35000, 70000);

        // For example, core 41 (Cell Over Voltage Protection) becomes 49 here, which
        // GetCategoryForParameter places in "Cell Voltage Protection".
        foreach (var item in core.Where(item => item.Index >= 20 && item.Index <= 101))
            yield return (item.Index + 8, item.Name, item.Unit, item.Category, item.DefaultValue, item.MinValue, item.MaxValue);

        yield return (110, "Charge Constant Current", "mA", "Capacity", "50000", 500, 100000);
        yield return (111, "Functions Control", "", "Control", "0", 0, 65535);
        yield return (112, "Warning Enable", "", "Control", "65535", 0, 65535);
        yield return (113, "Protect Enable", "", "Control", "65535", 0, 65535);
        yield return (114, "Restore Default Parameter", "", "Other", "0", 0, 1);
    }

    private IEnumerable<(int Index, string Name, string Unit, string Category, string DefaultValue, int MinValue, int MaxValue)> GetEv110TailParameterDefinitions()
    {
        // The powerwall layout inserts Charge Constant Current at 103 and shifts the rest by one,
        // ending at 109 instead of 108.
        var isV2 = IsEv110V2LayoutActive();

        yield return (102, "Functions Control", "", "Control", "0", 0, 65535);
        if (isV2)
        {
            yield return (103, "Charge Constant Current", "mA", "Charging", "0", 0, int.MaxValue);
            yield return (104, "Warning Enable", "", "Control", "65535", 0, 65535);
            yield return (105, "Protect Enable", "", "Control", "65535", 0, 65535);
            yield return (106, "Contactor Type", "", "Control", "1", 1, 4);
            yield return (107, "Control Type", "", "Control", "0", 0, 1);
            yield return (108, "History Event Interval", "s", "Other", "0", 0, 65535);
            yield return (109, "Restore Default Parameter", "", "Other", "0", 0, 1);
        }
        else
        {
            yield return (103, "Warning Enable", "", "Control", "65535", 0, 65535);
            yield return (104, "Protect Enable", "", "Control", "65535", 0, 65535);
            yield return (105, "Contactor Type", "", "Control", "1", 1, 4);
            yield return (106, "Control Type", "", "Control", "0", 0, 1);
            yield return (107, "History Event Interval", "s", "Other", "0", 0, 65535);
            yield return (108, "Restore Default Parameter", "", "Other", "0", 0, 1);
        }
    }

    private void RefreshDisplayedParameters()
    {
        // Expansion state is remembered by group name across the rebuild; groups that did not
        // exist before start collapsed.
        var expandedGroups = ParameterGroups
            .Where(group => group.IsExpanded)
            .Select(group => group.Name)
            .ToHashSet(StringComparer.Ordinal);

        DisplayedParameters.Clear();
        ParameterGroups.Clear();

        // Sorted by category order, then index, then grouped; GroupBy keeps first-appearance
        // order, so groups come out in ParameterCategories order with indices ascending inside
        // each one.
        var sorted = Parameters
            .OrderBy(p => ParameterCategories.GetOrder(p.Category))
            .ThenBy(p => p.Index)
            .GroupBy(p => p.Category);

        foreach (var group in sorted)
        {
            var parameterGroup = new ParameterGroup
            {
                Name = group.Key,
                IsExpanded = expandedGroups.Contains(group.Key),
                IsEnabled = ParameterCategories.IsGroupEnabled(group.Key)
            };

            foreach (var parameter in group)
            {
                DisplayedParameters.Add(parameter);
                parameterGroup.Parameters.Add(parameter);
            }

            ParameterGroups.Add(parameterGroup);
        }

        // The count text depends on DisplayedParameters, which this method just refilled.
        OnPropertyChanged(nameof(ParameterCountText));
    }

    /// <summary>
    /// Expands the group that contains the specified parameter, if found.
    /// </summary>
    public void ExpandGroupContaining(ParameterItem parameter)
    {
        // Has no effect when the groups are empty, for example after a disconnect cleared them.
        var group = GetGroupForParameter(parameter);
        if (group != null)
        {
            group.IsExpanded = true;
        }
    }

    /// <summary>
    /// Gets the group that contains the specified parameter.
    /// </summary>
    public ParameterGroup? GetGroupForParameter(ParameterItem parameter)
    {
        // Searches every group's list for the item; returns null when no group holds it.
        return ParameterGroups.FirstOrDefault(group => group.Parameters.Contains(parameter));
    }

    private string GetCategoryForParameter(int index)
    {
        // v3 ranges mirror the core ranges shifted by the renumbering. For example, core 20–33
        // ("Temperature Alarms") become 28–41, and 106–107 carry "Power Management" from core
        // 98–99.
        if (_config.ParameterProtocol != ParameterProtocol.Ev110 && _standardParameterVersion == 3)
        {
            return index switch
            {
                >= 1 and <= 5 => "Configuration",
                >= 6 and <= 15 => "Balancing",
                >= 16 and <= 23 => "Voltage Alarms",
                >= 24 and <= 27 => "Hard Clear Limits",
                >= 28 and <= 41 => "Temperature Alarms",
                >= 42 and <= 45 => "Current Alarms",
                >= 46 and <= 48 => "Voltage Difference",
                >= 49 and <= 56 => "Cell Voltage Protection",
                >= 57 and <= 62 => "Pack Voltage Protection",
                >= 63 and <= 78 => "Temperature Protection",
                >= 79 and <= 84 => "Charging Over Current Protection",
                >= 85 and <= 90 => "Discharge Over Current Protection 1",
                >= 91 and <= 95 => "Discharge Over Current Protection 2",
                >= 96 and <= 101 => "Short Circuit Protection",
                >= 102 and <= 105 => "Thermal Management",
                >= 106 and <= 107 => "Power Management",
                >= 108 and <= 110 => "Charge Termination",
                >= 111 and <= 113 => "Control Registers",
                _ => "System",
            };
        }

        // Every non-v3 layout shares core indices 1–101, so only the tail differs by protocol.
        if (index <= 101)
            return GetCoreCategory(index);

        // Ev110 puts 102–107 in "Control Registers" and everything after in "System"; v2 puts 102
        // in "Charge Termination", 103–105 in "Control Registers" and 106 in "System"; v1 puts
        // 102–104 in "Control Registers" and 105 in "System".
        return _config.ParameterProtocol == ParameterProtocol.Ev110
            ? index switch
            {
                102 or >= 103 and <= 107 => "Control Registers",
                108 => "System",
                _ => "System",
            }
            : _standardParameterVersion == 2
                ? index switch
                {
                    102 => "Charge Termination",
                    103 or >= 104 and <= 105 => "Control Registers",
                    _ => "System",
                }
                : index switch
                {
                    102 or >= 103 and <= 104 => "Control Registers",
                    105 => "System",
                    _ => "System",
                };
    }

    private static string GetCoreCategory(int index)
    {
        return index switch
        {
            >= 1 and <= 5 => "Configuration",
            >= 6 and <= 11 => "Balancing",
            >= 12 and <= 19 => "Voltage Alarms",
            >= 20 and <= 33 => "Temperature Alarms",
            >= 34 and <= 37 => "Current Alarms",
            >= 38 and <= 40 => "Voltage Difference",
            >= 41 and <= 48 => "Cell Voltage Protection",
            >= 49 and <= 54 => "Pack Voltage Protection",
            >= 55 and <= 70 => "Temperature Protection",
            >= 71 and <= 76 => "Charging Over Current Protection",
            >= 77 and <= 82 => "Discharge Over Current Protection 1",
            >= 83 and <= 87 => "Discharge Over Current Protection 2",
            >= 88 and <= 93 => "Short Circuit Protection",
            >= 94 and <= 97 => "Thermal Management",
            >= 98 and <= 99 => "Power Management",
            >= 100 and <= 101 => "Charge Termination",
            _ => "System",
        };
    }

    public void OnConnectionStateChanged(AppConnectionState state)
    {
        // Disconnect wipes the table and resets all settings, so no stale device values are shown
        // while offline.
        if (!state.IsConnected)
        {
            ClearDisplayValues();
            return;
        }

        // Reconnect rebuilds the default layout and re-arms the automatic read; the read itself
        // waits for tab activation through TryInitialReadAsync.
        EnsureParametersForProtocol();
        _hasInitialRead = false;
    }

    private void ClearDisplayValues()
    {
        foreach (var parameter in Parameters)
        {
            parameter.PropertyChanged -= OnParameterPropertyChanged;
        }

        Parameters.Clear();
        // Setting this to null makes the next EnsureParametersForLayout call rebuild
        // unconditionally.
        _parametersInitializedForProtocol = null;
        _parametersInitializedStandardVersion = 1;
        _standardParameterVersion = 1;
        _parametersInitializedEv110V2 = false;
        _hasInitialRead = false;
        // The baseline is cleared before the checkbox setters below run, so their
        // UpdateHasUnsavedChanges calls find no baseline and report no changes.
        _baselineValues = null;
        _hasUnsavedChanges = false;
        HeatingEnable = true;
        CoolingEnable = true;
        Buzzer = true;
        CurrentLimit = false;
        AntiThief = false;
        BalancingEnabled = false;
        InterfaceSelection = 0;
        SelectedCanProtocol = "NONE";
        SelectedCanVersion = "1.0";
        SelectedRs485Protocol = "NONE";
        SelectedRs485Version = "1.0";
        StatusMessage = string.Empty;
        ValidationErrorMessage = string.Empty;
        EditValue = string.Empty;
        // Runs after EditValue is cleared, so the selection setter does not repopulate the edit
        // box from an item that no longer exists.
        SelectedParameter = null;
        FindText = string.Empty;
        DisplayedParameters.Clear();
        ParameterGroups.Clear();
        OnPropertyChanged(nameof(ShowFunctionControl));
        RaiseCommandCanExecute();
    }

    public void OnTabActivated()
    {
        // Rebuilding first means a protocol change made while the tab was hidden takes effect
        // before the automatic read decides anything.
        EnsureParametersForProtocol();
        TryInitialReadAsync();
    }

    /// <summary>
    /// Reads at most once per connection or layout; a successful manual read or restore counts as
    /// that read. _hasInitialRead is set before the read starts, so a failed read is not retried
    /// automatically.
    /// </summary>
    public void TryInitialReadAsync()
    {
        _logger?.LogInformation("[ParametersViewModel] TryInitialReadAsync called. HasInitialRead={HasInitialRead}", _hasInitialRead);
        EnsureParametersForProtocol();
        
        if (_hasInitialRead)
        {
            _logger?.LogInformation("[ParametersViewModel] Initial read already performed, skipping");
            return;
        }
        
        // Check if the parameter transport is connected (not just if tab is visible)
        if (!IsParameterTransportConnected())
        {
            _logger?.LogInformation("[ParametersViewModel] Skipping initial read - BMS not connected");
            return;
        }
        
        // Set before the read starts; ReadParametersAsync sets it again on success, because a
        // version switch during the read clears it through EnsureParametersForLayout.
        _hasInitialRead = true;
        _logger?.LogInformation("[ParametersViewModel] Starting initial parameter read");
        ReadParametersAsync(showToast: false);
    }

    private bool IsParameterTransportConnected()
    {
        // Plain CAN never counts as connected, so no automatic read happens there; CanUds requires
        // telemetry to be running, and every other type relies on the serial port.
        return _getConnectionType() switch
        {
            ConnectionType.Can => false,
            ConnectionType.CanUds => _canUdsTelemetry?.IsRunning == true,
            _ => _serialService.IsConnected
        };
    }

    private static bool IsErrorStatus(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // For example, "Read timed out. Please check BMS connection." and "Not connected" are
        // errors, while "No parameter found matching 'x'" is not, because "No " does not match
        // "Not ".
        return message.Contains("failed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Invalid", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("Unable", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("Not ", StringComparison.OrdinalIgnoreCase);
    }

    private void SetStatusMessage(string message, bool showToast = false, string? toastTitle = null)
    {
        void Update()
        {
            // Writes the backing field directly so the notifications are raised inside the
            // marshalled delegate, on the UI thread.
            if (SetProperty(ref _statusMessage, message, nameof(StatusMessage)))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
                OnPropertyChanged(nameof(IsStatusError));
                OnPropertyChanged(nameof(IsStatusSuccess));
                OnPropertyChanged(nameof(IsStatusNeutral));
            }

            // Neutral messages such as "Reading parameters..." never raise a toast, even when
            // showToast is true.
            if (showToast && !string.IsNullOrWhiteSpace(message))
            {
                if (IsErrorStatus(message))
                {
                    ShowToast(toastTitle ?? "Parameters", message, NotificationType.Error);
                }
                else if (message.StartsWith("Successfully", StringComparison.OrdinalIgnoreCase))
                {
                    ShowToast(toastTitle ?? "Parameters", message, NotificationType.Success);
                }
            }
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            // Already on UI thread, update directly
            Update();
        }
        else
        {
            // Marshal to UI thread
            Dispatcher.UIThread.Post(Update);
        }
    }

    private async void ReadParametersAsync(bool showToast = false)
    {
        try
        {
            var mode = _getConnectionType();
            _logger?.LogInformation("[ParametersViewModel] ReadParametersAsync started (mode: {Mode})", mode);
            SetStatusMessage("Reading parameters...");
            EnsureParametersForProtocol();
            
            int[] parameterValues;
            // The UDS path runs with telemetry paused so its frames do not interleave with the
            // parameter transfer.
            if (mode == ConnectionType.CanUds && _udsParameterService != null)
            {
                _logger?.LogInformation("[ParametersViewModel] Using UDS parameter service");
                parameterValues = await WithPausedUdsTelemetryAsync(() =>
                    _udsParameterService.ReadParametersAsync());
            }
            else
            {
                _logger?.LogInformation("[ParametersViewModel] Using UART BmsClient");
                var response = await _bmsClient.ReadParametersAsync(1);
                if (response == null)
                {
                    _logger?.LogWarning("[ParametersViewModel] Response is null!");
                    SetStatusMessage("Read failed: Response is null", true, "Read");
                    return;
                }

                if (response.ParameterValues == null)
                {
                    _logger?.LogWarning("[ParametersViewModel] Invalid response: ParameterValues is null");
                    SetStatusMessage("Read failed: Invalid response data", true, "Read");
                    return;
                }

                parameterValues = response.ParameterValues;
            }

            // Fewer than two entries means slot 1 (the version) is missing, so the layout cannot
            // be detected.
            if (parameterValues == null || parameterValues.Length < 2)
            {
                _logger?.LogWarning("[ParametersViewModel] Invalid parameter values after read. Length={Length}", parameterValues?.Length ?? 0);
                SetStatusMessage("Read failed: Invalid response data", true, "Read");
                return;
            }

            if (_config.ParameterProtocol != ParameterProtocol.Ev110)
            {
                // Only standard protocols detect their layout from the data; Ev110 layouts follow
                // the configuration alone.
                var detectedVersion = GetStandardVersionFromValues(parameterValues);
                // If the version changes, this rebuilds Parameters, clears the baseline and resets
                // _hasInitialRead, which is set again once this read succeeds. The value loop
                // below then fills the new items.
                EnsureParametersForLayout(detectedVersion);
            }

            var minLength = GetActiveMinArraySize();
            // The length check runs after any layout switch, so it uses the detected version's
            // count; a longer array is accepted and its extra values are ignored.
            if (parameterValues.Length < minLength)
            {
                _logger?.LogWarning(
                    "[ParametersViewModel] Invalid parameter values after read. Length={Length}, expected>={Expected}",
                    parameterValues.Length,
                    minLength);
                SetStatusMessage("Read failed: Invalid response data", true, "Read");
                return;
            }

            _logger?.LogInformation("[ParametersViewModel] Received parameter values, length={Length}", parameterValues.Length);

            var updatedCount = 0;
            foreach (var parameter in Parameters)
            {
                if (parameter.Index >= 1 && parameter.Index < parameterValues.Length)
                {
                    parameter.Value = parameterValues[parameter.Index].ToString();
                    updatedCount++;
                }
                else if (parameter.Index >= 1)
                {
                    _logger?.LogWarning("[ParametersViewModel] Parameter index {Index} out of range (array length: {Length})", 
                        parameter.Index, parameterValues.Length);
                }
            }

            _logger?.LogInformation("[ParametersViewModel] Updated {Count} parameters in UI", updatedCount);
            // Update function controls from the functions control parameter after reading
            UpdateFunctionControlsFromParameter();
            RefreshDisplayedParameters();
            SaveBaseline(); // Save baseline after reading from BMS
            _hasInitialRead = true; // a successful read counts as the initial read
            // With showToast false (the automatic read), only the status line is updated.
            SetStatusMessage($"Successfully read {DisplayedParameters.Count} parameters.", showToast, "Read");
            _logger?.LogInformation("[ParametersViewModel] ReadParametersAsync completed successfully");
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] ReadParametersAsync timed out");
            // Caught ahead of the general handler so timeouts get a message that points to the
            // connection.
            SetStatusMessage("Read timed out. Please check BMS connection.", true, "Read");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] ReadParametersAsync failed");
            SetStatusMessage("Read failed: " + ex.Message, true, "Read");
        }
    }

    /// <summary>
    /// Recomputes pack voltage limits as cell limit × cell count. For example, with 16 cells the
    /// cell alarm 3550 mV gives 56800 mV, and the cell protection 3650 mV gives 58400 mV.
    /// </summary>
    private async void ShowAutoCalculateDialogAsync(int batteryCellNumber)
    {
        try
        {
            // Read current parameter values
            var param12 = GetParameterValue(MapStandardParameterIndex(12));
            var param13 = GetParameterValue(MapStandardParameterIndex(13));
            var param14 = GetParameterValue(MapStandardParameterIndex(14));
            var param15 = GetParameterValue(MapStandardParameterIndex(15));
            var param41 = GetParameterValue(MapStandardParameterIndex(41));
            var param43 = GetParameterValue(MapStandardParameterIndex(43));
            var param44 = GetParameterValue(MapStandardParameterIndex(44));
            var param46 = GetParameterValue(MapStandardParameterIndex(46));

            // Get current parameter values before modification
            var calculations = new[]
            {
                (Index: MapStandardParameterIndex(16), Name: "Pack Voltage Over Voltage Alarm", CellValue: param12),
                (Index: MapStandardParameterIndex(17), Name: "Pack Voltage Over Voltage Alarm Recovery", CellValue: param13),
                (Index: MapStandardParameterIndex(18), Name: "Pack Voltage Under Voltage Alarm", CellValue: param14),
                (Index: MapStandardParameterIndex(19), Name: "Pack Voltage Under Voltage Alarm Recovery", CellValue: param15),
                (Index: MapStandardParameterIndex(49), Name: "Pack Over Voltage Protection", CellValue: param41),
                (Index: MapStandardParameterIndex(51), Name: "Pack Over Voltage Recovery", CellValue: param43),
                (Index: MapStandardParameterIndex(52), Name: "Pack Under Voltage Protection", CellValue: param44),
                (Index: MapStandardParameterIndex(54), Name: "Pack Under Voltage Recovery", CellValue: param46)
            };

            // Calculate all values and collect results
            var calculatedItems = new List<CalculatedParameterItem>();
            foreach (var calc in calculations)
            {
                // A pack parameter missing from the table is left out of the dialog; an unparsable
                // previous value is shown as 0.
                var param = Parameters.FirstOrDefault(p => p.Index == calc.Index);
                if (param != null)
                {
                    var previousValue = int.TryParse(param.Value, out var prev) ? prev : 0;
                    // No range check is applied here; the dialog shows the products as they are
                    // computed.
                    var newValue = calc.CellValue * batteryCellNumber;

                    calculatedItems.Add(new CalculatedParameterItem
                    {
                        Index = calc.Index,
                        Name = calc.Name,
                        PreviousValue = previousValue.ToString(),
                        NewValue = newValue.ToString()
                    });
                }
            }

            // Create dialog
            var dialog = new AutoCalculatedParametersDialog();

            // Create ViewModel
            var dialogViewModel = new AutoCalculatedParametersDialogViewModel(
                batteryCellNumber, 
                calculatedItems, 
                async () => await WriteParametersWithCalculatedValuesAsync(calculatedItems, dialog));

            dialog.DataContext = dialogViewModel;

            // Show dialog
            var parentWindow = _topLevel as Window;
            // The cell count was already applied in ApplyParameter, so when no Window is available
            // only the pack limits stay unchanged.
            if (parentWindow != null)
            {
                await dialog.ShowDialog(parentWindow);
                
                // After the dialog closes, its WriteSuccessful flag decides whether the power
                // reset dialog follows.
                if (dialog.WriteSuccessful)
                {
                    // Show power reset dialog after successful write
                    var resetDialog = new PowerResetDialog();
                    await resetDialog.ShowDialog(parentWindow);
                    
                    SetStatusMessage($"Successfully modified Battery Cell Number and updated pack voltage parameters.");
                }
                else
                {
                    SetStatusMessage($"Battery Cell Number changed to {batteryCellNumber}. Auto-calculation cancelled.");
                }
            }
            else
            {
                _logger?.LogWarning("[ParametersViewModel] Cannot show dialog: TopLevel is not a Window");
                SetStatusMessage($"Battery Cell Number changed to {batteryCellNumber}. Unable to show auto-calculation dialog.");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] ShowAutoCalculateDialogAsync failed");
            SetStatusMessage("Failed to show auto-calculation dialog: " + ex.Message);
        }
    }

    private async Task<bool> WriteParametersWithCalculatedValuesAsync(List<CalculatedParameterItem> calculatedItems, AutoCalculatedParametersDialog dialog)
    {
        try
        {
            // Update parameter values in the UI first
            foreach (var item in calculatedItems)
            {
                var param = Parameters.FirstOrDefault(p => p.Index == item.Index);
                if (param != null)
                {
                    param.Value = item.NewValue;
                }
            }
            UpdateHasUnsavedChanges();

            var mode = _getConnectionType();
            _logger?.LogInformation("[ParametersViewModel] WriteParametersWithCalculatedValuesAsync started (mode: {Mode})", mode);
            EnsureParametersForProtocol();
            // Built before validation, but nothing is sent unless every item's text parses.
            var values = BuildWriteValuesFromUi();

            // Validate all values
            foreach (var parameter in Parameters)
            {
                if (!int.TryParse(parameter.Value, out var value))
                {
                    _logger?.LogWarning("[ParametersViewModel] Invalid value for parameter {Index}: {Value}", parameter.Index, parameter.Value);
                    // Unlike WriteParametersAsync, failures here only log and return false; the
                    // status message is left for the caller.
                    return false;
                }
            }

            if (mode == ConnectionType.CanUds && _udsParameterService != null)
            {
                _logger?.LogInformation("[ParametersViewModel] Using UDS parameter service");
                await WithPausedUdsTelemetryAsync(() =>
                    _udsParameterService.WriteParametersAsync(values, _config));
            }
            else
            {
                _logger?.LogInformation("[ParametersViewModel] Using UART BmsClient");
                await _bmsClient.WriteParametersAsync(1, values, _config);
            }

            // On success the written values become the new baseline, which disables Write until
            // the next edit.
            SaveBaseline();
            
            // Update dialog success state and enable Continue button (UI thread)
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Marshalled because the write may resume off the UI thread, and the dialog's
                // state is UI-bound.
                dialog.OnWriteSuccess();
            });
            
            _logger?.LogInformation("[ParametersViewModel] WriteParametersWithCalculatedValuesAsync completed successfully");
            return true;
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] WriteParametersWithCalculatedValuesAsync timed out");
            // On failure the calculated values stay in the table and remain flagged as unsaved
            // changes against the old baseline.
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] WriteParametersWithCalculatedValuesAsync failed");
            return false;
        }
    }

    private int MapStandardParameterIndex(int legacyIndex)
    {
        if (_config.ParameterProtocol == ParameterProtocol.Ev110 || _standardParameterVersion != 3)
            return legacyIndex;

        // Converts core numbers to v3 numbers. For example, 8 stays 8, 10 becomes 13, 15 becomes
        // 19, 19 becomes 23, and 41 becomes 49.
        return legacyIndex switch
        {
            <= 8 => legacyIndex,
            <= 11 => legacyIndex + 3,
            <= 19 => legacyIndex + 4,
            _ => legacyIndex + 8,
        };
    }

    /// <summary>
    /// Returns 0 for a missing index or unparsable text, so callers cannot tell either case from a
    /// real 0.
    /// </summary>
    private int GetParameterValue(int index)
    {
        var param = Parameters.FirstOrDefault(p => p.Index == index);
        if (param != null && int.TryParse(param.Value, out var value))
        {
            return value;
        }
        return 0;
    }

    private async void WriteParametersAsync()
    {
        try
        {
            var mode = _getConnectionType();
            _logger?.LogInformation("[ParametersViewModel] WriteParametersAsync started (mode: {Mode})", mode);
            SetStatusMessage("Writing parameters...");
            EnsureParametersForProtocol();
            var values = BuildWriteValuesFromUi();

            //Validate all values
            foreach (var parameter in Parameters)
            {
                // A single unparsable text aborts the whole write before any transport call; this
                // is how non-numeric text stored through Modify is caught.
                if (!int.TryParse(parameter.Value, out var value))
                {
                    SetStatusMessage($"Invalid value for parameter {parameter.Index}: {parameter.Value}", true, "Write");
                    return;
                }
            }

            if (mode == ConnectionType.CanUds && _udsParameterService != null)
            {
                _logger?.LogInformation("[ParametersViewModel] Using UDS parameter service");
                await WithPausedUdsTelemetryAsync(() =>
                    _udsParameterService.WriteParametersAsync(values, _config));
            }
            else
            {
                _logger?.LogInformation("[ParametersViewModel] Using UART BmsClient");
                await _bmsClient.WriteParametersAsync(1, values, _config);
            }

            SaveBaseline(); // Save baseline after successful write
            // The count reports Parameters, the full table, which can differ from what the status
            // text of a read reports only if the groups were not rebuilt.
            SetStatusMessage($"Successfully wrote {Parameters.Count} parameters.", true, "Write");
            _logger?.LogInformation("[ParametersViewModel] WriteParametersAsync completed successfully");
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] WriteParametersAsync timed out");
            SetStatusMessage("Write timed out. Please check BMS connection.", true, "Write");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] WriteParametersAsync failed");
            SetStatusMessage("Write failed: " + ex.Message, true, "Write");
        }
    }

    private void ModifyParameter()
    {
        // Guard repeated from the command predicate because the method can run even if CanExecute
        // was not re-queried.
        if (!IsParameterEditable(SelectedParameter) || string.IsNullOrWhiteSpace(EditValue))
            return;

        // Update the parameter value in the list (temporary, not yet written to BMS)
        SelectedParameter!.Value = EditValue;
        EditValue = string.Empty;
        UpdateHasUnsavedChanges();
        SetStatusMessage($"Modified parameter {SelectedParameter.Index}: {SelectedParameter.Name}");
    }

    private void ApplyParameter()
    {
        if (!IsParameterEditable(SelectedParameter) || string.IsNullOrWhiteSpace(EditValue))
            return;

        // Errors from Apply go to ValidationErrorMessage next to the editor, not to the status
        // line.
        ValidationErrorMessage = string.Empty;

        if (!int.TryParse(EditValue, out var value))
        {
            ValidationErrorMessage = "Invalid value. Please enter a valid number.";
            return;
        }

        if (value < SelectedParameter!.MinValue || value > SelectedParameter.MaxValue)
        {
            ValidationErrorMessage = $"Value must be between {SelectedParameter.MinValue} and {SelectedParameter.MaxValue}.";
            return;
        }

        // Ev110 accepts only the listed cell counts. For example, 20 passes the 1–136 range check
        // above but is rejected here.
        if (SelectedParameter.Index == 2
            && _config.ParameterProtocol == ParameterProtocol.Ev110
            && !new[] { 14, 16, 23, 24, 28, 30, 36, 42 }.Contains(value))
        {
            ValidationErrorMessage = "For EV BMS, Battery Cell Number must be 14, 16, 23, 24, 28, 30, 36, or 42.";
            return;
        }

        // Apply the value immediately
        SelectedParameter.Value = EditValue;
        UpdateHasUnsavedChanges();

        // If battery cell number (index 2) is modified, show auto-calculation dialog
        if (_config.ParameterProtocol == ParameterProtocol.Ev110 && SelectedParameter.Index == 2)
        {
            ShowAutoCalculateDialogAsync(value);
        }
        else
        {
            SetStatusMessage($"Successfully modified parameter #{SelectedParameter.Index}: {SelectedParameter.Name} = {EditValue}");
        }
    }

    private void ResetEditValue()
    {
        if (SelectedParameter != null)
        {
            // Restores the edit box from the item's current value, which may already differ from
            // the device if it was modified but not written.
            EditValue = SelectedParameter.Value;
            ValidationErrorMessage = string.Empty;
            SetStatusMessage("Edit value reset to current parameter value.");
        }
    }

    private bool CanApplyParameter()
    {
        // Mirrors ApplyParameter's checks except the Ev110 cell-count list, so Apply can be
        // enabled for a count that ApplyParameter then rejects.
        if (!IsParameterEditable(SelectedParameter) || string.IsNullOrWhiteSpace(EditValue))
            return false;

        if (!int.TryParse(EditValue, out var value))
            return false;

        return value >= SelectedParameter!.MinValue && value <= SelectedParameter.MaxValue;
    }

    private void ValidateEditValue()
    {
        // Empty selection or blank text clears any error rather than reporting one.
        if (SelectedParameter == null)
        {
            ValidationErrorMessage = string.Empty;
            return;
        }

        if (string.IsNullOrWhiteSpace(EditValue))
        {
            ValidationErrorMessage = string.Empty;
            return;
        }

        if (!int.TryParse(EditValue, out var value))
        {
            ValidationErrorMessage = "Invalid value. Please enter a valid number.";
            return;
        }

        if (value < SelectedParameter.MinValue || value > SelectedParameter.MaxValue)
        {
            ValidationErrorMessage = $"Value must be between {SelectedParameter.MinValue} and {SelectedParameter.MaxValue}.";
            return;
        }

        ValidationErrorMessage = string.Empty;
    }

    private void FindParameter()
    {
        if (string.IsNullOrWhiteSpace(FindText))
        {
            SetStatusMessage("Enter a search term.");
            return;
        }

        // Returns the first match in index order, by name substring (case-insensitive) or by exact
        // index text. For example, "temperature" in a core layout finds index 7, the first name
        // containing that word.
        var found = Parameters.FirstOrDefault(p =>
            p.Name.Contains(FindText, StringComparison.OrdinalIgnoreCase) ||
            p.Index.ToString() == FindText);

        if (found != null)
        {
            // The SelectedParameter setter also expands the group; expanding first has the group
            // open before selection-dependent bindings update.
            ExpandGroupContaining(found);
            SelectedParameter = found;
            SetStatusMessage($"Found parameter {found.Index}: {found.Name}");
        }
        else
        {
            SetStatusMessage($"No parameter found matching '{FindText}'");
        }
    }

    private async void RestoreDefaults()
    {
        try
        {
            var mode = _getConnectionType();
            _logger?.LogInformation("[ParametersViewModel] RestoreDefaults started (mode: {Mode})", mode);
            SetStatusMessage("Restoring default values...");
            
            // Unlike a read, no EnsureParametersForProtocol call and no length check run first;
            // the current layout is kept unless the returned data reports another version.
            int[] parameterValues;
            if (mode == ConnectionType.CanUds && _udsParameterService != null)
            {
                _logger?.LogInformation("[ParametersViewModel] Using UDS parameter service");
                parameterValues = await WithPausedUdsTelemetryAsync(() =>
                    _udsParameterService.RestoreDefaultsAsync());
            }
            else
            {
                _logger?.LogInformation("[ParametersViewModel] Using UART BmsClient");
                var response = await _bmsClient.RestoreDefaultsAsync(1);
                // A null value array becomes empty, which changes no parameter values before the
                // baseline is taken.
                parameterValues = response.ParameterValues ?? Array.Empty<int>();
            }

            if (_config.ParameterProtocol != ParameterProtocol.Ev110 && parameterValues.Length >= 2)
            {
                EnsureParametersForLayout(GetStandardVersionFromValues(parameterValues));
            }

            // Update UI with default values
            foreach (var parameter in Parameters)
            {
                // A shorter array leaves later parameters at their current text; extra entries are
                // ignored.
                if (parameter.Index >= 1 && parameter.Index < parameterValues.Length)
                {
                    parameter.Value = parameterValues[parameter.Index].ToString();
                }
            }

            // Update function controls from the functions control parameter after restoring defaults
            UpdateFunctionControlsFromParameter();
            RefreshDisplayedParameters();
            SaveBaseline(); // Save baseline after restoring defaults
            // A successful restore counts as the initial read, so tab activation does not
            // immediately read again.
            _hasInitialRead = true; // so does a successful restore
            SetStatusMessage($"Successfully restored {DisplayedParameters.Count} parameters to defaults.", true, "Restore");
            _logger?.LogInformation("[ParametersViewModel] RestoreDefaults completed successfully");
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] RestoreDefaults timed out");
            SetStatusMessage("Restore timed out. Please check BMS connection.", true, "Restore");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] RestoreDefaults failed");
            SetStatusMessage("Restore failed: " + ex.Message, true, "Restore");
        }
    }

    private async Task<T> WithPausedUdsTelemetryAsync<T>(Func<Task<T>> operation)
    {
        // Without telemetry the operation simply runs; otherwise Resume sits in finally so
        // telemetry restarts even when the operation throws.
        if (_canUdsTelemetry is null)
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
    /// Non-generic form used by writes, with the same pause and resume bracket.
    /// </summary>
    private async Task WithPausedUdsTelemetryAsync(Func<Task> operation)
    {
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
            _canUdsTelemetry.Resume();
        }
    }

    private void UpdateFunctionControlsFromParameter()
    {
        var functionsControlIndex = GetFunctionsControlIndex();
        if (functionsControlIndex < 0)
        {
            return;
        }

        var functionsControlParam = Parameters.FirstOrDefault(p => p.Index == functionsControlIndex);
        // Nothing changes if the slot is missing or unparsable. For example, 25 turns Heating,
        // Cooling and Buzzer on and CurrentLimit and AntiThief off; each setter also refreshes
        // unsaved-change tracking.
        if (functionsControlParam != null && int.TryParse(functionsControlParam.Value, out var value))
        {
            HeatingEnable = (value & (1 << 0)) != 0;
            CurrentLimit = (value & (1 << 1)) != 0;
            AntiThief = (value & (1 << 2)) != 0;
            CoolingEnable = (value & (1 << 3)) != 0;
            Buzzer = (value & (1 << 4)) != 0;
        }
    }

    private async void ReadInverterProtocolAsync()
    {
        try
        {
            _logger?.LogInformation("[ParametersViewModel] ReadInverterProtocolAsync started");
            SetStatusMessage("Reading inverter protocol configuration...");

            // Always goes through _bmsClient, whatever the current connection type.
            var config = await _bmsClient.ReadInverterProtocolAsync(1);

            // Update UI properties
            InterfaceSelection = config.InterfaceSelection;
            
            // Map protocol IDs back to names
            SelectedCanProtocol = CanProtocolMap.FirstOrDefault(x => x.Value == config.CanProtocolId).Key ?? "NONE";
            SelectedCanVersion = VersionMap.FirstOrDefault(x => x.Value == config.CanProtocolVersion).Key ?? "1.0";
            SelectedRs485Protocol = Rs485ProtocolMap.FirstOrDefault(x => x.Value == config.Rs485ProtocolId).Key ?? "NONE";
            SelectedRs485Version = VersionMap.FirstOrDefault(x => x.Value == config.Rs485ProtocolVersion).Key ?? "1.0";

            var interfaceName = InterfaceSelection == 0 ? "CAN" : "RS485";
            // Timestamp uses local time formatted as hours, minutes and seconds.
            SetStatusMessage($"Successfully read inverter protocol configuration ({interfaceName}) at {DateTime.Now:HH:mm:ss}", true, "Inverter Protocol");
            _logger?.LogInformation("[ParametersViewModel] ReadInverterProtocolAsync completed successfully");
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] ReadInverterProtocolAsync timed out");
            SetStatusMessage("Inverter protocol read timed out. Please check BMS connection.", true, "Inverter Protocol");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] ReadInverterProtocolAsync failed");
            SetStatusMessage("Inverter protocol read failed: " + ex.Message, true, "Inverter Protocol");
        }
    }

    private async void WriteInverterProtocolAsync()
    {
        try
        {
            _logger?.LogInformation("[ParametersViewModel] WriteInverterProtocolAsync started");
            SetStatusMessage("Writing inverter protocol configuration...");

            // Always use CAN interface (InterfaceSelection = 0)
            InterfaceSelection = 0;

            // Build the inverter protocol config from UI properties
            var protocolConfig = new BMS.Desktop.Core.Parsing.Models.InverterProtocolConfig
            {
                InterfaceSelection = InterfaceSelection,
                CanProtocolId = CanProtocolMap.TryGetValue(SelectedCanProtocol, out var canProtId) ? canProtId : (byte)0x01,
                CanProtocolVersion = VersionMap.TryGetValue(SelectedCanVersion, out var canVer) ? canVer : (byte)0x01,
                Rs485ProtocolId = Rs485ProtocolMap.TryGetValue(SelectedRs485Protocol, out var rs485ProtId) ? rs485ProtId : (byte)0x01,
                Rs485ProtocolVersion = VersionMap.TryGetValue(SelectedRs485Version, out var rs485Ver) ? rs485Ver : (byte)0x01
            };

            // The `as` cast yields null for any other response type; null then passes the check
            // below and counts as success.
            var firmwareStatus = await _bmsClient.WriteInverterProtocolAsync(1, protocolConfig) as Core.Parsing.Models.FirmwareStatusResponse;
            // Only an explicit IsSuccess of false is treated as a rejection.
            if (firmwareStatus is { IsSuccess: false })
            {
                SetStatusMessage($"Inverter protocol write rejected: {firmwareStatus.StatusMessage}", true, "Inverter Protocol");
                return;
            }

            var interfaceName = InterfaceSelection == 0 ? "CAN" : "RS485";
            // InterfaceSelection was set to 0 above, so this reports the CAN protocol name.
            var selectedProtocol = InterfaceSelection == 0 ? SelectedCanProtocol : SelectedRs485Protocol;
            SetStatusMessage($"Successfully wrote inverter protocol configuration ({interfaceName}: {selectedProtocol}) at {DateTime.Now:HH:mm:ss}", true, "Inverter Protocol");
            _logger?.LogInformation("[ParametersViewModel] WriteInverterProtocolAsync completed successfully");
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] WriteInverterProtocolAsync timed out");
            SetStatusMessage("Inverter protocol write timed out. Please check BMS connection.", true, "Inverter Protocol");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] WriteInverterProtocolAsync failed");
            SetStatusMessage("Inverter protocol write failed: " + ex.Message, true, "Inverter Protocol");
        }
    }

    private async void ReadBalanceControlAsync()
    {
        try
        {
            _logger?.LogInformation("[ParametersViewModel] ReadBalanceControlAsync started");
            SetStatusMessage("Reading balance control configuration...");

            var config = await _bmsClient.ReadBalanceControlAsync(1);

            // Update UI properties
            if (Dispatcher.UIThread.CheckAccess())
            {
                BalancingEnabled = config.BalancingEnabled;
            }
            else
            {
                // Marshal to UI thread
                await Dispatcher.UIThread.InvokeAsync(() => 
                {
                    BalancingEnabled = config.BalancingEnabled;
                });
            }

            var status = config.BalancingEnabled ? "Enabled" : "Disabled";
            SetStatusMessage($"Successfully read balance control configuration ({status}) at {DateTime.Now:HH:mm:ss}", true, "Balance Control");
            _logger?.LogInformation("[ParametersViewModel] ReadBalanceControlAsync completed successfully");
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] ReadBalanceControlAsync timed out");
            SetStatusMessage("Balance control read timed out. Please check BMS connection.", true, "Balance Control");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] ReadBalanceControlAsync failed");
            SetStatusMessage("Balance control read failed: " + ex.Message, true, "Balance Control");
        }
    }

    private async void WriteBalanceControlAsync()
    {
        try
        {
            _logger?.LogInformation("[ParametersViewModel] WriteBalanceControlAsync started");
            SetStatusMessage("Writing balance control configuration...");

            // Sends the current checkbox state; the same `as` cast rule applies, so only an
            // explicit IsSuccess of false blocks the success message.
            var firmwareStatus = await _bmsClient.WriteBalanceControlAsync(1, BalancingEnabled) as Core.Parsing.Models.FirmwareStatusResponse;
            if (firmwareStatus is { IsSuccess: false })
            {
                SetStatusMessage($"Balance control write rejected: {firmwareStatus.StatusMessage}", true, "Balance Control");
                return;
            }

            var status = BalancingEnabled ? "Enabled" : "Disabled";
            SetStatusMessage($"Successfully wrote balance control configuration ({status}) at {DateTime.Now:HH:mm:ss}", true, "Balance Control");
            _logger?.LogInformation("[ParametersViewModel] WriteBalanceControlAsync completed successfully");
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "[ParametersViewModel] WriteBalanceControlAsync timed out");
            SetStatusMessage("Balance control write timed out. Please check BMS connection.", true, "Balance Control");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ParametersViewModel] WriteBalanceControlAsync failed");
            SetStatusMessage("Balance control write failed: " + ex.Message, true, "Balance Control");
        }
    }

    /// <summary>
    /// Shows the auto-calculation dialog with a fixed item list. Each new value is the cell default
    /// times 23: 3550 × 23 = 81650, 3000 × 23 = 69000 and 2800 × 23 = 64400.
    /// </summary>
    public async void TestShowAutoCalculateDialog()
    {
        // Create mock data for testing
        var mockCalculatedItems = new List<CalculatedParameterItem>
        {
            new() { Index = 16, Name = "Pack Voltage Over Voltage Alarm", PreviousValue = "56800", NewValue = "81650" },
            new() { Index = 17, Name = "Pack Voltage Over Voltage Alarm Recovery", PreviousValue = "56000", NewValue = "80500" },
            new() { Index = 18, Name = "Pack Voltage Under Voltage Alarm", PreviousValue = "48000", NewValue = "69000" },
            new() { Index = 19, Name = "Pack Voltage Under Voltage Alarm Recovery", PreviousValue = "49600", NewValue = "71300" },
            new() { Index = 49, Name = "Pack Over Voltage Protection", PreviousValue = "58400", NewValue = "83950" },
            new() { Index = 51, Name = "Pack Over Voltage Recovery", PreviousValue = "56800", NewValue = "81650" },
            new() { Index = 52, Name = "Pack Under Voltage Protection", PreviousValue = "44800", NewValue = "64400" },
            new() { Index = 54, Name = "Pack Under Voltage Recovery", PreviousValue = "48000", NewValue = "69000" }
        };

        // Create dialog
        var dialog = new AutoCalculatedParametersDialog();

        // Create ViewModel with test callback
        var dialogViewModel = new AutoCalculatedParametersDialogViewModel(
            23, // Battery cell number for testing
            mockCalculatedItems,
            async () =>
            {
                // Simulate async write operation
                await Task.Delay(1500);
                // Content refresh on UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The callback waits 1.5 s, signals success on the UI thread and returns true,
                    // without any transport call or parameter change.
                    dialog.OnWriteSuccess();
                });
                return true;
            });

        dialog.DataContext = dialogViewModel;

        // Show dialog
        var parentWindow = _topLevel as Window;
        if (parentWindow != null)
        {
            await dialog.ShowDialog(parentWindow);
            
            // Follows the same flow as ShowAutoCalculateDialogAsync: the power reset dialog
            // appears only when the dialog reports a successful write.
            if (dialog.WriteSuccessful)
            {
                var resetDialog = new PowerResetDialog();
                await resetDialog.ShowDialog(parentWindow);
            }

            SetStatusMessage("Test dialog closed.");
        }
        else
        {
            SetStatusMessage("Cannot show dialog: TopLevel is not a Window");
        }
    }
}
