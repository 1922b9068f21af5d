/*
 * Turns two feeds into state the dashboard can bind to. ApplySnapshot applies each
 * TelemetryService snapshot in full: it overwrites the scalar values, refills the alert lists and
 * rebuilds the cell and temperature lists, and a null snapshot clears everything. PBS snapshots
 * are posted to the UI thread and always stored, but they are drawn only while IsPbsMode is true;
 * drawing brings the view options in line with the packs present and rebuilds PbsInfoItems for the
 * selected option. Derived properties such as Power, ShouldDisplayAlerts and
 * HasBalancingTemperatures have no setters, so their change notifications are raised by hand after
 * the values they read change.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can.Pbs.Models;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// Dashboard tab: shows TelemetryService's latest snapshot (UART, CAN and CAN UDS all deliver
/// there) and, in PBS mode, PbsTelemetryService's system snapshot.
/// </summary>
public class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Hex colour strings stored in PbsInfoItem and TemperatureSensorInfo rows.
    /// </summary>
    private const string NormalColor = "#1F2937";
    private const string LabelGray = "#6B7280";
    private const string CellLabelColor = "#2563EB";
    private const string WarningColor = "#D97706";
    private const string ErrorColor = "#DC2626";

    /// <summary>Sensor names of the 9-sensor layout of hardware 3.0 and later (as RealtimeViewModel).</summary>
    private static readonly string[] NineSensorLabels =
        { "Balancing", "NTC_LPF", "Cell 1", "Cell 2", "Cell 3", "Cell 4", "Pre-discharge", "Shunt", "MOSFET" };

    /// <summary>
    /// A single static option whose null NodeId marks the aggregate view; it is never removed, and
    /// the code compares options to it by reference.
    /// </summary>
    private static readonly PbsViewOption SystemPbsView = new() { Name = "System" };

    private readonly TelemetryService _telemetryService;
    private readonly BmsCommunicationConfig _config;
    private readonly ConnectionContext _connectionContext;
    private readonly PbsTelemetryService _pbsTelemetryService;
    private readonly ILogger<DashboardViewModel> _logger;

    private bool _isPbsMode;
    private PbsViewOption? _selectedPbsView;
    private string _pbsStatusText = "Waiting for PBS data...";
    /// <summary>
    /// Kept even outside PBS mode, so a later selection change or mode switch can rebuild the rows
    /// from it.
    /// </summary>
    private PbsSystemSnapshot? _pbsSnapshot;
    private bool _hasReceivedData;
    private int _socPercent;
    private int _sohPercent;
    private double _current;
    /// <summary>
    /// This field has no property; ApplySnapshot writes it directly and then raises VoltageDisplay
    /// and Power itself.
    /// </summary>
    private double _voltage;
    private bool _muxTemperaturesPending;
    private bool _isNineSensorTemperatureLayout;
    private bool _isElevenSensorTemperatureLayout;

    public DashboardViewModel(
        TelemetryService telemetryService,
        BmsCommunicationConfig config,
        ConnectionContext connectionContext,
        PbsTelemetryService pbsTelemetryService,
        ILogger<DashboardViewModel> logger)
    {
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));
        _pbsTelemetryService = pbsTelemetryService ?? throw new ArgumentNullException(nameof(pbsTelemetryService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The System option is added first, so it always leads the list.
        PbsViewOptions.Add(SystemPbsView);
        _selectedPbsView = SystemPbsView;

        // SnapshotUpdated is raised on the UI thread; the PBS event comes from a timer thread.
        _telemetryService.SnapshotUpdated += (_, snapshot) => ApplySnapshot(snapshot);
        _pbsTelemetryService.OnSnapshotUpdated += snapshot => Dispatcher.UIThread.Post(() => ApplyPbsSnapshot(snapshot));

        // Picks up a snapshot that arrived before this view model existed; a null one gives the
        // cleared state.
        ApplySnapshot(_telemetryService.LatestSnapshot);
    }

    #region PBS

    public bool IsPbsMode
    {
        get => _isPbsMode;
        set
        {
            // Switching PBS mode on draws the latest snapshot at once; switching it off leaves
            // PbsInfoItems as they were.
            if (SetProperty(ref _isPbsMode, value) && value)
                ApplyPbsSnapshot(_pbsTelemetryService.GetSnapshot());
        }
    }

    /// <summary>"System" (the aggregate) and one entry per pack seen on the bus.</summary>
    public ObservableCollection<PbsViewOption> PbsViewOptions { get; } = new();

    public PbsViewOption? SelectedPbsView
    {
        get => _selectedPbsView;
        set
        {
            // Rebuilds from the stored _pbsSnapshot; no new data is needed.
            if (SetProperty(ref _selectedPbsView, value))
                RebuildPbsInfoItems();
        }
    }

    public string PbsStatusText
    {
        get => _pbsStatusText;
        set => SetProperty(ref _pbsStatusText, value);
    }

    /// <summary>Label/value rows of the selected PBS view.</summary>
    public ObservableCollection<PbsInfoItem> PbsInfoItems { get; } = new();

    #endregion

    #region Pack values

    public bool HasReceivedData
    {
        get => _hasReceivedData;
        set
        {
            // The alert and banner flags all include HasReceivedData, so they are re-raised
            // whenever it changes.
            if (SetProperty(ref _hasReceivedData, value))
            {
                OnPropertyChanged(nameof(ConnectionStatusMessage));
                RaiseAlertFlags();
            }
        }
    }

    public int SocPercent
    {
        get => _socPercent;
        set => SetProperty(ref _socPercent, value);
    }

    public int SohPercent
    {
        get => _sohPercent;
        set => SetProperty(ref _sohPercent, value);
    }

    /// <summary>Pack current in A; positive while charging.</summary>
    public double Current
    {
        get => _current;
        set
        {
            // Power, SimpleChargingStatus and CurrentWithState all read _current, so each is
            // re-raised when it changes.
            if (SetProperty(ref _current, value))
            {
                OnPropertyChanged(nameof(Power));
                OnPropertyChanged(nameof(SimpleChargingStatus));
                OnPropertyChanged(nameof(CurrentWithState));
            }
        }
    }

    public string VoltageDisplay => HasReceivedData ? $"{_voltage:F2} V" : "--";

    /// <summary>Pack power in W.</summary>
    public double Power => _voltage * _current;

    /// <summary>
    /// Only an exact 0 counts as Idle; 0.01 A reads as Charging and -0.01 A as Discharging.
    /// </summary>
    public string SimpleChargingStatus => _current > 0 ? "Charging" : _current < 0 ? "Discharging" : "Idle";

    /// <summary>The current together with its direction, e.g. "-12.34 A · Discharging".</summary>
    public object CurrentWithState => $"{_current:F2} A · {SimpleChargingStatus}";

    /// <summary>
    /// Shows which link type is awaited until the first snapshot arrives, and is blank afterwards.
    /// </summary>
    public string ConnectionStatusMessage => HasReceivedData
        ? string.Empty
        : $"Waiting for data ({_connectionContext.CurrentConnectionType})...";

    #endregion

    #region Alerts

    public ObservableCollection<string> ActiveErrors { get; } = new();
    public ObservableCollection<string> ActiveSystemErrors { get; } = new();
    public ObservableCollection<string> ActiveProtections { get; } = new();
    public ObservableCollection<string> ActiveWarnings { get; } = new();
    public ObservableCollection<string> ActiveInfo { get; } = new();
    public ObservableCollection<string> ActivePermanentFaults { get; } = new();
    public ObservableCollection<string> ActiveAutoProtections { get; } = new();

    public bool HasPermanentFaults => ActivePermanentFaults.Count > 0;
    public bool HasAutoProtections => ActiveAutoProtections.Count > 0;
    public bool HasActivePfFlags => HasPermanentFaults || HasAutoProtections;

    /// <summary>
    /// Counts five alert lists together with the permanent-fault and auto-protection flags; for
    /// example, one warning and nothing else is enough to show alerts.
    /// </summary>
    public bool ShouldDisplayAlerts => HasReceivedData &&
        (ActiveErrors.Count + ActiveSystemErrors.Count + ActiveProtections.Count + ActiveWarnings.Count + ActiveInfo.Count > 0
         || HasActivePfFlags);

    /// <summary>
    /// While data is present exactly one of the alert area and the healthy banner is shown; without
    /// data neither is shown.
    /// </summary>
    public bool ShowHealthyStatusBanner => HasReceivedData && !ShouldDisplayAlerts;

    #endregion

    #region Cells and temperatures

    /// <summary>Every cell: Item "Cell N", Value its voltage, IsBalancing while it is balanced.</summary>
    public ObservableCollection<BalancingCellInfo> BalancingCells { get; } = new();

    public ObservableCollection<TemperatureSensorInfo> TemperatureSensors { get; } = new();

    /// <summary>PCB (balancing board) temperatures.</summary>
    public ObservableCollection<TemperatureSensorInfo> BalancingTemperatureSensors { get; } = new();

    /// <summary>
    /// Computed from the count, so ApplySnapshot raises it again after refilling the PCB list.
    /// </summary>
    public bool HasBalancingTemperatures => BalancingTemperatureSensors.Count > 0;

    public bool MuxTemperaturesPending
    {
        get => _muxTemperaturesPending;
        set => SetProperty(ref _muxTemperaturesPending, value);
    }

    public bool IsNineSensorTemperatureLayout
    {
        get => _isNineSensorTemperatureLayout;
        set
        {
            if (SetProperty(ref _isNineSensorTemperatureLayout, value))
                OnPropertyChanged(nameof(ShowGroupedTemperatureLayout));
        }
    }

    public bool IsElevenSensorTemperatureLayout
    {
        get => _isElevenSensorTemperatureLayout;
        set
        {
            if (SetProperty(ref _isElevenSensorTemperatureLayout, value))
                OnPropertyChanged(nameof(ShowGroupedTemperatureLayout));
        }
    }

    public bool ShowGroupedTemperatureLayout => IsNineSensorTemperatureLayout || IsElevenSensorTemperatureLayout;

    #endregion

    /// <summary>
    /// A null snapshot (after disconnect) clears the dashboard.
    /// </summary>
    private void ApplySnapshot(DashboardSnapshotResponse? snapshot)
    {
        // Logged only when data actually goes away, so repeated null snapshots are not logged
        // again.
        if (snapshot == null && HasReceivedData)
            _logger.LogInformation("Dashboard cleared");
        _voltage = snapshot?.PackVoltageV ?? 0;
        // Its setter raises the alert flags while the lists still hold old entries; the call after
        // the Fill steps raises them again with the new counts.
        HasReceivedData = snapshot != null;
        SocPercent = snapshot?.Soc ?? 0;
        SohPercent = snapshot?.Soh ?? 0;
        Current = snapshot?.CurrentA ?? 0;
        MuxTemperaturesPending = snapshot?.MuxTemperaturesPending ?? false;
        OnPropertyChanged(nameof(VoltageDisplay));
        // Current's setter raises Power only when the current changes, so a change in voltage
        // alone needs this call.
        OnPropertyChanged(nameof(Power));

        // Each list is emptied and refilled; a null list from the snapshot leaves it empty.
        Fill(ActiveErrors, snapshot?.ActiveErrors);
        Fill(ActiveSystemErrors, snapshot?.ActiveSystemErrors);
        Fill(ActiveProtections, snapshot?.ActiveProtections);
        Fill(ActiveWarnings, snapshot?.ActiveWarnings);
        Fill(ActiveInfo, snapshot?.ActiveInfo);
        Fill(ActivePermanentFaults, snapshot?.ActivePermanentFaults);
        Fill(ActiveAutoProtections, snapshot?.ActiveAutoProtections);
        RaiseAlertFlags();

        // Rebuilt on every snapshot, so the number of rows always matches the latest snapshot.
        BalancingCells.Clear();
        TemperatureSensors.Clear();
        BalancingTemperatureSensors.Clear();
        if (snapshot == null)
        {
            IsNineSensorTemperatureLayout = IsElevenSensorTemperatureLayout = false;
            OnPropertyChanged(nameof(HasBalancingTemperatures));
            return;
        }

        // i is zero-based, while the snapshot's balancing numbers are 1-based: i = 0 becomes "Cell
        // 1", matches balancing number 1, and shows 3312 mV as "3.312 V"; a cell that is not
        // considered shows "—".
        for (var i = 0; i < snapshot.CellVoltages.Length; i++)
        {
            BalancingCells.Add(new BalancingCellInfo
            {
                Item = $"Cell {i + 1}",
                Value = CellVoltageConsideredHelper.IsConsidered(i, snapshot.CellVoltageConsidered)
                    ? $"{snapshot.CellVoltages[i] / 1000.0:F3} V"
                    : "—",
                IsBalancing = snapshot.BalancingCells.Contains(i + 1)
            });
        }

        var temperatures = snapshot.Temperatures;
        // The nine-sensor layout needs both exactly nine readings and hardware 3.0 or later; the
        // eleven-sensor layout depends on the count alone.
        IsNineSensorTemperatureLayout = temperatures.Length == 9 && _config.IsHardwareVersionAtLeast(3, 0);
        IsElevenSensorTemperatureLayout = temperatures.Length == 11;
        for (var i = 0; i < temperatures.Length; i++)
        {
            // Indices 2 to 5 are "Cell 1" to "Cell 4" in NineSensorLabels, and these get the cell
            // label colour; a reading of 2534 is stored as 25.34 °C.
            var isCell = IsNineSensorTemperatureLayout && i is >= 2 and <= 5;
            TemperatureSensors.Add(new TemperatureSensorInfo
            {
                SensorLabel = IsNineSensorTemperatureLayout ? NineSensorLabels[i] : $"T{i + 1}",
                LabelColor = isCell ? CellLabelColor : LabelGray,
                TemperatureC = temperatures[i] / 100.0
            });
        }

        for (var i = 0; i < snapshot.PcbTemperatures.Length; i++)
        {
            // A PCB sensor is skipped only when its flag exists and is false; sensors beyond the
            // flag array are kept. Labels use the original index, so "PCB 3" keeps its number even
            // when PCB 2 is skipped.
            if (i < snapshot.PcbTempConsidered.Length && !snapshot.PcbTempConsidered[i])
                continue;
            BalancingTemperatureSensors.Add(new TemperatureSensorInfo
            {
                SensorLabel = $"PCB {i + 1}",
                LabelColor = LabelGray,
                TemperatureC = snapshot.PcbTemperatures[i] / 100.0
            });
        }
        OnPropertyChanged(nameof(HasBalancingTemperatures));
    }

    private void RaiseAlertFlags()
    {
        OnPropertyChanged(nameof(HasPermanentFaults));
        OnPropertyChanged(nameof(HasAutoProtections));
        OnPropertyChanged(nameof(HasActivePfFlags));
        OnPropertyChanged(nameof(ShouldDisplayAlerts));
        OnPropertyChanged(nameof(ShowHealthyStatusBanner));
    }

    private static void Fill(ObservableCollection<string> target, IEnumerable<string>? values)
    {
        target.Clear();
        foreach (var value in values ?? Enumerable.Empty<string>())
            target.Add(value);
    }

    /// <summary>
    /// Keeps the view options in step with the packs seen and, in PBS mode, redraws the rows.
    /// </summary>
    private void ApplyPbsSnapshot(PbsSystemSnapshot snapshot)
    {
        // Stored before the mode check, so the data is ready when PBS mode is switched on.
        _pbsSnapshot = snapshot;
        if (!IsPbsMode)
            return;

        var names = snapshot.Packs.Select(p => PackViewName(p.NodeId)).ToList();
        // Copied to a list before any removal so PbsViewOptions is not changed while it is being
        // enumerated; the System option is never removed.
        foreach (var stale in PbsViewOptions.Where(o => o != SystemPbsView && !names.Contains(o.Name)).ToList())
            PbsViewOptions.Remove(stale);
        // The filter is evaluated lazily while options are added, so a NodeId that appears twice
        // in one snapshot gets one option. Packs already listed keep their existing option object,
        // which keeps a selected pack selected.
        foreach (var pack in snapshot.Packs.Where(p => PbsViewOptions.All(o => o.Name != PackViewName(p.NodeId))))
            PbsViewOptions.Add(new PbsViewOption { Name = PackViewName(pack.NodeId), NodeId = pack.NodeId });
        // If the selected pack has left the bus, selection falls back to System; the setter then
        // rebuilds the rows.
        if (SelectedPbsView == null || !PbsViewOptions.Contains(SelectedPbsView))
            SelectedPbsView = SystemPbsView;

        PbsStatusText = snapshot.Packs.Count == 0
            ? "Waiting for PBS data..."
            : $"{snapshot.Packs.Count} pack(s) · {snapshot.FramesProcessed} frames";
        RebuildPbsInfoItems();
    }

    private static string PackViewName(byte nodeId) => $"Pack {nodeId}";

    private void RebuildPbsInfoItems()
    {
        PbsInfoItems.Clear();
        if (_pbsSnapshot == null || SelectedPbsView == null)
            return;

        // A NodeId marks a pack view and null marks System; a pack missing from the snapshot, or a
        // missing aggregate, leaves the rows empty.
        if (SelectedPbsView.NodeId is { } nodeId)
        {
            var pack = _pbsSnapshot.Packs.FirstOrDefault(p => p.NodeId == nodeId);
            if (pack != null)
                AddPackItems(pack);
        }
        else if (_pbsSnapshot.Aggregate is { } aggregate)
        {
            AddAggregateItems(aggregate);
        }
    }

    /// <summary>
    /// Each section is added only when its value is present, so missing parts of the aggregate
    /// simply produce fewer rows.
    /// </summary>
    private void AddAggregateItems(Core.Can.Pbs.State.PbsAggregateSnapshot aggregate)
    {
        if (aggregate.Status?.Value is { } status)
        {
            // Shown in the warning colour when the detected and expected pack counts differ.
            AddPbs("Packs detected", $"{status.DetectedBatteryCount}/{status.ExpectedBatteryCount}",
                status.PackCountMismatch ? WarningColor : NormalColor);
            AddPbs("System ready", YesNo(status.SystemReady));
            AddPbs("System SOC", $"{status.SystemSocPercent:F1} %");
            AddPbs("System SOH", $"{status.SystemSohPercent} %");
        }
        if (aggregate.OperationInfo?.Value is { } info)
        {
            AddPbs("Voltage", $"{info.VoltageV:F1} V");
            AddPbs("Current", $"{info.CurrentA:F1} A");
            AddPbs("Available capacity", $"{info.AvailableCapacityAh:F1} Ah");
        }
        if (aggregate.Limits?.Value is { } limits)
        {
            AddPbs("Max charge current", $"{limits.MaxChargeCurrentA:F1} A");
            AddPbs("Max discharge current", $"{limits.MaxDischargeCurrentA:F1} A");
        }
        if (aggregate.CellVoltageSummary?.Value is { } cells)
        {
            AddPbs("Max cell", $"{cells.MaxCellMv} mV (pack {cells.MaxNodeId}, cell {cells.MaxCellNumber})");
            AddPbs("Min cell", $"{cells.MinCellMv} mV (pack {cells.MinNodeId}, cell {cells.MinCellNumber})");
        }
        if (aggregate.CellTempSummary?.Value is { } temps)
        {
            AddPbs("Max temperature", $"{temps.MaxTempC:F1} °C (pack {temps.MaxNodeId})");
            AddPbs("Min temperature", $"{temps.MinTempC:F1} °C (pack {temps.MinNodeId})");
        }
        if (aggregate.Faults?.Value is { } faults)
        {
            // Counts above zero are shown in the error or warning colour.
            AddPbs("Packs with errors", faults.ErrorActivePackCount.ToString(), faults.ErrorActivePackCount > 0 ? ErrorColor : NormalColor);
            AddPbs("Packs with warnings", faults.WarningActivePackCount.ToString(), faults.WarningActivePackCount > 0 ? WarningColor : NormalColor);
        }
    }

    private void AddPackItems(PbsPackSnapshot pack)
    {
        if (pack.SerialNumber is { } serial)
            AddPbs("Serial number", serial.ToString());
        if (pack.EventStatus?.Value is { } status)
        {
            // State and mode are shown as their numeric byte values, not as names.
            AddPbs("BMS state", ((byte)status.State).ToString());
            AddPbs("Operating mode", ((byte)status.Mode).ToString());
            AddPbs("Charge permit", YesNo(status.ChargePermit));
            AddPbs("Discharge permit", YesNo(status.DischargePermit));
            AddPbs("Contactors K1/K2/K3", $"{OpenOrClosed(status.K1Closed)}/{OpenOrClosed(status.K2Closed)}/{OpenOrClosed(status.K3Closed)}");
            AddPbs("Precharge", OpenOrClosed(status.PrechargeClosed));
        }
        if (pack.OperationInfo?.Value is { } info)
        {
            AddPbs("Voltage", $"{info.PackVoltageV:F1} V");
            AddPbs("Current", $"{info.PackCurrentA:F1} A");
            AddPbs("SOC", $"{info.SocPercent:F1} %");
            AddPbs("SOH", $"{info.SohPercent} %");
        }
        if (pack.OperationLimits?.Value is { } limits)
        {
            AddPbs("Available capacity", $"{limits.AvailableCapacityAh:F1} Ah");
            AddPbs("Max charge current", $"{limits.MaxChargeCurrentA:F1} A");
            AddPbs("Max discharge current", $"{limits.MaxDischargeCurrentA:F1} A");
            AddPbs("Cycle count", limits.CycleCount.ToString());
        }
        if (pack.CellVoltageSummary?.Value is { } cells)
        {
            AddPbs("Max cell", $"{cells.MaxCellMv} mV (cell {cells.MaxCellNumber})");
            AddPbs("Min cell", $"{cells.MinCellMv} mV (cell {cells.MinCellNumber})");
            AddPbs("Cell delta", $"{cells.DeltaMv} mV");
        }
        if (pack.CellTemperatureSummary?.Value is { } temps)
        {
            AddPbs("Max temperature", $"{temps.MaxTempC:F1} °C (sensor {temps.MaxSensorNumber})");
            AddPbs("Min temperature", $"{temps.MinTempC:F1} °C (sensor {temps.MinSensorNumber})");
            AddPbs("Temperature delta", $"{temps.DeltaTempC:F1} °C");
        }
        if (pack.Faults?.Value is { } faults)
        {
            // The array index is cast to PbsFault to name each fault, so States must follow the
            // order of that enum. Normal entries are left out, Error uses the error colour, and
            // every other state uses the warning colour.
            for (var i = 0; i < faults.States.Length; i++)
            {
                if (faults.States[i] != PbsFaultState.Normal)
                    AddPbs(((PbsFault)i).ToString(), faults.States[i].ToString(),
                        faults.States[i] == PbsFaultState.Error ? ErrorColor : WarningColor);
            }
        }
    }

    /// <summary>
    /// Rows take the normal colour unless a caller passes another one.
    /// </summary>
    private void AddPbs(string label, string value, string color = NormalColor)
        => PbsInfoItems.Add(new PbsInfoItem { Label = label, Value = value, ValueColor = color });

    private static string YesNo(bool value) => value ? "Yes" : "No";

    private static string OpenOrClosed(bool closed) => closed ? "Closed" : "Open";

    public class BalancingCellInfo
    {
        public string Item { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public bool IsBalancing { get; set; }
    }

    /// <summary>
    /// ApplySnapshot sets only the label colour, so ValueColor stays at its default;
    /// TemperatureDisplay rounds to one decimal, showing 25.34 as "25.3 °C".
    /// </summary>
    public class TemperatureSensorInfo
    {
        public string SensorLabel { get; set; } = string.Empty;
        public string LabelColor { get; set; } = LabelGray;
        public string ValueColor { get; set; } = NormalColor;
        public double TemperatureC { get; set; }
        public string TemperatureDisplay => $"{TemperatureC:F1} °C";
    }
}
