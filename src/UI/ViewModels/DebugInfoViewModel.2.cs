/*
 * Fetches battery-management diagnostics for one of two board layouts, 51 V or EV, and exposes
 * each value as a bindable property or observable row list. The fetch command runs
 * FetchDebugInfoAsync, which picks one source by connection. A CAN-UDS session reads a DID and
 * parses it into a snapshot for OnCanDebugUpdated. Plain CAN waits for snapshots pushed through
 * the telemetry event, and the serial link asks BmsClient for a 51 V or EV response. Every path
 * writes the same backing fields and refills the same collections in place, sharing the helpers
 * for UART/SPI/I2C rows and MCU reset data. The board selector index gates which fetch runs and
 * whether streamed snapshots are applied, and a disconnect resets part of the display through
 * ClearDisplayValues.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Core.Debug;
using BMS.Desktop.Core.Parsing.Models;
using Avalonia.Threading;

namespace BMS.Desktop.UI.ViewModels
{
    /// <summary>
    /// ViewModel for Debug Info tab with dual-board support (51V and EV)
    /// Displays comprehensive diagnostics from both legacy and EV BMS boards
    /// </summary>
    public class DebugInfoViewModel : ViewModelBase
    {
        /// <summary>
        /// Serial-side client whose GetDebugInfoAsync and GetEvDebugInfoAsync return the two board
        /// response layouts; used only on the serial path of FetchDebugInfoAsync.
        /// </summary>
        private readonly BmsClient _bmsClient;
        /// <summary>
        /// Only its IsConnected flag is read here, to decide whether the serial fetch may run when
        /// neither CAN route applies.
        /// </summary>
        private readonly ISerialService _serialService;
        /// <summary>
        /// Supplies the CAN connection flag and the OnDebugUpdated event whose snapshots flow into
        /// OnCanDebugUpdated.
        /// </summary>
        private readonly ICanTelemetryService _canTelemetryService;
        /// <summary>
        /// Optional; when null the CAN-UDS path counts as unavailable even if the connection type
        /// says CanUds.
        /// </summary>
        private readonly UdsClient? _udsClient;
        /// <summary>
        /// Read for CurrentConnectionType, once at construction to preselect the EV board and again
        /// on each fetch to choose the CAN-UDS path.
        /// </summary>
        private readonly ConnectionContext _connectionContext;
        /// <summary>
        /// 0 selects the 51 V layout and 1 the EV layout, matching the order of BoardTypeOptions;
        /// defaults to 0.
        /// </summary>
        private int _selectedBoardTypeIndex;
        /// <summary>
        /// Starts at pack 1, which the combo box sees as item 0 through
        /// SelectedPackIndexForComboBox.
        /// </summary>
        private int _selectedPackIndex = 1; // 1-16, sent as-is as the pack sub-index
        private bool _isLoading;
        private bool _hasData;
        /// <summary>
        /// The same prompt text is restored by ClearDisplayValues after a disconnect.
        /// </summary>
        private string _statusMessage = "Connect to BMS and click 'Fetch Debug Info' to view diagnostics";
        /// <summary>
        /// Set to local time as HH:mm:ss after each successful load or accepted snapshot.
        /// </summary>
        private string _lastRefreshTime = "Not loaded";

        // Common diagnostics
        private byte _numberOfTasks;
        /// <summary>
        /// These collections are cleared and refilled in place, never replaced by the fetch code,
        /// so bound views keep watching the same instance.
        /// </summary>
        private ObservableCollection<TaskDiagnosticItem> _taskDiagnostics = new();
        private byte _numberOfUarts;
        private ObservableCollection<PeripheralCounter> _uartCounters = new();
        private byte _numberOfSpis;
        private ObservableCollection<PeripheralCounter> _spiCounters = new();
        /// <summary>
        /// Set on every path, but its rows go to CanCounters for the 51 V layout and to
        /// EvCanCounters for the EV layout.
        /// </summary>
        private byte _numberOfCans;
        private ObservableCollection<PeripheralCounter> _canCounters = new();
        /// <summary>
        /// EV CAN rows carry a receive-queue failure count beside the failure count; whichever fill
        /// runs clears the other CAN list so only one of the two holds rows.
        /// </summary>
        private ObservableCollection<CanPeripheralCounter> _evCanCounters = new();
        private byte _numberOfI2cs;
        private ObservableCollection<PeripheralCounter> _i2cCounters = new();
        private ushort _inaSpiFailCounter;
        private ushort _inaResetCounter;
        private ushort _rtcFailCounter;
        private ushort _eepromFailCounter;
        private ushort _gyroSensorFailCounter;
        private ushort _humiditySensorFailCounter;
        private ushort _externalFlashFailCounter;
        private ushort _afeFailCounter;
        /// <summary>
        /// Raw byte from the 51 V response; MosfetTop, MosfetBottom and MosfetPrecharge are its
        /// bits 0, 1 and 2.
        /// </summary>
        private byte _mosfetState;
        private bool _mosfetTop;
        private bool _mosfetBottom;
        private bool _mosfetPrecharge;
        private ushort _inaInterruptCounter;
        private ushort _cmuInterruptAlertCounter;
        private ushort _gyroInterruptCounter;
        private ushort _scChgFlagInterruptCounter;
        private ushort _scDschgFlagInterruptCounter;
        private ushort _scPrchgFlagInterruptCounter;
        private ushort _scChgControllerFlagCounter;
        private ushort _scDschgControllerFlagCounter;
        private ushort _ocChgFlagInterruptCounter;
        private ushort _ocDschgFlagInterruptCounter;
        /// <summary>
        /// Holds the raw reset-reason word as eight hex digits rather than a decoded name.
        /// </summary>
        private string _mcuResetReason = "Not loaded";
        private ushort _mcuResetTotalCounter;
        private ushort _mcuPowerOnResetCounter;
        private ushort _mcuExternalPinResetCounter;
        private ushort _mcuWatchdogResetCounter;
        private ushort _mcuMultipleResetCounter;
        private ushort _mcuUndefinedResetCounter;
        /// <summary>
        /// Becomes a UTC date-time string, or a fixed text when the board reports a zero timestamp.
        /// </summary>
        private string _mcuResetTimestamp = "Not loaded";

        // New diagnostics
        private ushort _realCapacity;
        /// <summary>
        /// Dash placeholder until a 51 V load formats the capacity in Ah.
        /// </summary>
        private string _realCapacityDisplay = "—";
        private byte _realAvgSoc;
        private byte _realMaxSoc;
        private byte _realMinSoc;
        private ushort _cmuReinitCounter;
        private byte _telemetryStatus;
        /// <summary>
        /// Text form of _telemetryStatus, built by a switch over the known codes 0, 1 and 2.
        /// </summary>
        private string _telemetryStatusText = "Not loaded";
        private uint _telemetryConnectCounter;
        private uint _telemetryDisconnectCounter;
        private ushort _signalStrength;
        private byte _inaVbusVoltage;
        /// <summary>
        /// Dash until a 51 V load writes the byte followed by " V".
        /// </summary>
        private string _inaVbusVoltageDisplay = "—";
        private byte _ocvSoc;
        private byte _dischargeEnergyOverflowCounter;
        /// <summary>
        /// Bit field; the four SocCalib flags below are its bits 0 to 3.
        /// </summary>
        private byte _socCalibrationStatus;
        private bool _socCalibOcvDone;
        private bool _socCalibFullChargeDone;
        private bool _socCalibEmptyDischargeDone;
        private bool _socCalibComplete;

        // 51V-specific inverter CAN diagnostics
        private bool _hasInverterCanDiagnostics;
        private ushort _inverterCanCommReinitCounter;
        private ushort _inverterTxPassCounter;
        private ushort _inverterRxFailCounter;
        private ushort _inverterRxPassCounter;
        private ushort _inverterRxCrcFailCounter;
        /// <summary>
        /// Uppercase hex of the response's reserved bytes; empty when there are none, which makes
        /// HasReservedBytes false.
        /// </summary>
        private string _reservedBytesHex = string.Empty;

        // EV-specific diagnostics
        private ushort _evIsolationFailCounter;
        private ushort _evCanUdsRequestCounter;
        private ushort _evContactorDriverFailCounter;
        private ushort _evRtcFailCounter;
        private ushort _evEepromFailCounter;
        private ushort _evSbcFailCounter;
        private ushort _evLoadSwitchFailCounter;
        private ushort _evExternalFlashFailCounter;
        private byte _evNumberOfAfes;
        private ObservableCollection<PeripheralCounter> _evAfeCounters = new();
        private ushort _evSixSixFiveFailCounter;
        /// <summary>
        /// EV bit field whose bits 0 to 6 feed the five contactor flags and the cooling and heating
        /// flags.
        /// </summary>
        private byte _evContactorState;
        private bool _evContactorK1;
        private bool _evContactorK2;
        private bool _evContactorK3;
        private bool _evContactorK4;
        private bool _evContactorPrecharge;
        private bool _evCoolingStatus;
        private bool _evHeatingStatus;
        private ushort _evXbbRequestCounter;
        private ushort _evChargerTriggerCounter;
        private ushort _evDischargeTriggerCounter;
        private byte _evNumberOfCmus;
        private ObservableCollection<PeripheralCounter> _evCmuCounters = new();
        private byte _evSocCalibrationStatus;
        private bool _evOcvDone;
        private bool _evFullChargeDone;
        private bool _evEmptyDischargeDone;
        private bool _evCalibrationDone;
        private byte _evTrueSoc;
        private byte _evOcvSoc;
        private ushort _evCmuReinitCounter;
        private ushort _evErrorRetryCounter;
        /// <summary>
        /// These four 32-bit readings are copied through with no conversion in this class.
        /// </summary>
        private uint _evIsolationResistance;
        private uint _evHvSense;
        private uint _evLoadSense;
        private uint _evBatterySense;
        private ushort _evNtcBetaValue;
        private ushort _evShuntValue;
        private byte _evPyroFuseGpioStatus;
        /// <summary>
        /// EV bit field; bits 0 to 2 feed the crash input, service-off and interlocked-loop flags.
        /// </summary>
        private byte _evSystemFunctionStatus;
        private bool _evCrashInput;
        private bool _evServiceOff;
        private bool _evInterlockedLoop;

        /// <summary>
        /// Item order fixes what the index means: position 0 is the 51 V board and position 1 the
        /// EV board.
        /// </summary>
        public ObservableCollection<string> BoardTypeOptions { get; } = new()
        {
            "51 V",
            "EV"
        };

        /// <summary>
        /// Is51Mode and IsEvMode are computed from the index, so their change notices are raised
        /// here, and only when SetProperty reports a real change.
        /// </summary>
        public int SelectedBoardTypeIndex
        {
            get => _selectedBoardTypeIndex;
            set
            {
                if (SetProperty(ref _selectedBoardTypeIndex, value))
                {
                    OnPropertyChanged(nameof(Is51Mode));
                    OnPropertyChanged(nameof(IsEvMode));
                }
            }
        }

        /// <summary>
        /// An index outside 0 and 1, such as -1 from an empty selection, makes both modes false.
        /// </summary>
        public bool Is51Mode => _selectedBoardTypeIndex == 0;
        public bool IsEvMode => _selectedBoardTypeIndex == 1;

        /// <summary>
        /// Filled once by the constructor with "Pack 1" to "Pack 16".
        /// </summary>
        public ObservableCollection<string> PackOptions { get; } = new();
        public int SelectedPackIndex
        {
            get => _selectedPackIndex;
            set => SetProperty(ref _selectedPackIndex, value);
        }

        /// <summary>
        /// Zero-based view for the combo box: item 0 maps to pack 1, so picking item 3 stores 4 and
        /// later sends pack sub-index 4.
        /// </summary>
        public int SelectedPackIndexForComboBox
        {
            get => _selectedPackIndex - 1;
            set => SelectedPackIndex = value + 1;
        }

        /// <summary>
        /// Passed unchanged to both BmsClient requests, so pack 16 goes out as 16.
        /// </summary>
        private ushort PackSubIndex => (ushort)_selectedPackIndex;

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string LastRefreshTime
        {
            get => _lastRefreshTime;
            set => SetProperty(ref _lastRefreshTime, value);
        }

        /// <summary>
        /// True while a fetch awaits the board; every path that sets it true clears it again in a
        /// finally block.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// True only after a fetch or accepted snapshot has filled the properties; failures,
        /// disconnects and the 51 V-over-CAN case set it false.
        /// </summary>
        public bool HasData
        {
            get => _hasData;
            set => SetProperty(ref _hasData, value);
        }

        /// <summary>
        /// The value lives in AppDebugFlags rather than in this object, so the setter raises the
        /// change notice itself instead of going through SetProperty.
        /// </summary>
        public bool SkipUuidCheck
        {
            get => AppDebugFlags.SkipUuidCheck;
            set { AppDebugFlags.SkipUuidCheck = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Same pattern as SkipUuidCheck, stored in AppDebugFlags.
        /// </summary>
        public bool SkipProvisioningCheck
        {
            get => AppDebugFlags.SkipProvisioningCheck;
            set { AppDebugFlags.SkipProvisioningCheck = value; OnPropertyChanged(); }
        }

        // Common diagnostics properties
        public byte NumberOfTasks
        {
            get => _numberOfTasks;
            set => SetProperty(ref _numberOfTasks, value);
        }

        /// <summary>
        /// Rows carry a 1-based TaskNumber; on the streamed path the row count can be lower than
        /// NumberOfTasks when the snapshot's duration array is shorter.
        /// </summary>
        public ObservableCollection<TaskDiagnosticItem> TaskDiagnostics
        {
            get => _taskDiagnostics;
            set => SetProperty(ref _taskDiagnostics, value);
        }

        public byte NumberOfUarts
        {
            get => _numberOfUarts;
            set => SetProperty(ref _numberOfUarts, value);
        }

        public ObservableCollection<PeripheralCounter> UartCounters
        {
            get => _uartCounters;
            set => SetProperty(ref _uartCounters, value);
        }

        public byte NumberOfSpis
        {
            get => _numberOfSpis;
            set => SetProperty(ref _numberOfSpis, value);
        }

        public ObservableCollection<PeripheralCounter> SpiCounters
        {
            get => _spiCounters;
            set => SetProperty(ref _spiCounters, value);
        }

        public byte NumberOfCans
        {
            get => _numberOfCans;
            set => SetProperty(ref _numberOfCans, value);
        }

        public ObservableCollection<PeripheralCounter> CanCounters
        {
            get => _canCounters;
            set => SetProperty(ref _canCounters, value);
        }

        public ObservableCollection<CanPeripheralCounter> EvCanCounters
        {
            get => _evCanCounters;
            set => SetProperty(ref _evCanCounters, value);
        }

        public byte NumberOfI2cs
        {
            get => _numberOfI2cs;
            set => SetProperty(ref _numberOfI2cs, value);
        }

        public ObservableCollection<PeripheralCounter> I2cCounters
        {
            get => _i2cCounters;
            set => SetProperty(ref _i2cCounters, value);
        }

        /// <summary>
        /// Written only by the 51 V fetch; EV responses fill the Ev-prefixed counters instead.
        /// </summary>
        public ushort InaSpiFailCounter
        {
            get => _inaSpiFailCounter;
            set => SetProperty(ref _inaSpiFailCounter, value);
        }

        public ushort InaResetCounter
        {
            get => _inaResetCounter;
            set => SetProperty(ref _inaResetCounter, value);
        }

        public ushort RtcFailCounter
        {
            get => _rtcFailCounter;
            set => SetProperty(ref _rtcFailCounter, value);
        }

        public ushort EepromFailCounter
        {
            get => _eepromFailCounter;
            set => SetProperty(ref _eepromFailCounter, value);
        }

        public ushort GyroSensorFailCounter
        {
            get => _gyroSensorFailCounter;
            set => SetProperty(ref _gyroSensorFailCounter, value);
        }

        public ushort HumiditySensorFailCounter
        {
            get => _humiditySensorFailCounter;
            set => SetProperty(ref _humiditySensorFailCounter, value);
        }

        public ushort ExternalFlashFailCounter
        {
            get => _externalFlashFailCounter;
            set => SetProperty(ref _externalFlashFailCounter, value);
        }

        public ushort AfeFailCounter
        {
            get => _afeFailCounter;
            set => SetProperty(ref _afeFailCounter, value);
        }

        /// <summary>
        /// Keeps the raw byte next to the three decoded flags so both forms can be shown.
        /// </summary>
        public byte MosfetState
        {
            get => _mosfetState;
            set => SetProperty(ref _mosfetState, value);
        }

        public bool MosfetTop
        {
            get => _mosfetTop;
            set => SetProperty(ref _mosfetTop, value);
        }

        public bool MosfetBottom
        {
            get => _mosfetBottom;
            set => SetProperty(ref _mosfetBottom, value);
        }

        public bool MosfetPrecharge
        {
            get => _mosfetPrecharge;
            set => SetProperty(ref _mosfetPrecharge, value);
        }

        public ushort InaInterruptCounter
        {
            get => _inaInterruptCounter;
            set => SetProperty(ref _inaInterruptCounter, value);
        }

        public ushort CmuInterruptAlertCounter
        {
            get => _cmuInterruptAlertCounter;
            set => SetProperty(ref _cmuInterruptAlertCounter, value);
        }

        public ushort GyroInterruptCounter
        {
            get => _gyroInterruptCounter;
            set => SetProperty(ref _gyroInterruptCounter, value);
        }

        public ushort ScChgFlagInterruptCounter
        {
            get => _scChgFlagInterruptCounter;
            set => SetProperty(ref _scChgFlagInterruptCounter, value);
        }

        public ushort ScDschgFlagInterruptCounter
        {
            get => _scDschgFlagInterruptCounter;
            set => SetProperty(ref _scDschgFlagInterruptCounter, value);
        }

        public ushort ScPrchgFlagInterruptCounter
        {
            get => _scPrchgFlagInterruptCounter;
            set => SetProperty(ref _scPrchgFlagInterruptCounter, value);
        }

        public ushort ScChgControllerFlagCounter
        {
            get => _scChgControllerFlagCounter;
            set => SetProperty(ref _scChgControllerFlagCounter, value);
        }

        public ushort ScDschgControllerFlagCounter
        {
            get => _scDschgControllerFlagCounter;
            set => SetProperty(ref _scDschgControllerFlagCounter, value);
        }

        public ushort OcChgFlagInterruptCounter
        {
            get => _ocChgFlagInterruptCounter;
            set => SetProperty(ref _ocChgFlagInterruptCounter, value);
        }

        public ushort OcDschgFlagInterruptCounter
        {
            get => _ocDschgFlagInterruptCounter;
            set => SetProperty(ref _ocDschgFlagInterruptCounter, value);
        }

        /// <summary>
        /// Formatted by PopulateMcuResetDiagnostics, which the 51 V, EV and streamed paths all
        /// share.
        /// </summary>
        public string McuResetReason
        {
            get => _mcuResetReason;
            set => SetProperty(ref _mcuResetReason, value);
        }

        public ushort McuResetTotalCounter
        {
            get => _mcuResetTotalCounter;
            set => SetProperty(ref _mcuResetTotalCounter, value);
        }

        public ushort McuPowerOnResetCounter
        {
            get => _mcuPowerOnResetCounter;
            set => SetProperty(ref _mcuPowerOnResetCounter, value);
        }

        public ushort McuExternalPinResetCounter
        {
            get => _mcuExternalPinResetCounter;
            set => SetProperty(ref _mcuExternalPinResetCounter, value);
        }

        public ushort McuWatchdogResetCounter
        {
            get => _mcuWatchdogResetCounter;
            set => SetProperty(ref _mcuWatchdogResetCounter, value);
        }

        public ushort McuMultipleResetCounter
        {
            get => _mcuMultipleResetCounter;
            set => SetProperty(ref _mcuMultipleResetCounter, value);
        }

        public ushort McuUndefinedResetCounter
        {
            get => _mcuUndefinedResetCounter;
            set => SetProperty(ref _mcuUndefinedResetCounter, value);
        }

        public string McuResetTimestamp
        {
            get => _mcuResetTimestamp;
            set => SetProperty(ref _mcuResetTimestamp, value);
        }

        // New diagnostics properties
        public ushort RealCapacity
        {
            get => _realCapacity;
            set => SetProperty(ref _realCapacity, value);
        }

        /// <summary>
        /// Filled only by the 51 V fetch; ClearDisplayValues resets it to a dash while RealCapacity
        /// keeps its last number.
        /// </summary>
        public string RealCapacityDisplay
        {
            get => _realCapacityDisplay;
            set => SetProperty(ref _realCapacityDisplay, value);
        }

        public byte RealAvgSoc
        {
            get => _realAvgSoc;
            set => SetProperty(ref _realAvgSoc, value);
        }

        public byte RealMaxSoc
        {
            get => _realMaxSoc;
            set => SetProperty(ref _realMaxSoc, value);
        }

        public byte RealMinSoc
        {
            get => _realMinSoc;
            set => SetProperty(ref _realMinSoc, value);
        }

        public ushort CmuReinitCounter
        {
            get => _cmuReinitCounter;
            set => SetProperty(ref _cmuReinitCounter, value);
        }

        public byte TelemetryStatus
        {
            get => _telemetryStatus;
            set => SetProperty(ref _telemetryStatus, value);
        }

        /// <summary>
        /// Filled only by the 51 V fetch; ClearDisplayValues sets it back to "Not loaded".
        /// </summary>
        public string TelemetryStatusText
        {
            get => _telemetryStatusText;
            set => SetProperty(ref _telemetryStatusText, value);
        }

        public uint TelemetryConnectCounter
        {
            get => _telemetryConnectCounter;
            set => SetProperty(ref _telemetryConnectCounter, value);
        }

        public uint TelemetryDisconnectCounter
        {
            get => _telemetryDisconnectCounter;
            set => SetProperty(ref _telemetryDisconnectCounter, value);
        }

        public ushort SignalStrength
        {
            get => _signalStrength;
            set => SetProperty(ref _signalStrength, value);
        }

        public byte InaVbusVoltage
        {
            get => _inaVbusVoltage;
            set => SetProperty(ref _inaVbusVoltage, value);
        }

        public string InaVbusVoltageDisplay
        {
            get => _inaVbusVoltageDisplay;
            set => SetProperty(ref _inaVbusVoltageDisplay, value);
        }

        public byte OcvSoc
        {
            get => _ocvSoc;
            set => SetProperty(ref _ocvSoc, value);
        }

        public byte DischargeEnergyOverflowCounter
        {
            get => _dischargeEnergyOverflowCounter;
            set => SetProperty(ref _dischargeEnergyOverflowCounter, value);
        }

        public byte SocCalibrationStatus
        {
            get => _socCalibrationStatus;
            set => SetProperty(ref _socCalibrationStatus, value);
        }

        public bool SocCalibOcvDone
        {
            get => _socCalibOcvDone;
            set => SetProperty(ref _socCalibOcvDone, value);
        }

        public bool SocCalibFullChargeDone
        {
            get => _socCalibFullChargeDone;
            set => SetProperty(ref _socCalibFullChargeDone, value);
        }

        public bool SocCalibEmptyDischargeDone
        {
            get => _socCalibEmptyDischargeDone;
            set => SetProperty(ref _socCalibEmptyDischargeDone, value);
        }

        public bool SocCalibComplete
        {
            get => _socCalibComplete;
            set => SetProperty(ref _socCalibComplete, value);
        }

        // 51V-specific inverter CAN diagnostics properties
        public bool HasInverterCanDiagnostics
        {
            get => _hasInverterCanDiagnostics;
            set => SetProperty(ref _hasInverterCanDiagnostics, value);
        }

        /// <summary>
        /// These counters fall back to 0 when the 51 V response leaves them null, so
        /// HasInverterCanDiagnostics is what tells a real zero from an absent block.
        /// </summary>
        public ushort InverterCanCommReinitCounter
        {
            get => _inverterCanCommReinitCounter;
            set => SetProperty(ref _inverterCanCommReinitCounter, value);
        }

        public ushort InverterTxPassCounter
        {
            get => _inverterTxPassCounter;
            set => SetProperty(ref _inverterTxPassCounter, value);
        }

        public ushort InverterRxFailCounter
        {
            get => _inverterRxFailCounter;
            set => SetProperty(ref _inverterRxFailCounter, value);
        }

        public ushort InverterRxPassCounter
        {
            get => _inverterRxPassCounter;
            set => SetProperty(ref _inverterRxPassCounter, value);
        }

        public ushort InverterRxCrcFailCounter
        {
            get => _inverterRxCrcFailCounter;
            set => SetProperty(ref _inverterRxCrcFailCounter, value);
        }

        public string ReservedBytesHex
        {
            get => _reservedBytesHex;
            set => SetProperty(ref _reservedBytesHex, value);
        }

        /// <summary>
        /// Computed with no backing field; whoever sets ReservedBytesHex must also raise this
        /// property's change notice, as both ClearDisplayValues and Fetch51DebugInfoAsync do.
        /// </summary>
        public bool HasReservedBytes => !string.IsNullOrEmpty(ReservedBytesHex);

        // EV-specific protection and diagnostics
        public ushort EvIsolationFailCounter
        {
            get => _evIsolationFailCounter;
            set => SetProperty(ref _evIsolationFailCounter, value);
        }

        public ushort EvCanUdsRequestCounter
        {
            get => _evCanUdsRequestCounter;
            set => SetProperty(ref _evCanUdsRequestCounter, value);
        }

        public ushort EvContactorDriverFailCounter
        {
            get => _evContactorDriverFailCounter;
            set => SetProperty(ref _evContactorDriverFailCounter, value);
        }

        public ushort EvRtcFailCounter
        {
            get => _evRtcFailCounter;
            set => SetProperty(ref _evRtcFailCounter, value);
        }

        public ushort EvEepromFailCounter
        {
            get => _evEepromFailCounter;
            set => SetProperty(ref _evEepromFailCounter, value);
        }

        public ushort EvSbcFailCounter
        {
            get => _evSbcFailCounter;
            set => SetProperty(ref _evSbcFailCounter, value);
        }

        public ushort EvLoadSwitchFailCounter
        {
            get => _evLoadSwitchFailCounter;
            set => SetProperty(ref _evLoadSwitchFailCounter, value);
        }

        public ushort EvExternalFlashFailCounter
        {
            get => _evExternalFlashFailCounter;
            set => SetProperty(ref _evExternalFlashFailCounter, value);
        }

        public byte EvNumberOfAfes
        {
            get => _evNumberOfAfes;
            set => SetProperty(ref _evNumberOfAfes, value);
        }

        public ObservableCollection<PeripheralCounter> EvAfeCounters
        {
            get => _evAfeCounters;
            set => SetProperty(ref _evAfeCounters, value);
        }

        public ushort EvSixSixFiveFailCounter
        {
            get => _evSixSixFiveFailCounter;
            set => SetProperty(ref _evSixSixFiveFailCounter, value);
        }

        /// <summary>
        /// Decoded with the same masks by the serial EV fetch and by OnCanDebugUpdated, so both
        /// sources give the same flags.
        /// </summary>
        public byte EvContactorState
        {
            get => _evContactorState;
            set => SetProperty(ref _evContactorState, value);
        }

        public bool EvContactorK1
        {
            get => _evContactorK1;
            set => SetProperty(ref _evContactorK1, value);
        }

        public bool EvContactorK2
        {
            get => _evContactorK2;
            set => SetProperty(ref _evContactorK2, value);
        }

        public bool EvContactorK3
        {
            get => _evContactorK3;
            set => SetProperty(ref _evContactorK3, value);
        }

        public bool EvContactorK4
        {
            get => _evContactorK4;
            set => SetProperty(ref _evContactorK4, value);
        }

        public bool EvContactorPrecharge
        {
            get => _evContactorPrecharge;
            set => SetProperty(ref _evContactorPrecharge, value);
        }

        public bool EvCoolingStatus
        {
            get => _evCoolingStatus;
            set => SetProperty(ref _evCoolingStatus, value);
        }

        public bool EvHeatingStatus
        {
            get => _evHeatingStatus;
            set => SetProperty(ref _evHeatingStatus, value);
        }

        public ushort EvXbbRequestCounter
        {
            get => _evXbbRequestCounter;
            set => SetProperty(ref _evXbbRequestCounter, value);
        }

        public ushort EvChargerTriggerCounter
        {
            get => _evChargerTriggerCounter;
            set => SetProperty(ref _evChargerTriggerCounter, value);
        }

        public ushort EvDischargeTriggerCounter
        {
            get => _evDischargeTriggerCounter;
            set => SetProperty(ref _evDischargeTriggerCounter, value);
        }

        public byte EvNumberOfCmus
        {
            get => _evNumberOfCmus;
            set => SetProperty(ref _evNumberOfCmus, value);
        }

        public ObservableCollection<PeripheralCounter> EvCmuCounters
        {
            get => _evCmuCounters;
            set => SetProperty(ref _evCmuCounters, value);
        }

        public byte EvSocCalibrationStatus
        {
            get => _evSocCalibrationStatus;
            set => SetProperty(ref _evSocCalibrationStatus, value);
        }

        public bool EvOcvDone
        {
            get => _evOcvDone;
            set => SetProperty(ref _evOcvDone, value);
        }

        public bool EvFullChargeDone
        {
            get => _evFullChargeDone;
            set => SetProperty(ref _evFullChargeDone, value);
        }

        public bool EvEmptyDischargeDone
        {
            get => _evEmptyDischargeDone;
            set => SetProperty(ref _evEmptyDischargeDone, value);
        }

        public bool EvCalibrationDone
        {
            get => _evCalibrationDone;
            set => SetProperty(ref _evCalibrationDone, value);
        }

        public byte EvTrueSoc
        {
            get => _evTrueSoc;
            set => SetProperty(ref _evTrueSoc, value);
        }

        public byte EvOcvSoc
        {
            get => _evOcvSoc;
            set => SetProperty(ref _evOcvSoc, value);
        }

        public ushort EvCmuReinitCounter
        {
            get => _evCmuReinitCounter;
            set => SetProperty(ref _evCmuReinitCounter, value);
        }

        public ushort EvErrorRetryCounter
        {
            get => _evErrorRetryCounter;
            set => SetProperty(ref _evErrorRetryCounter, value);
        }

        /// <summary>
        /// Shown as received; nothing in this class converts it.
        /// </summary>
        public uint EvIsolationResistance
        {
            get => _evIsolationResistance;
            set => SetProperty(ref _evIsolationResistance, value);
        }

        public uint EvHvSense
        {
            get => _evHvSense;
            set => SetProperty(ref _evHvSense, value);
        }

        public uint EvLoadSense
        {
            get => _evLoadSense;
            set => SetProperty(ref _evLoadSense, value);
        }

        public uint EvBatterySense
        {
            get => _evBatterySense;
            set => SetProperty(ref _evBatterySense, value);
        }

        public ushort EvNtcBetaValue
        {
            get => _evNtcBetaValue;
            set => SetProperty(ref _evNtcBetaValue, value);
        }

        public ushort EvShuntValue
        {
            get => _evShuntValue;
            set => SetProperty(ref _evShuntValue, value);
        }

        public byte EvPyroFuseGpioStatus
        {
            get => _evPyroFuseGpioStatus;
            set => SetProperty(ref _evPyroFuseGpioStatus, value);
        }

        public byte EvSystemFunctionStatus
        {
            get => _evSystemFunctionStatus;
            set => SetProperty(ref _evSystemFunctionStatus, value);
        }

        public bool EvCrashInput
        {
            get => _evCrashInput;
            set => SetProperty(ref _evCrashInput, value);
        }

        public bool EvServiceOff
        {
            get => _evServiceOff;
            set => SetProperty(ref _evServiceOff, value);
        }

        public bool EvInterlockedLoop
        {
            get => _evInterlockedLoop;
            set => SetProperty(ref _evInterlockedLoop, value);
        }

        /// <summary>
        /// Assigned once in the constructor and bound to the fetch action.
        /// </summary>
        public ICommand FetchDebugInfoCommand { get; }

        /// <summary>
        /// The four required services throw ArgumentNullException when null; the UDS client may be
        /// left out, which turns off the CAN-UDS fetch path.
        /// </summary>
        public DebugInfoViewModel(BmsClient bmsClient, ISerialService serialService, ICanTelemetryService canTelemetryService, ConnectionContext connectionContext, UdsClient? udsClient = null)
        {
            _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _canTelemetryService = canTelemetryService ?? throw new ArgumentNullException(nameof(canTelemetryService));
            _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));
            _udsClient = udsClient;

            // Initialize pack options (1-16)
            for (int i = 1; i <= 16; i++)
            {
                // Sixteen entries, one per valid pack index, in the same order as the combo box
                // index.
                PackOptions.Add($"Pack {i}");
            }

            // The task is discarded, so the command returns at once; failures of the fetch calls
            // are caught inside FetchDebugInfoAsync and shown in StatusMessage instead of
            // surfacing here.
            FetchDebugInfoCommand = new RelayCommand<object>(_ => { _ = FetchDebugInfoAsync(); }, null);

            // Snapshots may arrive while no fetch is running; the handler posts to the UI thread
            // and ignores them outside EV mode.
            _canTelemetryService.OnDebugUpdated += OnCanDebugUpdated;

            // A CAN-UDS session serves only the EV layout, so the selector starts on EV; going
            // through the setter also raises the mode notices.
            if (_connectionContext.CurrentConnectionType == ConnectionType.CanUds)
                SelectedBoardTypeIndex = 1;

        }

        /// <summary>
        /// Connecting does nothing here; only a disconnect wipes the view, and new data then needs
        /// a new fetch or stream.
        /// </summary>
        public void OnConnectionStateChanged(AppConnectionState state)
        {
            if (!state.IsConnected)
                ClearDisplayValues();
        }

        /// <summary>
        /// Resets the status texts, the counts and rows of every peripheral list, the MCU reset
        /// block and the inverter block; other values such as the MOSFET, interrupt and EV counters
        /// keep their last numbers while HasData is false.
        /// </summary>
        private void ClearDisplayValues()
        {
            IsLoading = false;
            HasData = false;
            StatusMessage = "Connect to BMS and click 'Fetch Debug Info' to view diagnostics";
            LastRefreshTime = "Not loaded";
            NumberOfTasks = 0;
            // Clear rather than new collections, so bound views see the emptied lists.
            TaskDiagnostics.Clear();
            NumberOfUarts = 0;
            UartCounters.Clear();
            NumberOfSpis = 0;
            SpiCounters.Clear();
            NumberOfCans = 0;
            CanCounters.Clear();
            EvCanCounters.Clear();
            NumberOfI2cs = 0;
            I2cCounters.Clear();
            McuResetReason = "Not loaded";
            McuResetTotalCounter = 0;
            McuPowerOnResetCounter = 0;
            McuExternalPinResetCounter = 0;
            McuWatchdogResetCounter = 0;
            McuMultipleResetCounter = 0;
            McuUndefinedResetCounter = 0;
            McuResetTimestamp = "Not loaded";
            TelemetryStatusText = "Not loaded";
            RealCapacityDisplay = "—";
            InaVbusVoltageDisplay = "—";
            HasInverterCanDiagnostics = false;
            InverterCanCommReinitCounter = 0;
            InverterTxPassCounter = 0;
            InverterRxFailCounter = 0;
            InverterRxPassCounter = 0;
            InverterRxCrcFailCounter = 0;
            ReservedBytesHex = string.Empty;
            // HasReservedBytes is computed, so it needs its own notice after ReservedBytesHex
            // changes.
            OnPropertyChanged(nameof(HasReservedBytes));
        }

        /// <summary>
        /// Picks one source in priority order, CAN-UDS first, then plain CAN, then the serial link;
        /// only one path runs per call.
        /// </summary>
        private async Task FetchDebugInfoAsync()
        {
            var isCanConnected = _canTelemetryService.IsConnected;
            var isUartConnected = _serialService.IsConnected;
            // CAN-UDS counts as connected only when the context says CanUds and a UDS client was
            // injected.
            var isCanUdsConnected = _connectionContext.CurrentConnectionType == ConnectionType.CanUds && _udsClient != null;

            // Checked before anything else changes, so a click with no link leaves the old values
            // in place but marks HasData false.
            if (!isCanConnected && !isUartConnected && !isCanUdsConnected)
            {
                StatusMessage = "Not connected - please connect to BMS first";
                HasData = false;
                return;
            }

            // This branch always returns, so a CAN-UDS session never falls through to the CAN or
            // serial paths.
            if (isCanUdsConnected)
            {
                // Auto-switch to EV mode since UDS only works with EV BMS
                if (!IsEvMode)
                    SelectedBoardTypeIndex = 1;

                if (IsEvMode)
                {
                    // Timeouts and any other failure become status text, and IsLoading is cleared
                    // in every case.
                    try
                    {
                        IsLoading = true;
                        StatusMessage = "Fetching debug info via CAN-UDS...";
                        await FetchCanUdsDebugInfoAsync();
                        // Stamped only after the await finishes without throwing.
                        LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
                        StatusMessage = "Debug info loaded successfully";
                        HasData = true;
                    }
                    catch (TimeoutException)
                    {
                        // TimeoutException is caught ahead of the general handler so a slow board
                        // gets its own message.
                        StatusMessage = "Debug info read timeout - check BMS connection";
                        HasData = false;
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = $"Debug info error: {ex.Message}";
                        HasData = false;
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                }
                else
                {
                    StatusMessage = "51 V debug info not available over CAN-UDS - use UART connection";
                    HasData = false;
                }
                return;
            }

            // Plain CAN sends no request: EV values arrive on their own through OnCanDebugUpdated,
            // so the EV branch only updates the message and leaves HasData as it was.
            if (isCanConnected)
            {
                if (IsEvMode)
                {
                    StatusMessage = "Debug info streams automatically over CAN when available";
                }
                else
                {
                    StatusMessage = "51 V debug info not available over CAN - use UART connection";
                    HasData = false;
                }
                return;
            }

            // Serial path, reached only when neither CAN route applies; the board selector decides
            // which response layout is requested.
            try
            {
                IsLoading = true;
                StatusMessage = "Fetching debug info...";

                // The two requests return different response types, so each has its own fill
                // method.
                if (IsEvMode)
                {
                    await FetchEvDebugInfoAsync();
                }
                else
                {
                    await Fetch51DebugInfoAsync();
                }

                LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
                StatusMessage = "Debug info loaded successfully";
                HasData = true;
            }
            catch (TimeoutException)
            {
                StatusMessage = "Debug info read timeout - check BMS connection";
                HasData = false;
            }
            catch (Exception ex)
            {
                StatusMessage = $"Debug info error: {ex.Message}";
                HasData = false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Fills the 51 V properties from one response. The count fields drive every loop, so each
        /// array must hold at least as many entries as its count; a shorter one throws
        /// IndexOutOfRangeException, which FetchDebugInfoAsync reports as a general debug info
        /// error.
        /// </summary>
        private async Task Fetch51DebugInfoAsync()
        {
            var response = await _bmsClient.GetDebugInfoAsync(PackSubIndex);

            // Common diagnostics
            NumberOfTasks = response.NumberOfTasks;
            TaskDiagnostics.Clear();
            // Example: NumberOfTasks 3 gives rows numbered 1, 2 and 3 from array slots 0 to 2.
            for (int i = 0; i < response.NumberOfTasks; i++)
            {
                TaskDiagnostics.Add(new TaskDiagnosticItem
                {
                    TaskNumber = i + 1,
                    Duration = response.TaskDurations[i],
                    ErrorCount = response.TaskErrorCounters[i]
                });
            }

            // UART, SPI and I2C rows come from the shared helper; CAN rows differ between layouts,
            // so the helper stores only the CAN count and the rows are built below.
            PopulateSharedPeripherals(response.NumberOfUarts, response.UartFailCounters,
                response.NumberOfSpis, response.SpiFailCounters,
                response.NumberOfCans, response.CanFailCounters,
                response.NumberOfI2cs, response.I2cFailCounters);

            // Rows use a zero-based Index, unlike the 1-based TaskNumber of task rows.
            CanCounters.Clear();
            for (int i = 0; i < response.NumberOfCans; i++)
            {
                CanCounters.Add(new PeripheralCounter { Index = i, FailCount = response.CanFailCounters[i] });
            }
            // Clears EV CAN rows left from an earlier EV load so the two CAN lists are never
            // filled at once.
            EvCanCounters.Clear();

            // Peripherals
            InaSpiFailCounter = response.InaSpiFailCounter;
            InaResetCounter = response.InaResetCounter;
            RtcFailCounter = response.RtcFailCounter;
            EepromFailCounter = response.EepromFailCounter;
            GyroSensorFailCounter = response.GyroSensorFailCounter;
            HumiditySensorFailCounter = response.HumiditySensorFailCounter;
            ExternalFlashFailCounter = response.ExternalFlashFailCounter;
            AfeFailCounter = response.AfeFailCounter;

            // MOSFET
            MosfetState = response.MosfetState;
            // Example: MosfetState 0x05 gives top and precharge true and bottom false.
            MosfetTop = (response.MosfetState & 0x01) != 0;
            MosfetBottom = (response.MosfetState & 0x02) != 0;
            MosfetPrecharge = (response.MosfetState & 0x04) != 0;

            // Interrupts
            InaInterruptCounter = response.InaInterruptCounter;
            CmuInterruptAlertCounter = response.CmuInterruptAlertCounter;
            GyroInterruptCounter = response.GyroInterruptCounter;
            ScChgFlagInterruptCounter = response.ScChgFlagInterruptCounter;
            ScDschgFlagInterruptCounter = response.ScDschgFlagInterruptCounter;
            ScPrchgFlagInterruptCounter = response.ScPrchgFlagInterruptCounter;
            ScChgControllerFlagCounter = response.ScChgControllerFlagCounter;
            ScDschgControllerFlagCounter = response.ScDschgControllerFlagCounter;
            OcChgFlagInterruptCounter = response.OcChgFlagInterruptCounter;
            OcDschgFlagInterruptCounter = response.OcDschgFlagInterruptCounter;

            PopulateMcuResetDiagnostics(response.McuResetReasonRaw,
                response.McuResetTotalCounter,
                response.McuPowerOnResetCounter,
                response.McuExternalPinResetCounter,
                response.McuWatchdogResetCounter,
                response.McuMultipleResetCounter,
                response.McuUndefinedResetCounter,
                response.McuResetReasonTimestamp);

            // BMS Logistics
            RealCapacity = response.RealCapacity;
            // Capacity arrives in hundredths of an amp-hour: 1234 becomes "12.34 Ah"; the decimal
            // mark follows the current culture.
            RealCapacityDisplay = $"{response.RealCapacity / 100.0:F2} Ah";
            RealAvgSoc = response.RealAvgSoc;
            RealMaxSoc = response.RealMaxSoc;
            RealMinSoc = response.RealMinSoc;
            CmuReinitCounter = response.CmuReinitCounter;

            // BMS Telemetry Status
            TelemetryStatus = response.TelemetryStatus;
            // Codes outside 0 to 2 are still shown, in hex: 7 becomes "Unknown (0x07)".
            TelemetryStatusText = response.TelemetryStatus switch
            {
                0 => "Not Connected",
                1 => "Connected — No Communication",
                2 => "Connected and Communicating",
                _ => $"Unknown (0x{response.TelemetryStatus:X2})"
            };
            TelemetryConnectCounter = response.TelemetryConnectCounter;
            TelemetryDisconnectCounter = response.TelemetryDisconnectCounter;
            SignalStrength = response.SignalStrength;
            InaVbusVoltage = response.InaVbusVoltage;
            // The byte is printed as is with a " V" suffix; no scaling is applied.
            InaVbusVoltageDisplay = $"{response.InaVbusVoltage} V";

            // Data Source Control
            OcvSoc = response.OcvSoc;
            DischargeEnergyOverflowCounter = response.DischargeEnergyOverflowCounter;
            SocCalibrationStatus = response.SocCalibrationStatus;
            // Example: status 0x0B sets OCV, full charge and complete, and leaves empty discharge
            // false.
            SocCalibOcvDone = (response.SocCalibrationStatus & 0x01) != 0;
            SocCalibFullChargeDone = (response.SocCalibrationStatus & 0x02) != 0;
            SocCalibEmptyDischargeDone = (response.SocCalibrationStatus & 0x04) != 0;
            SocCalibComplete = (response.SocCalibrationStatus & 0x08) != 0;

            // The presence of the whole inverter block is judged from the reinit counter alone;
            // the other inverter counters fall back to 0 when null.
            HasInverterCanDiagnostics = response.InverterCanCommReinitCounter.HasValue;
            InverterCanCommReinitCounter = response.InverterCanCommReinitCounter ?? 0;
            InverterTxPassCounter = response.InverterTxPassCounter ?? 0;
            InverterRxFailCounter = response.InverterRxFailCounter ?? 0;
            InverterRxPassCounter = response.InverterRxPassCounter ?? 0;
            InverterRxCrcFailCounter = response.InverterRxCrcFailCounter ?? 0;
            // Convert.ToHexString gives uppercase digits with no separators, so bytes 0x0A and
            // 0xFF become "0AFF".
            ReservedBytesHex = response.ReservedBytes.Length > 0
                ? Convert.ToHexString(response.ReservedBytes)
                : string.Empty;
            // Needed because HasReservedBytes has no setter that could raise it.
            OnPropertyChanged(nameof(HasReservedBytes));
        }

        /// <summary>
        /// Mirrors the 51 V fill for the EV response and writes the Ev-prefixed properties; each
        /// array must again be at least as long as its count field.
        /// </summary>
        private async Task FetchEvDebugInfoAsync()
        {
            var response = await _bmsClient.GetEvDebugInfoAsync(PackSubIndex);

            // Common diagnostics
            NumberOfTasks = response.NumberOfTasks;
            TaskDiagnostics.Clear();
            for (int i = 0; i < response.NumberOfTasks; i++)
            {
                TaskDiagnostics.Add(new TaskDiagnosticItem
                {
                    TaskNumber = i + 1,
                    Duration = response.TaskDurations[i],
                    ErrorCount = response.TaskErrorCounters[i]
                });
            }

            PopulateSharedPeripherals(response.NumberOfUarts, response.UartFailCounters,
                response.NumberOfSpis, response.SpiFailCounters,
                response.NumberOfCans, response.CanFailCounters,
                response.NumberOfI2cs, response.I2cFailCounters);

            // CanCounters is emptied so leftover 51 V rows do not show beside the EV rows.
            CanCounters.Clear();
            EvCanCounters.Clear();
            for (int i = 0; i < response.NumberOfCans; i++)
            {
                // Each row pairs the receive-queue failure count and the failure count from the
                // same slot of two arrays.
                EvCanCounters.Add(new CanPeripheralCounter
                {
                    Index = i,
                    QueueFailCount = response.CanRxQueueFailCounters[i],
                    FailCount = response.CanFailCounters[i]
                });
            }

            // EV-specific fields
            EvIsolationFailCounter = response.IsolationFailCounter;
            EvCanUdsRequestCounter = response.CanUdsRequestCounter;
            EvContactorDriverFailCounter = response.ContactorDriverFailCounter;
            EvRtcFailCounter = response.RtcFailCounter;
            EvEepromFailCounter = response.EepromFailCounter;
            EvSbcFailCounter = response.SbcFailCounter;
            EvLoadSwitchFailCounter = response.LoadSwitchFailCounter;
            EvExternalFlashFailCounter = response.ExternalFlashFailCounter;
            EvNumberOfAfes = response.NumberOfAfes;
            // AFE rows use a zero-based Index and take their count from the same slot of
            // AfeFailCounters.
            EvAfeCounters.Clear();
            for (int i = 0; i < response.NumberOfAfes; i++)
            {
                EvAfeCounters.Add(new PeripheralCounter { Index = i, FailCount = response.AfeFailCounters[i] });
            }
            EvSixSixFiveFailCounter = response.SixSixFiveFailCounter;

            // EV Contactor State (8 bits)
            EvContactorState = response.ContactorState;
            // Example: ContactorState 0x13 sets K1, K2 and precharge; bit 7 is not read.
            EvContactorK1 = (response.ContactorState & 0x01) != 0;
            EvContactorK2 = (response.ContactorState & 0x02) != 0;
            EvContactorK3 = (response.ContactorState & 0x04) != 0;
            EvContactorK4 = (response.ContactorState & 0x08) != 0;
            EvContactorPrecharge = (response.ContactorState & 0x10) != 0;
            EvCoolingStatus = (response.ContactorState & 0x20) != 0;
            EvHeatingStatus = (response.ContactorState & 0x40) != 0;

            EvXbbRequestCounter = response.XbbRequestCounter;
            EvChargerTriggerCounter = response.ChargerTriggerCounter;
            EvDischargeTriggerCounter = response.DischargeTriggerCounter;
            EvNumberOfCmus = response.NumberOfCmus;
            EvCmuCounters.Clear();
            for (int i = 0; i < response.NumberOfCmus; i++)
            {
                // CMU rows reuse PeripheralCounter, with the interrupt alert count placed in
                // FailCount.
                EvCmuCounters.Add(new PeripheralCounter { Index = i, FailCount = response.CmuInterruptAlertCounters[i] });
            }

            PopulateMcuResetDiagnostics(response.McuResetReasonRaw,
                response.McuResetTotalCounter,
                response.McuPowerOnResetCounter,
                response.McuExternalPinResetCounter,
                response.McuWatchdogResetCounter,
                response.McuMultipleResetCounter,
                response.McuUndefinedResetCounter,
                response.McuResetReasonTimestamp);

            // SOC Calibration Status (4 bits)
            EvSocCalibrationStatus = response.SocCalibrationStatus;
            // Same masks as the 51 V calibration flags, written to the EV properties.
            EvOcvDone = (response.SocCalibrationStatus & 0x01) != 0;
            EvFullChargeDone = (response.SocCalibrationStatus & 0x02) != 0;
            EvEmptyDischargeDone = (response.SocCalibrationStatus & 0x04) != 0;
            EvCalibrationDone = (response.SocCalibrationStatus & 0x08) != 0;

            EvTrueSoc = response.TrueSoc;
            EvOcvSoc = response.OcvSoc;
            EvCmuReinitCounter = response.CmuReinitCounter;
            EvErrorRetryCounter = response.ErrorRetryCounter;
            EvIsolationResistance = response.IsolationResistance;
            EvHvSense = response.HvSense;
            EvLoadSense = response.LoadSense;
            EvBatterySense = response.BatterySense;
            EvNtcBetaValue = response.NtcBetaValue;
            EvShuntValue = response.ShuntValue;
            EvPyroFuseGpioStatus = response.PyroFuseGpioStatus;

            // System Function Status (3 bits)
            EvSystemFunctionStatus = response.SystemFunctionStatus;
            // Example: 0x06 sets service-off and interlocked loop and leaves crash input false;
            // higher bits are ignored.
            EvCrashInput = (response.SystemFunctionStatus & 0x01) != 0;
            EvServiceOff = (response.SystemFunctionStatus & 0x02) != 0;
            EvInterlockedLoop = (response.SystemFunctionStatus & 0x04) != 0;
        }

        /// <summary>
        /// Reads the debug DID through the UDS client and checks the positive-response header. It
        /// then strips that header and hands the parsed snapshot to OnCanDebugUpdated, the same
        /// code that applies streamed CAN data.
        /// </summary>
        private async Task FetchCanUdsDebugInfoAsync()
        {
            // InvalidOperationException, like any other exception here, is turned into status text
            // by the general catch in FetchDebugInfoAsync.
            if (_udsClient == null)
                throw new InvalidOperationException("UDS client not available");

            // DID 0x4082 (16514) = DEBUG_INFO
            var response = await _udsClient.ReadDidAsync(0x4082);

            // Response format: [0x62] [0x40] [0x82] [value bytes...]
            if (response.Length < 4 || response[0] != 0x62 ||
                response[1] != 0x40 || response[2] != 0x82)
            {
                // Check for negative response
                if (response.Length >= 3 && response[0] == 0x7F)
                {
                    // In a UDS negative response byte 0 is 0x7F, byte 1 echoes the service ID and
                    // byte 2 holds the response code.
                    var nrc = response[2];
                    // A plain Exception, so FetchDebugInfoAsync reports it through its general
                    // handler with this text after "Debug info error: ".
                    throw new Exception($"UDS negative response: NRC=0x{nrc:X2}");
                }
                // Any other mismatch ends here, including a reply shorter than four bytes that is
                // not a negative response.
                throw new Exception("Invalid UDS response format");
            }

            // Drops the three header bytes; the length check above ensures at least one payload
            // byte, so a 20-byte reply gives a 17-byte payload.
            var payload = new byte[response.Length - 3];
            Array.Copy(response, 3, payload, 0, payload.Length);
            var snapshot = UdsDidParser.ParseDebugInfoDid(payload);
            // The snapshot is applied by a posted UI action, so the properties change when the
            // dispatcher runs it, which can be after this method has returned.
            OnCanDebugUpdated(snapshot);
        }

        /// <summary>
        /// The UART, SPI and I2C arrays must hold at least as many entries as their counts; for CAN
        /// only the count is stored here, since the callers build their own CAN rows.
        /// </summary>
        private void PopulateSharedPeripherals(byte numUarts, ushort[] uartFails,
            byte numSpis, ushort[] spiFails,
            byte numCans, ushort[] canFails,
            byte numI2cs, ushort[] i2cFails)
        {
            NumberOfUarts = numUarts;
            UartCounters.Clear();
            for (int i = 0; i < numUarts; i++)
            {
                UartCounters.Add(new PeripheralCounter { Index = i, FailCount = uartFails[i] });
            }

            NumberOfSpis = numSpis;
            SpiCounters.Clear();
            for (int i = 0; i < numSpis; i++)
            {
                SpiCounters.Add(new PeripheralCounter { Index = i, FailCount = spiFails[i] });
            }

            NumberOfCans = numCans;
            NumberOfI2cs = numI2cs;
            I2cCounters.Clear();
            for (int i = 0; i < numI2cs; i++)
            {
                I2cCounters.Add(new PeripheralCounter { Index = i, FailCount = i2cFails[i] });
            }
        }

        /// <summary>
        /// Shared by the 51 V, EV and streamed paths so the reset block is formatted the same
        /// whatever its source.
        /// </summary>
        private void PopulateMcuResetDiagnostics(uint resetRaw, ushort total, ushort powerOn,
            ushort external, ushort watchdog, ushort multiple, ushort undefined, uint timestamp)
        {
            // Always eight uppercase hex digits: a raw value of 0x1A shows as "0x0000001A".
            McuResetReason = $"0x{resetRaw:X8}";
            McuResetTotalCounter = total;
            McuPowerOnResetCounter = powerOn;
            McuExternalPinResetCounter = external;
            McuWatchdogResetCounter = watchdog;
            McuMultipleResetCounter = multiple;
            McuUndefinedResetCounter = undefined;
            // Zero is taken to mean no reset time; any other value is read as Unix seconds and
            // shown in UTC as yyyy-MM-dd HH:mm:ss.
            if (timestamp > 0)
            {
                var resetTime = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
                McuResetTimestamp = resetTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
                McuResetTimestamp = "No reset recorded";
        }

        /// <summary>
        /// Applies an EV snapshot from either the telemetry event or the CAN-UDS read. The work is
        /// posted to the Avalonia UI thread, so the bound collections and properties change there
        /// whichever thread delivered the snapshot.
        /// </summary>
        private void OnCanDebugUpdated(DebugStateSnapshot snapshot)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The mode is checked when the posted action runs, so a snapshot arriving while
                // the 51 V board is selected is dropped without touching any value.
                if (!IsEvMode) return;

                // Counts are copied as sent, even when the arrays below are shorter and fewer rows
                // get built.
                NumberOfTasks = snapshot.NoTasks;
                NumberOfUarts = snapshot.NoUarts;
                NumberOfSpis = snapshot.NoSpis;
                NumberOfCans = snapshot.NoCans;
                NumberOfI2cs = snapshot.NoI2cs;
                EvNumberOfAfes = snapshot.NoAfes;
                EvNumberOfCmus = snapshot.NoCmus;

                TaskDiagnostics.Clear();
                // Each loop stops at the smaller of the count and the array length, so a short
                // array gives fewer rows instead of an exception; TaskErrors has no bound of its
                // own and must cover every row kept.
                for (int i = 0; i < snapshot.NoTasks && i < snapshot.TaskDurations.Length; i++)
                    TaskDiagnostics.Add(new TaskDiagnosticItem { TaskNumber = i + 1, Duration = snapshot.TaskDurations[i], ErrorCount = snapshot.TaskErrors[i] });

                UartCounters.Clear();
                for (int i = 0; i < snapshot.NoUarts && i < snapshot.UartFails.Length; i++)
                    UartCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.UartFails[i] });

                SpiCounters.Clear();
                for (int i = 0; i < snapshot.NoSpis && i < snapshot.SpiFails.Length; i++)
                    SpiCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.SpiFails[i] });

                CanCounters.Clear();
                EvCanCounters.Clear();
                // Bounded by CanRxQueueFail only; CanFails is read at the same index and must be
                // at least as long.
                for (int i = 0; i < snapshot.NoCans && i < snapshot.CanRxQueueFail.Length; i++)
                {
                    EvCanCounters.Add(new CanPeripheralCounter
                    {
                        Index = i,
                        QueueFailCount = snapshot.CanRxQueueFail[i],
                        FailCount = snapshot.CanFails[i]
                    });
                }

                I2cCounters.Clear();
                for (int i = 0; i < snapshot.NoI2cs && i < snapshot.I2cFails.Length; i++)
                    I2cCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.I2cFails[i] });

                // Streamed data fills only the EV properties; 51 V-only values such as the MOSFET
                // flags and inverter counters stay untouched.
                EvIsolationFailCounter = snapshot.IsolFailCnt;
                EvCanUdsRequestCounter = snapshot.CanUdsReqCnt;
                EvContactorDriverFailCounter = snapshot.ContactorFailCnt;
                EvRtcFailCounter = snapshot.RtcFailCnt;
                EvEepromFailCounter = snapshot.EepromFailCnt;
                EvSbcFailCounter = snapshot.SbcFailCnt;
                EvLoadSwitchFailCounter = snapshot.LoadSwFailCnt;
                EvExternalFlashFailCounter = snapshot.ExtFlashFailCnt;
                EvSixSixFiveFailCounter = snapshot.Fail665Cnt;

                EvAfeCounters.Clear();
                for (int i = 0; i < snapshot.NoAfes && i < snapshot.AfeFails.Length; i++)
                    EvAfeCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.AfeFails[i] });

                // Same bit layout as the serial EV fetch, so both sources decode ContactorState
                // alike.
                EvContactorState = snapshot.ContactorState;
                EvContactorK1 = (snapshot.ContactorState & 0x01) != 0;
                EvContactorK2 = (snapshot.ContactorState & 0x02) != 0;
                EvContactorK3 = (snapshot.ContactorState & 0x04) != 0;
                EvContactorK4 = (snapshot.ContactorState & 0x08) != 0;
                EvContactorPrecharge = (snapshot.ContactorState & 0x10) != 0;
                EvCoolingStatus = (snapshot.ContactorState & 0x20) != 0;
                EvHeatingStatus = (snapshot.ContactorState & 0x40) != 0;

                EvXbbRequestCounter = snapshot.XbbReqCnt;
                EvChargerTriggerCounter = snapshot.ChargerTrigCnt;
                EvDischargeTriggerCounter = snapshot.DischargeTrigCnt;
                EvCmuCounters.Clear();
                // Bounded by CmuAlerts as well: NoCmus 8 with a 6-entry array gives 6 rows.
                for (int i = 0; i < snapshot.NoCmus && i < snapshot.CmuAlerts.Length; i++)
                    EvCmuCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.CmuAlerts[i] });

                // Shared formatting keeps the streamed reset block in step with the serial EV one.
                PopulateMcuResetDiagnostics(snapshot.McuRstRaw, snapshot.McuRstTotalCnt,
                    snapshot.McuPorCnt, snapshot.McuExtpinCnt, snapshot.McuWdtCnt,
                    snapshot.McuMultiRstCnt, snapshot.McuUndefCnt, snapshot.McuRstTs);

                EvSocCalibrationStatus = snapshot.SocCalibStatus;
                EvOcvDone = (snapshot.SocCalibStatus & 0x01) != 0;
                EvFullChargeDone = (snapshot.SocCalibStatus & 0x02) != 0;
                EvEmptyDischargeDone = (snapshot.SocCalibStatus & 0x04) != 0;
                EvCalibrationDone = (snapshot.SocCalibStatus & 0x08) != 0;

                EvTrueSoc = snapshot.TrueSoc;
                EvOcvSoc = snapshot.OcvSoc;
                EvCmuReinitCounter = snapshot.CmuReinitCnt;
                EvErrorRetryCounter = snapshot.ErrRetryCnt;
                EvIsolationResistance = snapshot.IsolRes;
                EvHvSense = snapshot.HvSense;
                EvLoadSense = snapshot.LoadSense;
                EvBatterySense = snapshot.BattSense;
                EvNtcBetaValue = snapshot.NtcBeta;
                EvShuntValue = snapshot.ShuntVal;
                EvPyroFuseGpioStatus = snapshot.PyroFuseGpio;

                EvSystemFunctionStatus = snapshot.SysFuncStatus;
                EvCrashInput = (snapshot.SysFuncStatus & 0x01) != 0;
                EvServiceOff = (snapshot.SysFuncStatus & 0x02) != 0;
                EvInterlockedLoop = (snapshot.SysFuncStatus & 0x04) != 0;

                // Each accepted snapshot refreshes the time and sets HasData, so a live stream
                // keeps the view marked as loaded.
                LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
                StatusMessage = "Debug info streaming from CAN";
                HasData = true;
            });
        }
    }
}
