/*
 * Backs a BMS calibration screen. It reads and writes SOC calibration flags, SOC limits, voltage
 * thresholds with current-sensor gain and offset, forced SOC values, board consumption, factory
 * reset and balancing, and runs a wizard that fits a new gain and offset from captured currents.
 * Each device operation follows one path: check the link with IsBmsConnected, set a loading flag
 * and status text, then call UdsCalibrationService when the connection is CAN UDS and that service
 * exists, otherwise BmsClient over UART with the selected pack number. UDS calls run inside
 * WithPausedUdsTelemetryAsync, and each operation reports its errors through its own section's
 * status string. The wizard shares InaGain and InaOffset with the thresholds section: it needs
 * them loaded by a read first and writes its result back through SetThresholdsAsync.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.UI.Models;
using Avalonia.Threading;
using BMS.Desktop.Core.Calibration;
using BMS.Desktop.Core.Parsing.Models;

namespace BMS.Desktop.UI.ViewModels
{
    /// <summary>
    /// State and commands for the calibration screen, grouped into sections that each own a status
    /// string and a loading flag, plus the calibration sequence wizard.
    /// </summary>
    public class CalibrationViewModel : ViewModelBase
    {
        private readonly BmsClient _bmsClient;
        /// <summary>
        /// UART link. Its IsConnected decides whether the device counts as connected for every
        /// connection type except CAN UDS, and the board consumption calls check it as well.
        /// </summary>
        private readonly ISerialService _serialService;
        /// <summary>
        /// Source of live snapshots for the wizard. The handler is attached when the wizard starts
        /// and detached by ClearCalibration.
        /// </summary>
        private readonly TelemetryService _telemetryService;
        /// <summary>
        /// Optional. Every read and write that has a UDS branch checks it for null, so a CAN UDS
        /// connection without this service falls through to the UART branch.
        /// </summary>
        private readonly UdsCalibrationService? _udsCalibrationService;
        /// <summary>
        /// Optional. It decides whether a CAN UDS link counts as connected, through IsRunning, and
        /// it is paused around UDS requests. When it is null, CAN UDS never counts as connected.
        /// </summary>
        private readonly CanUdsTelemetryService? _canUdsTelemetry;
        /// <summary>
        /// Queried on every operation rather than cached, so a change of connection type takes
        /// effect on the next command. The constructor falls back to UART when no delegate is
        /// given.
        /// </summary>
        private readonly Func<ConnectionType> _getConnectionType;
        /// <summary>
        /// Board configuration: UsesEvFactoryResetLevels chooses between EV reset levels and
        /// standard reset modes, and BoardType gates the board consumption section.
        /// </summary>
        private readonly BmsCommunicationConfig _config;
        private readonly ILogger<CalibrationViewModel>? _logger;

        /// <summary>
        /// 1-based pack number, 1 to 16 as offered by PackOptions. PackSubIndex sends it as the
        /// sub-index of every UART request.
        /// </summary>
        private int _selectedPackIndex = 1;

        public int SelectedPackIndex
        {
            get => _selectedPackIndex;
            set => SetProperty(ref _selectedPackIndex, value);
        }

        /// <summary>
        /// ComboBox SelectedIndex is 0-based (0 = Pack 1).
        /// </summary>
        public int SelectedPackIndexForComboBox
        {
            // Converts between the list position and the stored pack number: position 0 is pack 1,
            // and setting position 3 stores pack 4. Only SelectedPackIndex raises a change
            // notification here.
            get => _selectedPackIndex - 1;
            set => SelectedPackIndex = value + 1;
        }

        /// <summary>
        /// The int-to-ushort cast keeps every value in the 1 to 16 range that the pack list offers.
        /// </summary>
        private ushort PackSubIndex => (ushort)_selectedPackIndex;

        /// <summary>
        /// Display names only. The selected position becomes a pack number through
        /// SelectedPackIndexForComboBox.
        /// </summary>
        public ObservableCollection<string> PackOptions { get; } = new();

        // Section 5: Force True SOC
        private int _trueAvgSoc = 50;
        /// <summary>
        /// These initial values, 50 and 100, are the same ones ClearDisplayValues restores on
        /// disconnect.
        /// </summary>
        private int _trueMaxSoc = 100;

        /// <summary>
        /// Rebuilt by RefreshResetModeOptions with exactly one entry preselected.
        /// SendFactoryResetAsync sends the first entry whose IsSelected is true.
        /// </summary>
        public ObservableCollection<ResetModeOption> ResetModeOptions { get; } = new();

        // Calibration Sequence Wizard
        public ObservableCollection<CalibrationPoint> CalibrationPoints { get; } = new();
        /// <summary>
        /// Allowed wizard step sizes in amperes. The CurrentRangeStep setter replaces any other
        /// value with 5.
        /// </summary>
        public ObservableCollection<int> CurrentRangeStepOptions { get; } = new() { 1, 2, 3, 5, 10 };

        public CalibrationViewModel(
            BmsClient bmsClient,
            ISerialService serialService,
            BmsCommunicationConfig config,
            TelemetryService telemetryService,
            UdsCalibrationService? udsCalibrationService = null,
            Func<ConnectionType>? getConnectionType = null,
            CanUdsTelemetryService? canUdsTelemetry = null,
            ILogger<CalibrationViewModel>? logger = null)
        {
            // Required dependencies throw at construction. The UDS service, the CAN telemetry
            // service and the logger are optional and are checked for null at each use.
            _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _udsCalibrationService = udsCalibrationService;
            _canUdsTelemetry = canUdsTelemetry;
            _getConnectionType = getConnectionType ?? (() => ConnectionType.Uart);
            _logger = logger;

            // Sixteen fixed entries in pack order, so entry i stands for pack i + 1.
            for (int i = 1; i <= 16; i++)
                PackOptions.Add($"Pack {i}");

            // Filled at construction so the reset list matches the configured board before any
            // connection exists.
            RefreshResetModeOptions();

            // Commands
            GetSocCalibrationCommand = new RelayCommand<object?>(async _ => await GetSocCalibrationAsync());
            SetSocCalibrationCommand = new RelayCommand<object?>(async _ => await SetSocCalibrationAsync());

            GetSocLimitsCommand = new RelayCommand<object?>(async _ => await GetSocLimitsAsync());
            SetSocLimitsCommand = new RelayCommand<object?>(async _ => await SetSocLimitsAsync());

            GetThresholdsCommand = new RelayCommand<object?>(async _ => await GetThresholdsAsync());
            SetThresholdsCommand = new RelayCommand<object?>(async _ => await SetThresholdsAsync());

            ForceTrueSocCommand = new RelayCommand<object?>(async _ => await ForceTrueSocAsync());

            GetBoardConsumptionCommand = new RelayCommand<object?>(async _ => await GetBoardConsumptionAsync());
            SetBoardConsumptionCommand = new RelayCommand<object?>(async _ => await SetBoardConsumptionAsync());

            SendFactoryResetCommand = new RelayCommand<object?>(async _ => await SendFactoryResetAsync());
            // Reads BalanceRunning at execution time, so the bound toggle decides the request:
            // true sends start and false sends stop.
            BalanceSetCommand = new RelayCommand<object?>(async _ => await BalanceStartStopAsync(BalanceRunning));

            StartCalibrationWizardCommand = new RelayCommand<object?>(_ => StartCalibrationWizard());
            CapturePointCommand = new RelayCommand<CalibrationPoint?>(CapturePoint);
            // The can-execute predicates read computed properties. The wizard methods therefore
            // call RaiseCanExecuteChanged themselves whenever captured points or results change.
            CalculateGainOffsetCommand = new RelayCommand<object?>(_ => CalculateGainOffset(), _ => CanCalculate);
            ApplyCalibrationCommand = new RelayCommand<object?>(async _ => await ApplyCalibrationAsync(), _ => CanApplyCalibration);
            ClearCalibrationCommand = new RelayCommand<object?>(_ => ClearCalibration());
        }

        /// <summary>
        /// CAN UDS counts as connected only while the CAN telemetry service exists and reports
        /// IsRunning. Every other connection type uses the serial port's state.
        /// </summary>
        private bool IsBmsConnected(ConnectionType connectionType)
        {
            if (connectionType == ConnectionType.CanUds)
                return _canUdsTelemetry?.IsRunning == true;

            return _serialService.IsConnected;
        }

        /// <summary>
        /// On disconnect, every section and the wizard are reset. On connect, the reset options are
        /// rebuilt and board consumption availability is re-announced, because both depend on the
        /// configuration and the current connection type.
        /// </summary>
        public void OnConnectionStateChanged(AppConnectionState state)
        {
            if (!state.IsConnected)
            {
                ClearDisplayValues();
                return;
            }

            RefreshResetModeOptions();
            OnPropertyChanged(nameof(IsBoardConsumptionAvailable));
        }

        /// <summary>
        /// Returns every section to its initial values: SOC limits 0 to 100, forced SOC 0/50/100,
        /// and all thresholds, gain, offset and consumption values zero. Zero gain and offset also
        /// make StartCalibrationWizard refuse to start until thresholds are read again.
        /// </summary>
        private void ClearDisplayValues()
        {
            OcvCalibrationDone = false;
            FullChargeCalibrationDone = false;
            EmptyDischargeCalibDone = false;
            CalibrationComplete = false;
            SocCalibStatus = string.Empty;
            SocCalibIsLoading = false;

            BottomSocLimit = 0;
            TopSocLimit = 100;
            SocLimitsStatus = string.Empty;
            SocLimitsIsLoading = false;

            CellOvervoltage = 0;
            CellUndervoltage = 0;
            AvgVoltageCharge = 0;
            AvgVoltageDischarge = 0;
            DeltaVoltageCharge = 0;
            InaGain = 0;
            InaOffset = 0;
            ThresholdsStatus = string.Empty;
            ThresholdsIsLoading = false;

            TrueAvgSoc = 50;
            TrueMaxSoc = 100;
            TrueMinSoc = 0;
            ForceTrueSocStatus = string.Empty;
            ForceTrueSocIsLoading = false;

            NormalModeConsumptionMa = 0;
            SleepModeConsumptionMa = 0;
            BoardConsumptionStatus = string.Empty;
            BoardConsumptionIsLoading = false;

            FactoryResetStatus = string.Empty;
            FactoryResetIsLoading = false;

            BalanceRunning = false;
            BalanceStartStopStatus = string.Empty;
            BalanceStartStopIsLoading = false;

            // Also detaches the telemetry handler and empties the wizard's points and results.
            ClearCalibration();

            RefreshResetModeOptions();
        }

        /// <summary>
        /// Builds the choice list for the configured board: three EV levels or six standard modes,
        /// with Level1 or RuntimeEnergy preselected. ModeValue holds the enum's byte value, which
        /// is sent to the device unchanged.
        /// </summary>
        private void RefreshResetModeOptions()
        {
            // Clearing first keeps repeated calls, on construction, on connect and on disconnect,
            // from duplicating entries.
            ResetModeOptions.Clear();

            if (_config.UsesEvFactoryResetLevels)
            {
                foreach (var level in new[]
                {
                    EvFactoryResetLevel.Level1,
                    EvFactoryResetLevel.Level2,
                    EvFactoryResetLevel.Full
                })
                {
                    ResetModeOptions.Add(new ResetModeOption
                    {
                        ModeValue = (byte)level,
                        Title = level.GetDisplayName(),
                        Description = level.GetDescription(),
                        IsDangerous = level.IsDangerous(),
                        IsSelected = level == EvFactoryResetLevel.Level1
                    });
                }
            }
            else
            {
                foreach (var mode in new[]
                {
                    ResetMode.RuntimeEnergy,
                    ResetMode.MeasurementCalib,
                    ResetMode.CriticalFlags,
                    ResetMode.Diagnostics,
                    ResetMode.ProductionProvision,
                    ResetMode.AllClear
                })
                {
                    ResetModeOptions.Add(new ResetModeOption
                    {
                        ModeValue = (byte)mode,
                        Title = mode.GetDisplayName(),
                        Description = mode.GetDescription(),
                        IsDangerous = mode.IsDangerous(),
                        IsSelected = mode == ResetMode.RuntimeEnergy
                    });
                }
            }

            // These three properties are computed from the configuration and the connection, so
            // the list rebuild re-announces them.
            OnPropertyChanged(nameof(FactoryResetSectionTitle));
            OnPropertyChanged(nameof(FactoryResetWarningText));
            OnPropertyChanged(nameof(IsFactoryResetAvailable));
        }

        /// <summary>
        /// Reads three sections one after another, so their requests never overlap on the link.
        /// Each method catches its own errors, so a failure in one section does not stop the next.
        /// </summary>
        public async Task ReadAllAsync()
        {
            await GetSocCalibrationAsync();
            await GetSocLimitsAsync();
            await GetThresholdsAsync();
        }

        #region Section 1 — SOC Calibration
        /// <summary>
        /// Last result or error of a SOC calibration read or write, shown to the user.
        /// </summary>
        public string SocCalibStatus { get => _socCalibStatus; set => SetProperty(ref _socCalibStatus, value); }
        private string _socCalibStatus = "";

        // Parsed from bitmask on read; used to build the bitmask on write
        public bool OcvCalibrationDone { get => _ocvCalibrationDone; set => SetProperty(ref _ocvCalibrationDone, value); }
        public bool FullChargeCalibrationDone { get => _fullChargeCalibrationDone; set => SetProperty(ref _fullChargeCalibrationDone, value); }
        public bool EmptyDischargeCalibDone { get => _emptyDischargeCalibDone; set => SetProperty(ref _emptyDischargeCalibDone, value); }
        public bool CalibrationComplete { get => _calibrationComplete; set => SetProperty(ref _calibrationComplete, value); }

        private bool _ocvCalibrationDone;
        private bool _fullChargeCalibrationDone;
        private bool _emptyDischargeCalibDone;
        private bool _calibrationComplete;


        /// <summary>
        /// True while a SOC calibration request is running. The finally block resets it on every
        /// path, including early returns inside the try.
        /// </summary>
        public bool SocCalibIsLoading { get => _socCalibIsLoading; set => SetProperty(ref _socCalibIsLoading, value); }
        private bool _socCalibIsLoading;

        public ICommand GetSocCalibrationCommand { get; }
        public ICommand SetSocCalibrationCommand { get; }
        #endregion

        #region Section 2 — SOC Limits
        /// <summary>
        /// Clamped to 0 to 100 on every set, so 120 is stored as 100 and the byte cast in
        /// SetSocLimitsAsync keeps the value.
        /// </summary>
        public int BottomSocLimit
        {
            get => _bottomSocLimit;
            set => base.SetProperty(ref _bottomSocLimit, Math.Max(0, Math.Min(100, value)));
        }
        /// <summary>
        /// Same 0 to 100 clamp as the bottom limit. The order between the two limits is only
        /// checked when writing.
        /// </summary>
        public int TopSocLimit
        {
            get => _topSocLimit;
            set => base.SetProperty(ref _topSocLimit, Math.Max(0, Math.Min(100, value)));
        }

        public string SocLimitsStatus { get => _socLimitsStatus; set => SetProperty(ref _socLimitsStatus, value); }
        private int _bottomSocLimit;
        /// <summary>
        /// Starts at 100, the same value ClearDisplayValues restores.
        /// </summary>
        private int _topSocLimit = 100;
        private string _socLimitsStatus = "";

        public bool SocLimitsIsLoading { get => _socLimitsIsLoading; set => SetProperty(ref _socLimitsIsLoading, value); }
        private bool _socLimitsIsLoading;

        public ICommand GetSocLimitsCommand { get; }
        public ICommand SetSocLimitsCommand { get; }
        #endregion

        #region Section 3 — Calibration Thresholds
        /// <summary>
        /// Millivolt values as received from the device. They are sent back as ushort on write.
        /// </summary>
        public int CellOvervoltage { get => _cellOvervoltage; set => SetProperty(ref _cellOvervoltage, value); }
        public int CellUndervoltage { get => _cellUndervoltage; set => SetProperty(ref _cellUndervoltage, value); }
        public int AvgVoltageCharge { get => _avgVoltageCharge; set => SetProperty(ref _avgVoltageCharge, value); }
        public int AvgVoltageDischarge { get => _avgVoltageDischarge; set => SetProperty(ref _avgVoltageDischarge, value); }
        /// <summary>
        /// Clamped to 0 to 255 because it is written as a single byte: 300 is stored as 255.
        /// </summary>
        public int DeltaVoltageCharge
        {
            get => _deltaVoltageCharge;
            set => base.SetProperty(ref _deltaVoltageCharge, Math.Max(0, Math.Min(255, value)));
        }
        /// <summary>
        /// Gain and offset are rounded to six decimals on read and sent as float on write. A pair
        /// of zeros is the value the wizard treats as not yet read.
        /// </summary>
        public double InaGain { get => _inaGain; set => SetProperty(ref _inaGain, value); }
        public double InaOffset { get => _inaOffset; set => SetProperty(ref _inaOffset, value); }

        public string ThresholdsStatus { get => _thresholdsStatus; set => SetProperty(ref _thresholdsStatus, value); }
        private int _cellOvervoltage;
        private int _cellUndervoltage;
        private int _avgVoltageCharge;
        private int _avgVoltageDischarge;
        private int _deltaVoltageCharge;
        private double _inaGain;
        private double _inaOffset;
        private string _thresholdsStatus = "";

        /// <summary>
        /// True while a threshold request is running. ApplyCalibrationAsync also drives this flag
        /// through GetThresholdsAsync and SetThresholdsAsync.
        /// </summary>
        public bool ThresholdsIsLoading { get => _thresholdsIsLoading; set => SetProperty(ref _thresholdsIsLoading, value); }
        private bool _thresholdsIsLoading;

        public ICommand GetThresholdsCommand { get; }
        public ICommand SetThresholdsCommand { get; }
        #endregion

        #region Section 5 — Force True SOC
        /// <summary>
        /// The three forced SOC values are each clamped to 0 to 100. Their ordering is checked in
        /// ForceTrueSocAsync.
        /// </summary>
        public int TrueAvgSoc
        {
            get => _trueAvgSoc;
            set => base.SetProperty(ref _trueAvgSoc, Math.Max(0, Math.Min(100, value)));
        }
        public int TrueMaxSoc
        {
            get => _trueMaxSoc;
            set => base.SetProperty(ref _trueMaxSoc, Math.Max(0, Math.Min(100, value)));
        }
        public int TrueMinSoc
        {
            get => _trueMinSoc;
            set => base.SetProperty(ref _trueMinSoc, Math.Max(0, Math.Min(100, value)));
        }

        public string ForceTrueSocStatus { get => _forceTrueSocStatus; set => SetProperty(ref _forceTrueSocStatus, value); }
        private string _forceTrueSocStatus = "";
        private int _trueMinSoc;

        public bool ForceTrueSocIsLoading { get => _forceTrueSocIsLoading; set => SetProperty(ref _forceTrueSocIsLoading, value); }
        private bool _forceTrueSocIsLoading;

        public ICommand ForceTrueSocCommand { get; }
        #endregion

        #region Section 6 — Board Consumption

        /// <summary>
        /// Clamped to 0 to 65535 so the ushort cast in SetBoardConsumptionAsync keeps the value:
        /// 70000 becomes 65535.
        /// </summary>
        public int NormalModeConsumptionMa
        {
            get => _normalModeConsumptionMa;
            set => SetProperty(ref _normalModeConsumptionMa, Math.Clamp(value, 0, 65535));
        }
        public int SleepModeConsumptionMa
        {
            get => _sleepModeConsumptionMa;
            set => SetProperty(ref _sleepModeConsumptionMa, Math.Clamp(value, 0, 65535));
        }

        public string BoardConsumptionStatus { get => _boardConsumptionStatus; set => SetProperty(ref _boardConsumptionStatus, value); }
        private int _normalModeConsumptionMa;
        private int _sleepModeConsumptionMa;
        private string _boardConsumptionStatus = "";

        public bool BoardConsumptionIsLoading { get => _boardConsumptionIsLoading; set => SetProperty(ref _boardConsumptionIsLoading, value); }
        private bool _boardConsumptionIsLoading;

        public ICommand GetBoardConsumptionCommand { get; }
        public ICommand SetBoardConsumptionCommand { get; }

        /// <summary>Board consumption is only available over UART on STANDARD boards.</summary>
        public bool IsBoardConsumptionAvailable =>
            _config.BoardType == BoardType.Standard &&
            _getConnectionType() == ConnectionType.Uart;
        #endregion

        #region Factory Reset / Clear Data

        public string FactoryResetStatus { get => _factoryResetStatus; set => SetProperty(ref _factoryResetStatus, value); }
        public bool FactoryResetIsLoading { get => _factoryResetIsLoading; set => SetProperty(ref _factoryResetIsLoading, value); }

        private string _factoryResetStatus = "";
        private bool _factoryResetIsLoading;

        public ICommand SendFactoryResetCommand { get; }

        /// <summary>
        /// EV boards need only a live link of either kind; standard boards also need UART. Because
        /// it is computed, RefreshResetModeOptions raises its change notification.
        /// </summary>
        public bool IsFactoryResetAvailable
        {
            get
            {
                var connectionType = _getConnectionType();

                // Standard boards support factory reset over UART only.
                if (!_config.UsesEvFactoryResetLevels)
                    return connectionType == ConnectionType.Uart && IsBmsConnected(connectionType);
                // EV boards: CAN UDS or UART, as long as IsBmsConnected reports a link.
                return IsBmsConnected(connectionType);
            }
        }

        public string FactoryResetSectionTitle =>
            _config.UsesEvFactoryResetLevels ? "Reset Level" : "Reset Mode";

        /// <summary>
        /// The warning text follows the configured reset scheme and is re-announced whenever the
        /// option list is rebuilt.
        /// </summary>
        public string FactoryResetWarningText =>
            _config.UsesEvFactoryResetLevels
                ? "This operation is irreversible for the selected scope. Each level is progressive — higher levels include all lower-level actions. Available over both UART (command 0x58) and CAN UDS (DID 0x408A). The BMS will reset immediately after receiving the command. Ensure the device is not in active use before proceeding. Full reset clears UUID, provisioning info, and production data and requires re-provisioning."
                : "This operation is irreversible for the selected scope. Each mode clears a discrete data group (non-cumulative). Available over UART only (command 0x58) — not yet supported over CAN UDS. The BMS will reset immediately after receiving the command. Ensure the device is not in active use before proceeding. Production/Provision and All Clear modes are particularly destructive and require re-provisioning. To restore parameter defaults, use the Parameters tab (separate command 0x30).";
        #endregion

        #region Section 7 — Start/Stop Balance

        /// <summary>
        /// Toggle state bound to the view. BalanceSetCommand reads it to choose start or stop, and
        /// the device response never changes it.
        /// </summary>
        public bool BalanceRunning { get => _balanceRunning; set => SetProperty(ref _balanceRunning, value); }
        public string BalanceStartStopStatus { get => _balanceStartStopStatus; set => SetProperty(ref _balanceStartStopStatus, value); }
        public bool BalanceStartStopIsLoading { get => _balanceStartStopIsLoading; set => SetProperty(ref _balanceStartStopIsLoading, value); }

        private bool _balanceRunning;
        private string _balanceStartStopStatus = "";
        private bool _balanceStartStopIsLoading;

        public ICommand BalanceSetCommand { get; }

        #endregion

        #region Read Operations

        /// <summary>
        /// Reads the one-byte calibration bitmask and splits bits 0 to 3 into the four flags. On
        /// the UART path, a non-success status leaves the flags as they were.
        /// </summary>
        private async Task GetSocCalibrationAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                SocCalibStatus = "Not connected — please connect to BMS first";
                return;
            }

            try
            {
                SocCalibIsLoading = true;
                SocCalibStatus = "Reading SOC calibration...";

                byte bitmask;

                if (connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation("[CalibrationViewModel] Reading SOC calibration via UDS");
                    // Runs the UDS read with CAN telemetry paused.
                    bitmask = await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.ReadSocCalibrationStatusAsync());
                }
                else
                {
                    _logger?.LogInformation("[CalibrationViewModel] Reading SOC calibration via UART");
                    var response = await _bmsClient.GetSocCalibrationAsync(PackSubIndex);

                    // Returning here still runs the finally block, which clears the loading flag.
                    if (!response.IsSuccess)
                    {
                        SocCalibStatus = $"Device reported error (status 0x{response.Status:X2})";
                        return;
                    }

                    bitmask = response.CalibrationBitmask;
                }

                // Example: 0x0B sets OCV, full charge and complete, and leaves empty discharge
                // false. Bits above 0x08 are ignored.
                OcvCalibrationDone = (bitmask & 0x01) != 0;
                FullChargeCalibrationDone = (bitmask & 0x02) != 0;
                EmptyDischargeCalibDone = (bitmask & 0x04) != 0;
                CalibrationComplete = (bitmask & 0x08) != 0;

                SocCalibStatus = $"Read OK — bitmask: 0x{bitmask:X2}";
            }
            catch (TimeoutException)
            {
                // Timeouts get a fixed message and are not logged. Every other exception shows its
                // message and is logged.
                SocCalibStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                SocCalibStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] GetSocCalibration failed");
            }
            finally
            {
                SocCalibIsLoading = false;
            }
        }

        private async Task GetSocLimitsAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                SocLimitsStatus = "Not connected — please connect to BMS first";
                return;
            }

            try
            {
                SocLimitsIsLoading = true;
                SocLimitsStatus = "Reading SOC limits...";

                if (connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation("[CalibrationViewModel] Reading SOC limits via UDS");
                    var (bottom, top) = await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.ReadSocLimitsAsync());
                    // UDS returns fractional percentages. Math.Round uses banker's rounding by
                    // default, so 20.5 becomes 20 and 21.5 becomes 22, and the setters then clamp
                    // to 0 to 100.
                    BottomSocLimit = (int)Math.Round(bottom);
                    TopSocLimit = (int)Math.Round(top);
                }
                else
                {
                    _logger?.LogInformation("[CalibrationViewModel] Reading SOC limits via UART");
                    // UART values arrive as whole numbers and go through the same 0 to 100 clamp.
                    var response = await _bmsClient.GetSocLimitsAsync(PackSubIndex);
                    BottomSocLimit = response.BottomSocLimit;
                    TopSocLimit = response.TopSocLimit;
                }

                // The status shows the values after clamping, not the raw response.
                SocLimitsStatus = $"Read OK — Bottom: {BottomSocLimit}%, Top: {TopSocLimit}%";
            }
            catch (TimeoutException)
            {
                SocLimitsStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                SocLimitsStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] GetSocLimits failed");
            }
            finally
            {
                SocLimitsIsLoading = false;
            }
        }

        /// <summary>
        /// Fills all seven threshold fields from one request. Both paths round gain and offset the
        /// same way.
        /// </summary>
        private async Task GetThresholdsAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                ThresholdsStatus = "Not connected — please connect to BMS first";
                return;
            }

            try
            {
                ThresholdsIsLoading = true;
                ThresholdsStatus = "Reading calibration thresholds...";

                if (connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation("[CalibrationViewModel] Reading calibration thresholds via UDS");
                    var thresholds = await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.ReadSocCalibThresholdsAsync());
                    CellOvervoltage = thresholds.CellOvervoltage_mV;
                    CellUndervoltage = thresholds.CellUndervoltage_mV;
                    AvgVoltageCharge = thresholds.AvgCellVoltageCharge_mV;
                    AvgVoltageDischarge = thresholds.AvgCellVoltageDischarge_mV;
                    DeltaVoltageCharge = thresholds.DeltaVoltageCharge_mV;
                    // Rounding to six decimals trims float precision noise, for example
                    // 1.0199999809 becomes 1.02.
                    InaGain = Math.Round(thresholds.InaGain, 6);
                    InaOffset = Math.Round(thresholds.InaOffset, 6);
                    ThresholdsStatus = "Read OK";
                }
                else
                {
                    _logger?.LogInformation("[CalibrationViewModel] Reading calibration thresholds via UART");
                    var response = await _bmsClient.GetCalibrationThresholdsAsync(PackSubIndex);
                    CellOvervoltage = response.CellOvervoltageThreshold;
                    CellUndervoltage = response.CellUndervoltageThreshold;
                    AvgVoltageCharge = response.AvgCellVoltageCharge;
                    AvgVoltageDischarge = response.AvgCellVoltageDischarge;
                    DeltaVoltageCharge = response.DeltaVoltageCharge;
                    InaGain = Math.Round(response.InaGain, 6);
                    InaOffset = Math.Round(response.InaOffset, 6);
                    // The UART status includes the pack number reported in the response.
                    ThresholdsStatus = $"Read OK — Pack {response.PackNumber}";
                }
            }
            catch (TimeoutException)
            {
                ThresholdsStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                ThresholdsStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] GetThresholds failed");
            }
            finally
            {
                ThresholdsIsLoading = false;
            }
        }

        #endregion

        #region Write Operations

        /// <summary>
        /// Rebuilds the bitmask from the four flags and writes it. Any bits above 0x08 that were
        /// read earlier are written back as zero.
        /// </summary>
        private async Task SetSocCalibrationAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                SocCalibStatus = "Not connected — please connect to BMS first";
                return;
            }

            try
            {
                SocCalibIsLoading = true;

                // Construct bitmask from toggle states
                byte bitmask = 0x00;
                // Example: OCV and complete set with the other two clear gives 0x01 | 0x08 = 0x09.
                if (OcvCalibrationDone) bitmask |= 0x01;
                if (FullChargeCalibrationDone) bitmask |= 0x02;
                if (EmptyDischargeCalibDone) bitmask |= 0x04;
                if (CalibrationComplete) bitmask |= 0x08;

                SocCalibStatus = $"Writing SOC calibration bitmask 0x{bitmask:X2}...";

                if (connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing SOC calibration via UDS");
                    await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.WriteSocCalibrationStatusAsync(bitmask));
                    // The UDS path gives no status to check, so reaching this line means the call
                    // returned without throwing.
                    SocCalibStatus = $"Write OK (bitmask: 0x{bitmask:X2})";
                }
                else
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing SOC calibration via UART");
                    var response = await _bmsClient.SetSocCalibrationAsync(PackSubIndex, bitmask);
                    SocCalibStatus = response.IsSuccess
                        ? $"Write OK (bitmask: 0x{bitmask:X2})"
                        : $"Write failed — device status 0x{response.Status:X2}";
                }
            }
            catch (TimeoutException)
            {
                SocCalibStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                SocCalibStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] SetSocCalibration failed");
            }
            finally
            {
                SocCalibIsLoading = false;
            }
        }

        private async Task SetSocLimitsAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                SocLimitsStatus = "Not connected — please connect to BMS first";
                return;
            }

            // Equal limits are rejected too: 50/50 fails and 49/50 passes. The check runs before
            // the loading flag is set, so nothing is sent.
            if (BottomSocLimit >= TopSocLimit)
            {
                SocLimitsStatus = "Validation error: Bottom SOC must be less than Top SOC";
                return;
            }

            try
            {
                SocLimitsIsLoading = true;
                SocLimitsStatus = $"Writing SOC limits (Bottom: {BottomSocLimit}%, Top: {TopSocLimit}%)...";

                if (connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing SOC limits via UDS");
                    await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.WriteSocLimitsAsync(BottomSocLimit, TopSocLimit));
                    SocLimitsStatus = $"Write OK — Bottom: {BottomSocLimit}%, Top: {TopSocLimit}%";
                }
                else
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing SOC limits via UART");
                    // The byte casts keep the values because the setters clamp both limits to 0 to
                    // 100.
                    var response = await _bmsClient.SetSocLimitsAsync(PackSubIndex, (byte)BottomSocLimit, (byte)TopSocLimit);
                    SocLimitsStatus = response.IsSuccess
                        ? $"Write OK — Bottom: {BottomSocLimit}%, Top: {TopSocLimit}%"
                        : $"Write failed — device status 0x{response.Status:X2}";
                }
            }
            catch (TimeoutException)
            {
                SocLimitsStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                SocLimitsStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] SetSocLimits failed");
            }
            finally
            {
                SocLimitsIsLoading = false;
            }
        }

        private async Task SetThresholdsAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                ThresholdsStatus = "Not connected — please connect to BMS first";
                return;
            }

            try
            {
                ThresholdsIsLoading = true;
                ThresholdsStatus = "Writing calibration thresholds...";

                if (connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing calibration thresholds via UDS");
                    // Every field is sent, so values the user did not edit are written back as
                    // currently shown. Gain and offset narrow from double to float.
                    var thresholds = new UdsCalibrationService.SocCalibThresholds
                    {
                        CellOvervoltage_mV = (ushort)CellOvervoltage,
                        CellUndervoltage_mV = (ushort)CellUndervoltage,
                        AvgCellVoltageCharge_mV = (ushort)AvgVoltageCharge,
                        AvgCellVoltageDischarge_mV = (ushort)AvgVoltageDischarge,
                        DeltaVoltageCharge_mV = (byte)DeltaVoltageCharge,
                        InaGain = (float)InaGain,
                        InaOffset = (float)InaOffset
                    };
                    await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.WriteSocCalibThresholdsAsync(thresholds));
                    ThresholdsStatus = "Write OK";
                }
                else
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing calibration thresholds via UART");
                    // The UART request carries the same fields and casts as the UDS structure,
                    // plus the pack sub-index.
                    var response = await _bmsClient.SetCalibrationThresholdsAsync(
                        PackSubIndex,
                        (ushort)CellOvervoltage,
                        (ushort)CellUndervoltage,
                        (ushort)AvgVoltageCharge,
                        (ushort)AvgVoltageDischarge,
                        (byte)DeltaVoltageCharge,
                        (float)InaGain,
                        (float)InaOffset);
                    ThresholdsStatus = response.IsSuccess ? "Write OK" : $"Write failed — device status 0x{response.Status:X2}";
                }
            }
            catch (TimeoutException)
            {
                ThresholdsStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                ThresholdsStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] SetThresholds failed");
            }
            finally
            {
                ThresholdsIsLoading = false;
            }
        }

        private async Task ForceTrueSocAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                ForceTrueSocStatus = "Not connected — please connect to BMS first";
                return;
            }

            // Min 10, Avg 50, Max 100 passes; Min 60 with Avg 50 fails. The setters have already
            // clamped each value to 0 to 100, so the byte casts below keep them.
            if (TrueMinSoc > TrueAvgSoc || TrueAvgSoc > TrueMaxSoc)
            {
                ForceTrueSocStatus = "Validation error: values must satisfy Min ≤ Avg ≤ Max (each 0–100)";
                return;
            }

            try
            {
                ForceTrueSocIsLoading = true;
                ForceTrueSocStatus = $"Sending Force True SOC (Avg {TrueAvgSoc}%, Max {TrueMaxSoc}%, Min {TrueMinSoc}%)...";

                if (connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing Force True SOC via UDS");
                    await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.WriteForceTrueSocAsync(
                            (byte)TrueAvgSoc,
                            (byte)TrueMaxSoc,
                            (byte)TrueMinSoc));
                    ForceTrueSocStatus = $"Write OK — Avg {TrueAvgSoc}%, Max {TrueMaxSoc}%, Min {TrueMinSoc}%";
                }
                else
                {
                    _logger?.LogInformation("[CalibrationViewModel] Writing Force True SOC via UART");
                    var response = await _bmsClient.ForceTrueSocAsync(
                        PackSubIndex,
                        (byte)TrueAvgSoc,
                        (byte)TrueMaxSoc,
                        (byte)TrueMinSoc);
                    ForceTrueSocStatus = response.IsSuccess
                        ? $"Write OK — Avg {TrueAvgSoc}%, Max {TrueMaxSoc}%, Min {TrueMinSoc}%"
                        : $"Write failed — device status 0x{response.Status:X2}";
                }
            }
            catch (TimeoutException)
            {
                ForceTrueSocStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                ForceTrueSocStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] ForceTrueSoc failed");
            }
            finally
            {
                ForceTrueSocIsLoading = false;
            }
        }

        private async Task GetBoardConsumptionAsync()
        {
            // IsBoardConsumptionAvailable checks only board type and connection type, so the
            // serial port's own state is checked as well.
            if (!IsBoardConsumptionAvailable || !_serialService.IsConnected)
            {
                BoardConsumptionStatus = "Board consumption is available over UART on standard boards only";
                return;
            }

            try
            {
                BoardConsumptionIsLoading = true;
                BoardConsumptionStatus = "Reading board consumption...";

                var response = await _bmsClient.GetBoardConsumptionAsync(PackSubIndex);
                // The response values pass through the setters' 0 to 65535 clamp.
                NormalModeConsumptionMa = response.NormalModeConsumptionMa;
                SleepModeConsumptionMa = response.SleepModeConsumptionMa;
                BoardConsumptionStatus = "Board consumption loaded";
            }
            catch (Exception ex)
            {
                BoardConsumptionStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] GetBoardConsumption failed");
            }
            finally
            {
                BoardConsumptionIsLoading = false;
            }
        }

        private async Task SetBoardConsumptionAsync()
        {
            if (!IsBoardConsumptionAvailable || !_serialService.IsConnected)
            {
                BoardConsumptionStatus = "Board consumption is available over UART on standard boards only";
                return;
            }

            try
            {
                BoardConsumptionIsLoading = true;
                BoardConsumptionStatus = "Saving board consumption...";

                // The ushort casts keep the values because the setters clamp to 0 to 65535.
                var response = await _bmsClient.SetBoardConsumptionAsync(
                    PackSubIndex,
                    (ushort)NormalModeConsumptionMa,
                    (ushort)SleepModeConsumptionMa);
                BoardConsumptionStatus = response.IsSuccess
                    ? "Board consumption saved"
                    : $"Write failed — device status 0x{response.Status:X2}";
            }
            catch (Exception ex)
            {
                BoardConsumptionStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] SetBoardConsumption failed");
            }
            finally
            {
                BoardConsumptionIsLoading = false;
            }
        }

        /// <summary>
        /// Sends the selected reset level or mode, choosing the transport from the board scheme and
        /// the connection type.
        /// </summary>
        private async Task SendFactoryResetAsync()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                FactoryResetStatus = "Not connected — please connect to BMS first";
                return;
            }

            // Standard board + CAN UDS: must use UART
            if (!_config.UsesEvFactoryResetLevels && connectionType == ConnectionType.CanUds)
            {
                FactoryResetStatus = "Factory reset is not available over CAN UDS for this board — connect via UART";
                return;
            }

            // Ignores a second request while one is running. This check comes after the connection
            // checks, which may still update the status.
            if (FactoryResetIsLoading)
                return;

            // The first option with IsSelected wins. If none is selected, the method stops here
            // with a prompt that matches the board scheme.
            var selectedOption = ResetModeOptions.FirstOrDefault(o => o.IsSelected);
            if (selectedOption == null)
            {
                FactoryResetStatus = _config.UsesEvFactoryResetLevels
                    ? "Please select a reset level"
                    : "Please select a reset mode";
                return;
            }

            try
            {
                FactoryResetIsLoading = true;
                var modeValue = selectedOption.ModeValue;
                FactoryResetStatus = $"Sending {selectedOption.Title} (0x{modeValue:X2})...";

                // UDS is used only for an EV board on CAN UDS with the service present. Every
                // other case reaching this point goes to UART, including EV boards on CAN UDS
                // without the service.
                if (_config.UsesEvFactoryResetLevels && connectionType == ConnectionType.CanUds && _udsCalibrationService != null)
                {
                    _logger?.LogInformation(
                        "[CalibrationViewModel] Using UDS for factory reset (EV board, mask: 0x{Mask:X2})",
                        modeValue);
                    await WithPausedUdsTelemetryAsync(() =>
                        _udsCalibrationService.WriteFactoryResetAsync(modeValue));
                }
                else
                {
                    _logger?.LogInformation(
                        "[CalibrationViewModel] Using UART for factory reset (board: {BoardType}, mode: 0x{Mode:X2})",
                        _config.BoardType,
                        modeValue);
                    // No result is read from this call, so the status below reports only that the
                    // command was sent.
                    await _bmsClient.SendFactoryResetFireAndForgetAsync(PackSubIndex, modeValue);
                }

                FactoryResetStatus = $"{selectedOption.Title} command sent (0x{modeValue:X2}). Device may be restarting.";
            }
            catch (Exception ex)
            {
                FactoryResetStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] Factory reset failed");
            }
            finally
            {
                FactoryResetIsLoading = false;
            }
        }

        /// <summary>
        /// start true requests start and false requests stop. The status word is computed up front
        /// for the messages and the log.
        /// </summary>
        private async Task BalanceStartStopAsync(bool start)
        {
            var status = start ? "Started" : "Stopped";
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                BalanceStartStopStatus = "Not connected — please connect to BMS first";
                return;
            }

            // CAN UDS is refused even when the UDS service exists, because this method's only
            // balance call is the UART client's.
            if (connectionType == ConnectionType.CanUds)
            {
                BalanceStartStopStatus = "Balance start/stop is not available over CAN UDS — connect via UART";
                return;
            }

            try
            {
                BalanceStartStopIsLoading = true;
                BalanceStartStopStatus = $"Setting balance state ({status})...";
                _logger?.LogInformation("[CalibrationViewModel] Setting balance state to {Status} via UART", status);
                var response = await _bmsClient.BalanceStartStopAsync(PackSubIndex, start);
                BalanceStartStopStatus = response.IsSuccess
                    ? $"Balance {status} successfully"
                    : $"Balance set failed — device status 0x{response.Status:X2}";
            }
            catch (TimeoutException)
            {
                BalanceStartStopStatus = "Timeout — check BMS connection";
            }
            catch (Exception ex)
            {
                BalanceStartStopStatus = $"Error: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] BalanceStartStop({Status}) failed", status);
            }
            finally
            {
                BalanceStartStopIsLoading = false;
            }
        }

        #endregion

        /// <summary>
        /// Pauses CAN UDS telemetry around a value-returning operation. Resume sits in a finally
        /// block, so an exception or timeout still restarts telemetry. Without a telemetry service,
        /// the operation runs directly.
        /// </summary>
        private async Task<T> WithPausedUdsTelemetryAsync<T>(Func<Task<T>> operation)
        {
            if (_canUdsTelemetry == null)
                return await operation();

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
        /// Same pause and resume pattern as the generic overload, for operations that return no
        /// value.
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

        #region Calibration Sequence Wizard

        private bool _isCalibrationWizardActive;
        /// <summary>
        /// Either "Discharge" or "Combined". IsDischargeMode and IsCombinedMode are bool views over
        /// this string.
        /// </summary>
        private string _calibrationMode = "Discharge";
        private double _currentRangeStartA;
        /// <summary>
        /// The default wizard range is 0 to 50 A with a 5 A step.
        /// </summary>
        private double _currentRangeEndA = 50.0;
        private int _currentRangeStep = 5;
        private double _liveCurrentA;
        private double? _calculatedGain;
        private double? _calculatedOffset;
        private string _calibrationWizardStatus = "";
        /// <summary>
        /// Gain and offset in effect when the wizard started. CapturePoint uses them to remove the
        /// current calibration from live readings, and the gain is never zero because
        /// StartCalibrationWizard substitutes 1.0.
        /// </summary>
        private double _baselineGainForBackCalc = 1.0;
        private double _baselineOffsetForBackCalc = 0.0;

        public bool IsCalibrationWizardActive
        {
            get => _isCalibrationWizardActive;
            set => SetProperty(ref _isCalibrationWizardActive, value);
        }

        public string CalibrationMode
        {
            get => _calibrationMode;
            set
            {
                // Only a real change re-announces the two bool views, so both radio buttons stay
                // in step.
                if (SetProperty(ref _calibrationMode, value))
                {
                    OnPropertyChanged(nameof(IsDischargeMode));
                    OnPropertyChanged(nameof(IsCombinedMode));
                }
            }
        }

        public double CurrentRangeStartA
        {
            get => _currentRangeStartA;
            // Negative values become 0. The rule that end must exceed start is checked only when
            // the wizard starts.
            set => SetProperty(ref _currentRangeStartA, Math.Max(0, value));
        }

        public double CurrentRangeEndA
        {
            get => _currentRangeEndA;
            set => SetProperty(ref _currentRangeEndA, Math.Max(0, value));
        }

        public int CurrentRangeStep
        {
            get => _currentRangeStep;
            // Any value outside CurrentRangeStepOptions is stored as 5, for example 4 becomes 5.
            set => SetProperty(ref _currentRangeStep, CurrentRangeStepOptions.Contains(value) ? value : 5);
        }

        public bool IsDischargeMode
        {
            get => CalibrationMode == "Discharge";
            // Setting false does nothing. The other option's true assignment moves the mode, which
            // is how two radio buttons share one string.
            set
            {
                if (value)
                    CalibrationMode = "Discharge";
            }
        }

        public bool IsCombinedMode
        {
            get => CalibrationMode == "Combined";
            set
            {
                if (value)
                    CalibrationMode = "Combined";
            }
        }

        /// <summary>
        /// Latest snapshot current in amperes, updated on the UI thread. CapturePoint reads it when
        /// the user captures a point.
        /// </summary>
        public double LiveCurrentA
        {
            get => _liveCurrentA;
            set => SetProperty(ref _liveCurrentA, value);
        }

        public double? CalculatedGain
        {
            get => _calculatedGain;
            set
            {
                // CanApplyCalibration depends on both results, so it is re-announced whenever
                // either one changes.
                if (SetProperty(ref _calculatedGain, value))
                    OnPropertyChanged(nameof(CanApplyCalibration));
            }
        }

        public double? CalculatedOffset
        {
            get => _calculatedOffset;
            set
            {
                if (SetProperty(ref _calculatedOffset, value))
                    OnPropertyChanged(nameof(CanApplyCalibration));
            }
        }

        public string CalibrationWizardStatus
        {
            get => _calibrationWizardStatus;
            set => SetProperty(ref _calibrationWizardStatus, value);
        }

        public ICommand StartCalibrationWizardCommand { get; }
        public ICommand CapturePointCommand { get; }
        public ICommand CalculateGainOffsetCommand { get; }
        public ICommand ApplyCalibrationCommand { get; }
        public ICommand ClearCalibrationCommand { get; }

        /// <summary>
        /// Requires at least two captured points, the same minimum CalculateGainOffset accepts.
        /// </summary>
        public bool CanCalculate => CalibrationPoints.Count(p => p.IsCaptured) >= 2;
        public bool CanApplyCalibration => CalculatedGain.HasValue && CalculatedOffset.HasValue;

        /// <summary>
        /// Checks the link, the loaded calibration and the range, then snapshots the current gain
        /// and offset, attaches the telemetry handler and creates one pending point per generated
        /// reference current.
        /// </summary>
        private void StartCalibrationWizard()
        {
            var connectionType = _getConnectionType();
            if (!IsBmsConnected(connectionType))
            {
                CalibrationWizardStatus = "Not connected — please connect to BMS first";
                return;
            }

            // Both values zero is the state ClearDisplayValues sets, so the wizard stays closed
            // until Section 3 has been read.
            if (InaGain == 0 && InaOffset == 0)
            {
                CalibrationWizardStatus = "Please click Read in Section 3 first to load current gain/offset";
                return;
            }

            // Equal ends are rejected too: 10 to 10 fails.
            if (CurrentRangeEndA <= CurrentRangeStartA)
            {
                CalibrationWizardStatus = "End must be greater than start";
                return;
            }

            // A gain of 0 with a nonzero offset passes the check above, so the gain falls back to
            // 1.0 to keep the division in CapturePoint defined.
            _baselineGainForBackCalc = InaGain != 0 ? InaGain : 1.0;
            _baselineOffsetForBackCalc = InaOffset;

            // Removing the handler before adding it leaves exactly one subscription when the
            // wizard is started again.
            _telemetryService.SnapshotUpdated -= OnTelemetrySnapshot;
            _telemetryService.SnapshotUpdated += OnTelemetrySnapshot;

            IReadOnlyList<double> points;
            try
            {
                // The generator is chosen by mode. Any exception it throws becomes the status text
                // and leaves the previous points in place.
                points = CalibrationMode == "Combined"
                    ? CurrentCalibrationRange.GenerateCombinedPoints(
                        CurrentRangeStartA,
                        CurrentRangeEndA,
                        CurrentRangeStep)
                    : CurrentCalibrationRange.GenerateDischargePoints(
                        CurrentRangeStartA,
                        CurrentRangeEndA,
                        CurrentRangeStep);
            }
            catch (Exception ex)
            {
                CalibrationWizardStatus = ex.Message;
                return;
            }

            // A fit needs two points, so smaller sets are refused before the old points are
            // cleared.
            if (points.Count < 2)
            {
                CalibrationWizardStatus = "Range produces fewer than 2 calibration points — adjust start, end, or step";
                return;
            }

            // Old points and results are cleared only after every check has passed.
            CalibrationPoints.Clear();
            CalculatedGain = null;
            CalculatedOffset = null;
            foreach (var current in points)
            {
                CalibrationPoints.Add(new CalibrationPoint(current));
            }

            IsCalibrationWizardActive = true;
            // The range is formatted without decimals, and the step is shown as its whole-ampere
            // option value.
            CalibrationWizardStatus = $"Wizard started with {points.Count} points ({CurrentRangeStartA:F0}–{CurrentRangeEndA:F0} A, step {CurrentRangeStep} A). Apply reference loads and capture readings.";
            OnPropertyChanged(nameof(CanCalculate));
            OnPropertyChanged(nameof(CanApplyCalibration));
            ((RelayCommand<object?>)CalculateGainOffsetCommand).RaiseCanExecuteChanged();
            ((RelayCommand<object?>)ApplyCalibrationCommand).RaiseCanExecuteChanged();
        }

        private void OnTelemetrySnapshot(object? sender, DashboardSnapshotResponse? snapshot)
        {
            // Ignores null snapshots and any event that arrives while the wizard is inactive.
            if (snapshot == null || !IsCalibrationWizardActive)
                return;

            // The snapshot's own scaled current, whatever divisor its parser set. The value is
            // posted to the UI thread because the telemetry event may be raised on another
            // thread.
            var currentA = snapshot.CurrentA;
            Dispatcher.UIThread.Post(() => LiveCurrentA = currentA);
        }

        /// <summary>
        /// Records the live reading against one reference point after removing the baseline
        /// calibration, then discards any earlier result because the set of captured points has
        /// changed.
        /// </summary>
        private void CapturePoint(CalibrationPoint? point)
        {
            if (point == null || !IsCalibrationWizardActive)
                return;

            // Inverse of displayed_mA = raw_mA × gain − offset. Example: live 10 A, offset 20,
            // gain 2 gives (10000 + 20) / 2 = 5010 mA, stored as 5.01 A. With gain 1 and offset 0
            // the reading passes through unchanged.
            var capturedMa = (LiveCurrentA * 1000.0 + _baselineOffsetForBackCalc) / _baselineGainForBackCalc;
            point.CapturedCurrentA = capturedMa / 1000.0;
            point.Status = "Captured";

            // A recapture after a calculation makes the shown gain and offset stale, so they are
            // cleared and must be recalculated before Apply.
            if (CalculatedGain != null && CalculatedOffset != null)
                InvalidateCalculationPreview();

            CalibrationWizardStatus = $"Captured {point.ReferenceDisplay} → {point.CapturedDisplay}";
            OnPropertyChanged(nameof(CanCalculate));
            OnPropertyChanged(nameof(CanApplyCalibration));
            ((RelayCommand<object?>)CalculateGainOffsetCommand).RaiseCanExecuteChanged();
            ((RelayCommand<object?>)ApplyCalibrationCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Fits gain and offset to (reference, captured) pairs built from captured points only.
        /// Pending points are skipped.
        /// </summary>
        private void CalculateGainOffset()
        {
            var captured = CalibrationPoints
                .Where(p => p.IsCaptured)
                .Select(p => (p.ReferenceCurrentA, p.CapturedCurrentA!.Value))
                .ToList();

            if (captured.Count < 2)
            {
                CalibrationWizardStatus = "Need at least 2 captured points";
                return;
            }

            try
            {
                var (gain, offset) = LeastSquaresHelper.ComputeGainOffset(captured);
                // Gain keeps six decimals and offset two, for example 1.0234567 becomes 1.023457
                // and 12.3456 becomes 12.35.
                CalculatedGain = Math.Round(gain, 6);
                CalculatedOffset = Math.Round(offset, 2);

                // Gives each captured point corrected and error values for review before Apply.
                RefreshCalculationPreview();
                CalibrationWizardStatus = $"Calculated from {captured.Count} points — review Corrected and Error columns, then Apply if satisfactory";
                ((RelayCommand<object?>)ApplyCalibrationCommand).RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                CalibrationWizardStatus = $"Calculation failed: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] Gain/offset calculation failed");
            }
        }

        /// <summary>
        /// Writes the computed gain and offset together with freshly read voltage thresholds. The
        /// wizard closes only when the write status is exactly "Write OK".
        /// </summary>
        private async Task ApplyCalibrationAsync()
        {
            if (!CanApplyCalibration) return;

            try
            {
                CalibrationWizardStatus = "Reading thresholds...";
                // The read refreshes the other threshold fields, so the write below sends the
                // device's current voltages along with the new gain and offset.
                await GetThresholdsAsync();

                InaGain = CalculatedGain!.Value;
                InaOffset = CalculatedOffset!.Value;

                CalibrationWizardStatus = "Writing calibration...";
                // SetThresholdsAsync reports failure only through ThresholdsStatus and does not
                // throw, so that status decides; a failed write keeps the captured points.
                await SetThresholdsAsync();
                // Both transport branches of SetThresholdsAsync set exactly this text on success.
                if (ThresholdsStatus != "Write OK")
                {
                    CalibrationWizardStatus = $"Apply failed: {ThresholdsStatus}";
                    return;
                }

                CalibrationWizardStatus = "Applied successfully. Wizard closed.";
                // Keeps the success message visible for two seconds before ClearCalibration
                // empties the status and the point list.
                await Task.Delay(2000);
                ClearCalibration();
            }
            catch (Exception ex)
            {
                CalibrationWizardStatus = $"Apply failed: {ex.Message}";
                _logger?.LogError(ex, "[CalibrationViewModel] Apply calibration failed");
            }
        }

        /// <summary>
        /// Does nothing until both results exist. Only captured points receive a preview.
        /// </summary>
        private void RefreshCalculationPreview()
        {
            if (CalculatedGain == null || CalculatedOffset == null)
                return;

            foreach (var point in CalibrationPoints.Where(p => p.IsCaptured))
            {
                point.ApplyPreview(CalculatedGain.Value, CalculatedOffset.Value);
            }
        }

        /// <summary>
        /// Clears the results and every point's preview, captured or not, and disables Apply until
        /// the next calculation.
        /// </summary>
        private void InvalidateCalculationPreview()
        {
            CalculatedGain = null;
            CalculatedOffset = null;
            foreach (var point in CalibrationPoints)
                point.ClearPreview();

            OnPropertyChanged(nameof(CanApplyCalibration));
            ((RelayCommand<object?>)ApplyCalibrationCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Ends the wizard: detaches the telemetry handler, which does nothing if it is not
        /// attached, drops all points and results, zeroes the live reading and refreshes both
        /// commands' enabled state. The baseline gain and offset are left as they are until the
        /// next start overwrites them.
        /// </summary>
        private void ClearCalibration()
        {
            _telemetryService.SnapshotUpdated -= OnTelemetrySnapshot;
            CalibrationPoints.Clear();
            CalculatedGain = null;
            CalculatedOffset = null;
            LiveCurrentA = 0;
            IsCalibrationWizardActive = false;
            CalibrationWizardStatus = string.Empty;
            OnPropertyChanged(nameof(CanCalculate));
            OnPropertyChanged(nameof(CanApplyCalibration));
            ((RelayCommand<object?>)CalculateGainOffsetCommand).RaiseCanExecuteChanged();
            ((RelayCommand<object?>)ApplyCalibrationCommand).RaiseCanExecuteChanged();
        }

        #endregion
    }
}
