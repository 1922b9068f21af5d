/*
 * Fetches battery-management debug counters and exposes them as bindable properties for a
 * diagnostics page, choosing among three sources. FetchDebugInfoAsync checks the UDS request path
 * first, then the CAN telemetry stream, then serial. A serial fetch goes through BmsClient into
 * Fetch51DebugInfoAsync or FetchEvDebugInfoAsync, depending on the selected board type. A UDS
 * fetch reads one data identifier, parses it into a DebugStateSnapshot and hands it to
 * OnCanDebugUpdated, the same handler that CAN stream updates call, so both sources write the same
 * EV properties on the UI thread. Whichever path ran last owns the displayed values.
 * ClearDisplayValues resets the status text, lists and several groups when the connection drops.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Debug;

namespace BMS.Desktop.UI.ViewModels
{
    /// <summary>
    /// Almost every property is a backing field plus SetProperty, which raises a change only when
    /// the value differs. Computed properties such as Is51Mode, the display strings and
    /// HasReservedBytes have no field of their own, so the members they depend on raise their
    /// notifications by hand.
    /// </summary>
    public class DebugInfoViewModel : ViewModelBase
    {
        private readonly BmsClient _bmsClient;
        private readonly ISerialService _serialService;
        private readonly ICanTelemetryService _canTelemetryService;
        /// <summary>
        /// Optional. When it is null the CAN-UDS branch in FetchDebugInfoAsync is never taken,
        /// because isCanUdsConnected requires a client, and FetchCanUdsDebugInfoAsync throws if
        /// reached without one.
        /// </summary>
        private readonly UdsClient? _udsClient;
        /// <summary>
        /// Read at construction to preselect EV mode, and on every fetch to test whether the
        /// current connection type is CanUds.
        /// </summary>
        private readonly ConnectionContext _connectionContext;

        // ── UI mode ──────────────────────────────────────────────────────
        private int _selectedBoardTypeIndex = 0;
        /// <summary>
        /// Index into BoardTypeOptions: 0 is "51 V" and 1 is "EV". Is51Mode and IsEvMode are
        /// computed from this field, so a successful change must also raise their notifications for
        /// bound views to update. Any other index makes both flags false.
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

        public bool Is51Mode => _selectedBoardTypeIndex == 0;
        /// <summary>
        /// Besides selecting the serial request, this flag gates OnCanDebugUpdated, which drops
        /// every snapshot while it is false.
        /// </summary>
        public bool IsEvMode => _selectedBoardTypeIndex == 1;

        /// <summary>
        /// Holds a 1-based pack number matching PackOptions, starting at Pack 1. The setter does
        /// not range-check the value.
        /// </summary>
        private int _selectedPackIndex = 1;
        public int SelectedPackIndex
        {
            get => _selectedPackIndex;
            set => SetProperty(ref _selectedPackIndex, value);
        }

        /// <summary>
        /// 0-based adapter for UI combo boxes. SelectedPackIndex stays pack number (1–16).
        /// </summary>
        public int SelectedPackIndexForComboBox
        {
            // Converts between the combo box's 0-based index and the pack number: combo index 0
            // maps to pack 1, and index 15 maps to pack 16.
            get => _selectedPackIndex - 1;
            set => SelectedPackIndex = value + 1;
        }

        /// <summary>
        /// The pack number itself, not the combo index, is sent as the sub-index on BmsClient
        /// requests, so Pack 3 is requested as 3.
        /// </summary>
        private ushort PackSubIndex => (ushort)_selectedPackIndex;

        // ── General display ──────────────────────────────────────────────
        private string _statusMessage = "Connect to BMS and click 'Fetch Debug Info' to view diagnostics";
        /// <summary>
        /// ClearDisplayValues restores this initial text after a disconnect.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Set to local wall-clock time as HH:mm:ss after each successful fetch or streamed update.
        /// </summary>
        private string _lastRefreshTime = "Not loaded";
        public string LastRefreshTime
        {
            get => _lastRefreshTime;
            set => SetProperty(ref _lastRefreshTime, value);
        }

        private bool _isLoading = false;
        /// <summary>
        /// True only while a serial or UDS request is in flight. Both fetch branches reset it in a
        /// finally block, so it is cleared even when the request throws.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private bool _hasData = false;
        /// <summary>
        /// Set true after a successful fetch or streamed update, and false on errors, unsupported
        /// board types and disconnects.
        /// </summary>
        public bool HasData
        {
            get => _hasData;
            set => SetProperty(ref _hasData, value);
        }

        /// <summary>
        /// Reads and writes AppDebugFlags directly instead of a field of this class, so SetProperty
        /// cannot be used. The change notification is raised on every set, even when the value is
        /// unchanged.
        /// </summary>
        public bool SkipUuidCheck
        {
            get => AppDebugFlags.SkipUuidCheck;
            set
            {
                AppDebugFlags.SkipUuidCheck = value;
                OnPropertyChanged(nameof(SkipUuidCheck));
            }
        }

        /// <summary>
        /// Same pass-through pattern as SkipUuidCheck, for the provisioning flag held in
        /// AppDebugFlags.
        /// </summary>
        public bool SkipProvisioningCheck
        {
            get => AppDebugFlags.SkipProvisioningCheck;
            set
            {
                AppDebugFlags.SkipProvisioningCheck = value;
                OnPropertyChanged(nameof(SkipProvisioningCheck));
            }
        }

        // ── Task Diagnostics ──────────────────────────────────────────────
        private byte _numberOfTasks = 0;
        /// <summary>
        /// The task count reported by the device. The fetch paths rebuild TaskDiagnostics with one
        /// entry per task up to this count.
        /// </summary>
        public byte NumberOfTasks
        {
            get => _numberOfTasks;
            set => SetProperty(ref _numberOfTasks, value);
        }

        /// <summary>
        /// Each fetch path clears and refills this same instance rather than assigning a new one,
        /// so bound views keep observing one collection.
        /// </summary>
        private ObservableCollection<TaskDiagnosticItem> _taskDiagnostics = new();
        public ObservableCollection<TaskDiagnosticItem> TaskDiagnostics
        {
            get => _taskDiagnostics;
            set => SetProperty(ref _taskDiagnostics, value);
        }

        // ── UART Diagnostics ──────────────────────────────────────────────
        private byte _numberOfUarts = 0;
        /// <summary>
        /// A byte count from the device. PopulateSharedPeripherals and the stream handler rebuild
        /// UartCounters alongside it.
        /// </summary>
        public byte NumberOfUarts
        {
            get => _numberOfUarts;
            set => SetProperty(ref _numberOfUarts, value);
        }

        private ObservableCollection<PeripheralCounter> _uartCounters = new();
        public ObservableCollection<PeripheralCounter> UartCounters
        {
            get => _uartCounters;
            set => SetProperty(ref _uartCounters, value);
        }

        // ── SPI Diagnostics ───────────────────────────────────────────────
        private byte _numberOfSpis = 0;
        /// <summary>
        /// Count reported by the device. The matching SpiCounters list is rebuilt whenever this is
        /// set by a fetch.
        /// </summary>
        public byte NumberOfSpis
        {
            get => _numberOfSpis;
            set => SetProperty(ref _numberOfSpis, value);
        }

        private ObservableCollection<PeripheralCounter> _spiCounters = new();
        public ObservableCollection<PeripheralCounter> SpiCounters
        {
            get => _spiCounters;
            set => SetProperty(ref _spiCounters, value);
        }

        // ── CAN Diagnostics ───────────────────────────────────────────────
        private byte _numberOfCans = 0;
        /// <summary>
        /// Set by every path. Which CAN list is filled depends on the source: CanCounters for 51 V,
        /// EvCanCounters for EV and streamed data.
        /// </summary>
        public byte NumberOfCans
        {
            get => _numberOfCans;
            set => SetProperty(ref _numberOfCans, value);
        }

        /// <summary>
        /// Filled only by the 51 V serial fetch, with one fail count per CAN. The EV fetch and the
        /// stream handler clear it.
        /// </summary>
        private ObservableCollection<PeripheralCounter> _canCounters = new();
        public ObservableCollection<PeripheralCounter> CanCounters
        {
            get => _canCounters;
            set => SetProperty(ref _canCounters, value);
        }

        /// <summary>
        /// EV-only CAN list. Each item carries both an RX queue fail count and a general fail count
        /// for one CAN index. The 51 V fetch clears it so a previous EV result does not linger.
        /// </summary>
        private ObservableCollection<CanPeripheralCounter> _evCanCounters = new();
        public ObservableCollection<CanPeripheralCounter> EvCanCounters
        {
            get => _evCanCounters;
            set => SetProperty(ref _evCanCounters, value);
        }

        // ── I2C Diagnostics ───────────────────────────────────────────────
        private byte _numberOfI2cs = 0;
        /// <summary>
        /// Count reported by the device, set together with the rebuilt I2cCounters list.
        /// </summary>
        public byte NumberOfI2cs
        {
            get => _numberOfI2cs;
            set => SetProperty(ref _numberOfI2cs, value);
        }

        private ObservableCollection<PeripheralCounter> _i2cCounters = new();
        public ObservableCollection<PeripheralCounter> I2cCounters
        {
            get => _i2cCounters;
            set => SetProperty(ref _i2cCounters, value);
        }

        // ── Device Fail Counters ──────────────────────────────────────────
        private ushort _inaSpiFailCounter = 0;
        /// <summary>
        /// This counter and the other device fail counters in this group are written only by the 51
        /// V serial fetch. ClearDisplayValues leaves them at their last values.
        /// </summary>
        public ushort InaSpiFailCounter
        {
            get => _inaSpiFailCounter;
            set => SetProperty(ref _inaSpiFailCounter, value);
        }

        private ushort _inaResetCounter = 0;
        public ushort InaResetCounter
        {
            get => _inaResetCounter;
            set => SetProperty(ref _inaResetCounter, value);
        }

        private ushort _rtcFailCounter = 0;
        public ushort RtcFailCounter
        {
            get => _rtcFailCounter;
            set => SetProperty(ref _rtcFailCounter, value);
        }

        private ushort _eepromFailCounter = 0;
        public ushort EepromFailCounter
        {
            get => _eepromFailCounter;
            set => SetProperty(ref _eepromFailCounter, value);
        }

        private ushort _gyroSensorFailCounter = 0;
        public ushort GyroSensorFailCounter
        {
            get => _gyroSensorFailCounter;
            set => SetProperty(ref _gyroSensorFailCounter, value);
        }

        private ushort _humiditySensorFailCounter = 0;
        public ushort HumiditySensorFailCounter
        {
            get => _humiditySensorFailCounter;
            set => SetProperty(ref _humiditySensorFailCounter, value);
        }

        private ushort _externalFlashFailCounter = 0;
        public ushort ExternalFlashFailCounter
        {
            get => _externalFlashFailCounter;
            set => SetProperty(ref _externalFlashFailCounter, value);
        }

        private ushort _afeFailCounter = 0;
        public ushort AfeFailCounter
        {
            get => _afeFailCounter;
            set => SetProperty(ref _afeFailCounter, value);
        }

        // ── Mosfet ────────────────────────────────────────────────────────
        private byte _mosfetState = 0;
        /// <summary>
        /// Raw MOSFET bitmask from the 51 V response. The three flags below are decoded from its
        /// low bits, so 0x05 sets MosfetTop and MosfetPrecharge and clears MosfetBottom.
        /// </summary>
        public byte MosfetState
        {
            get => _mosfetState;
            set => SetProperty(ref _mosfetState, value);
        }

        private bool _mosfetTop = false;
        /// <summary>
        /// Bit 0x01 of MosfetState.
        /// </summary>
        public bool MosfetTop
        {
            get => _mosfetTop;
            set => SetProperty(ref _mosfetTop, value);
        }

        private bool _mosfetBottom = false;
        /// <summary>
        /// Bit 0x02 of MosfetState.
        /// </summary>
        public bool MosfetBottom
        {
            get => _mosfetBottom;
            set => SetProperty(ref _mosfetBottom, value);
        }

        private bool _mosfetPrecharge = false;
        /// <summary>
        /// Bit 0x04 of MosfetState.
        /// </summary>
        public bool MosfetPrecharge
        {
            get => _mosfetPrecharge;
            set => SetProperty(ref _mosfetPrecharge, value);
        }

        // ── Interrupt Counters ────────────────────────────────────────────
        private ushort _inaInterruptCounter = 0;
        /// <summary>
        /// This counter and the rest of this interrupt group are written only by
        /// Fetch51DebugInfoAsync.
        /// </summary>
        public ushort InaInterruptCounter
        {
            get => _inaInterruptCounter;
            set => SetProperty(ref _inaInterruptCounter, value);
        }

        private ushort _cmuInterruptAlertCounter = 0;
        public ushort CmuInterruptAlertCounter
        {
            get => _cmuInterruptAlertCounter;
            set => SetProperty(ref _cmuInterruptAlertCounter, value);
        }

        private ushort _gyroInterruptCounter = 0;
        public ushort GyroInterruptCounter
        {
            get => _gyroInterruptCounter;
            set => SetProperty(ref _gyroInterruptCounter, value);
        }

        private ushort _scChgFlagInterruptCounter = 0;
        public ushort ScChgFlagInterruptCounter
        {
            get => _scChgFlagInterruptCounter;
            set => SetProperty(ref _scChgFlagInterruptCounter, value);
        }

        private ushort _scDschgFlagInterruptCounter = 0;
        public ushort ScDschgFlagInterruptCounter
        {
            get => _scDschgFlagInterruptCounter;
            set => SetProperty(ref _scDschgFlagInterruptCounter, value);
        }

        private ushort _scPrchgFlagInterruptCounter = 0;
        public ushort ScPrchgFlagInterruptCounter
        {
            get => _scPrchgFlagInterruptCounter;
            set => SetProperty(ref _scPrchgFlagInterruptCounter, value);
        }

        private ushort _scChgControllerFlagCounter = 0;
        public ushort ScChgControllerFlagCounter
        {
            get => _scChgControllerFlagCounter;
            set => SetProperty(ref _scChgControllerFlagCounter, value);
        }

        private ushort _scDschgControllerFlagCounter = 0;
        public ushort ScDschgControllerFlagCounter
        {
            get => _scDschgControllerFlagCounter;
            set => SetProperty(ref _scDschgControllerFlagCounter, value);
        }

        private ushort _ocChgFlagInterruptCounter = 0;
        public ushort OcChgFlagInterruptCounter
        {
            get => _ocChgFlagInterruptCounter;
            set => SetProperty(ref _ocChgFlagInterruptCounter, value);
        }

        private ushort _ocDschgFlagInterruptCounter = 0;
        public ushort OcDschgFlagInterruptCounter
        {
            get => _ocDschgFlagInterruptCounter;
            set => SetProperty(ref _ocDschgFlagInterruptCounter, value);
        }

        // ── MCU Reset Diagnostics ────────────────────────────────────────
        private string _mcuResetReason = "Not loaded";
        /// <summary>
        /// Shows the raw reset-reason word as eight uppercase hex digits, for example 26 becomes
        /// "0x0000001A". The bits are not decoded anywhere in this class.
        /// </summary>
        public string McuResetReason
        {
            get => _mcuResetReason;
            set => SetProperty(ref _mcuResetReason, value);
        }

        private ushort _mcuResetTotalCounter = 0;
        /// <summary>
        /// This counter and the per-cause counters below are filled by PopulateMcuResetDiagnostics
        /// from any of the three sources.
        /// </summary>
        public ushort McuResetTotalCounter
        {
            get => _mcuResetTotalCounter;
            set => SetProperty(ref _mcuResetTotalCounter, value);
        }

        private ushort _mcuPowerOnResetCounter = 0;
        public ushort McuPowerOnResetCounter
        {
            get => _mcuPowerOnResetCounter;
            set => SetProperty(ref _mcuPowerOnResetCounter, value);
        }

        private ushort _mcuExternalPinResetCounter = 0;
        public ushort McuExternalPinResetCounter
        {
            get => _mcuExternalPinResetCounter;
            set => SetProperty(ref _mcuExternalPinResetCounter, value);
        }

        private ushort _mcuWatchdogResetCounter = 0;
        public ushort McuWatchdogResetCounter
        {
            get => _mcuWatchdogResetCounter;
            set => SetProperty(ref _mcuWatchdogResetCounter, value);
        }

        private ushort _mcuMultipleResetCounter = 0;
        public ushort McuMultipleResetCounter
        {
            get => _mcuMultipleResetCounter;
            set => SetProperty(ref _mcuMultipleResetCounter, value);
        }

        private ushort _mcuUndefinedResetCounter = 0;
        public ushort McuUndefinedResetCounter
        {
            get => _mcuUndefinedResetCounter;
            set => SetProperty(ref _mcuUndefinedResetCounter, value);
        }

        private string _mcuResetTimestamp = "Not loaded";
        /// <summary>
        /// Either a UTC date-time string, "No reset recorded" when the device reports zero, or "Not
        /// loaded" before any fetch.
        /// </summary>
        public string McuResetTimestamp
        {
            get => _mcuResetTimestamp;
            set => SetProperty(ref _mcuResetTimestamp, value);
        }

        // ── Capacity Diagnostics ──────────────────────────────────────────
        private ushort _realCapacity = 0;
        /// <summary>
        /// Raw capacity value from the 51 V response, in hundredths of an ampere-hour, as
        /// RealCapacityDisplay's division by 100 shows.
        /// </summary>
        public ushort RealCapacity
        {
            get => _realCapacity;
            set => SetProperty(ref _realCapacity, value);
        }

        private string _realCapacityDisplay = "—";
        /// <summary>
        /// Formatted from RealCapacity divided by 100 with two decimals in the current culture, so
        /// a raw value of 12345 shows as "123.45 Ah".
        /// </summary>
        public string RealCapacityDisplay
        {
            get => _realCapacityDisplay;
            set => SetProperty(ref _realCapacityDisplay, value);
        }

        private byte _realAvgSoc = 0;
        public byte RealAvgSoc
        {
            get => _realAvgSoc;
            set => SetProperty(ref _realAvgSoc, value);
        }

        private byte _realMaxSoc = 0;
        public byte RealMaxSoc
        {
            get => _realMaxSoc;
            set => SetProperty(ref _realMaxSoc, value);
        }

        private byte _realMinSoc = 0;
        public byte RealMinSoc
        {
            get => _realMinSoc;
            set => SetProperty(ref _realMinSoc, value);
        }

        private ushort _cmuReinitCounter = 0;
        public ushort CmuReinitCounter
        {
            get => _cmuReinitCounter;
            set => SetProperty(ref _cmuReinitCounter, value);
        }

        // ── Telemetry & Connection Diagnostics ────────────────────────────
        private byte _telemetryStatus = 0;
        /// <summary>
        /// Raw telemetry status byte. TelemetryStatusText maps 0, 1 and 2 to words and shows any
        /// other value as hex.
        /// </summary>
        public byte TelemetryStatus
        {
            get => _telemetryStatus;
            set => SetProperty(ref _telemetryStatus, value);
        }

        private string _telemetryStatusText = "Not loaded";
        /// <summary>
        /// Derived from TelemetryStatus in Fetch51DebugInfoAsync. A raw value of 5 shows as
        /// "Unknown (0x05)".
        /// </summary>
        public string TelemetryStatusText
        {
            get => _telemetryStatusText;
            set => SetProperty(ref _telemetryStatusText, value);
        }

        private uint _telemetryConnectCounter = 0;
        public uint TelemetryConnectCounter
        {
            get => _telemetryConnectCounter;
            set => SetProperty(ref _telemetryConnectCounter, value);
        }

        private uint _telemetryDisconnectCounter = 0;
        public uint TelemetryDisconnectCounter
        {
            get => _telemetryDisconnectCounter;
            set => SetProperty(ref _telemetryDisconnectCounter, value);
        }

        private ushort _signalStrength = 0;
        public ushort SignalStrength
        {
            get => _signalStrength;
            set => SetProperty(ref _signalStrength, value);
        }

        // ── VBUS & Energy Diagnostics ─────────────────────────────────────
        private byte _inaVbusVoltage = 0;
        /// <summary>
        /// A single byte, so whole volts only, in the range 0–255. InaVbusVoltageDisplay appends "
        /// V" without scaling.
        /// </summary>
        public byte InaVbusVoltage
        {
            get => _inaVbusVoltage;
            set => SetProperty(ref _inaVbusVoltage, value);
        }

        private string _inaVbusVoltageDisplay = "—";
        public string InaVbusVoltageDisplay
        {
            get => _inaVbusVoltageDisplay;
            set => SetProperty(ref _inaVbusVoltageDisplay, value);
        }

        private byte _ocvSoc = 0;
        public byte OcvSoc
        {
            get => _ocvSoc;
            set => SetProperty(ref _ocvSoc, value);
        }

        private byte _dischargeEnergyOverflowCounter = 0;
        public byte DischargeEnergyOverflowCounter
        {
            get => _dischargeEnergyOverflowCounter;
            set => SetProperty(ref _dischargeEnergyOverflowCounter, value);
        }

        private byte _socCalibrationStatus = 0;
        /// <summary>
        /// Bit field from the 51 V response. Bits 0x01, 0x02, 0x04 and 0x08 feed the four SocCalib
        /// flags below.
        /// </summary>
        public byte SocCalibrationStatus
        {
            get => _socCalibrationStatus;
            set => SetProperty(ref _socCalibrationStatus, value);
        }

        private bool _socCalibOcvDone = false;
        public bool SocCalibOcvDone
        {
            get => _socCalibOcvDone;
            set => SetProperty(ref _socCalibOcvDone, value);
        }

        private bool _socCalibFullChargeDone = false;
        public bool SocCalibFullChargeDone
        {
            get => _socCalibFullChargeDone;
            set => SetProperty(ref _socCalibFullChargeDone, value);
        }

        private bool _socCalibEmptyDischargeDone = false;
        public bool SocCalibEmptyDischargeDone
        {
            get => _socCalibEmptyDischargeDone;
            set => SetProperty(ref _socCalibEmptyDischargeDone, value);
        }

        private bool _socCalibComplete = false;
        public bool SocCalibComplete
        {
            get => _socCalibComplete;
            set => SetProperty(ref _socCalibComplete, value);
        }

        // ── Inverter CAN Diagnostics ─────────────────────────────────────
        private bool _hasInverterCanDiagnostics = false;
        /// <summary>
        /// True only when the 51 V response carries the inverter reinit counter. That single field
        /// decides visibility for the whole group, and the other inverter counters fall back to 0
        /// when null.
        /// </summary>
        public bool HasInverterCanDiagnostics
        {
            get => _hasInverterCanDiagnostics;
            set => SetProperty(ref _hasInverterCanDiagnostics, value);
        }

        private ushort _inverterCanCommReinitCounter = 0;
        public ushort InverterCanCommReinitCounter
        {
            get => _inverterCanCommReinitCounter;
            set => SetProperty(ref _inverterCanCommReinitCounter, value);
        }

        private ushort _inverterTxPassCounter = 0;
        public ushort InverterTxPassCounter
        {
            get => _inverterTxPassCounter;
            set => SetProperty(ref _inverterTxPassCounter, value);
        }

        private ushort _inverterRxFailCounter = 0;
        public ushort InverterRxFailCounter
        {
            get => _inverterRxFailCounter;
            set => SetProperty(ref _inverterRxFailCounter, value);
        }

        private ushort _inverterRxPassCounter = 0;
        public ushort InverterRxPassCounter
        {
            get => _inverterRxPassCounter;
            set => SetProperty(ref _inverterRxPassCounter, value);
        }

        private ushort _inverterRxCrcFailCounter = 0;
        public ushort InverterRxCrcFailCounter
        {
            get => _inverterRxCrcFailCounter;
            set => SetProperty(ref _inverterRxCrcFailCounter, value);
        }

        // ── Precharge Diagnostics (V3 packs only) ─────────────────────────
        private bool _hasPrechargeLog = false;
        /// <summary>
        /// Requires both precharge data in the 51 V response and a dashboard protocol version of
        /// exactly 3 from the separate dashboard read.
        /// </summary>
        public bool HasPrechargeLog
        {
            get => _hasPrechargeLog;
            set => SetProperty(ref _hasPrechargeLog, value);
        }

        private ushort _excessEnergyJ = 0;
        /// <summary>
        /// Falls back to 0 when the response has no precharge data, so a zero here does not by
        /// itself mean the value was reported.
        /// </summary>
        public ushort ExcessEnergyJ
        {
            get => _excessEnergyJ;
            set => SetProperty(ref _excessEnergyJ, value);
        }

        private string _energyCheckDisplay = "—";
        /// <summary>
        /// "PASS" or "FAIL" text. A missing value counts as false, so an absent energy check shows
        /// "FAIL".
        /// </summary>
        public string EnergyCheckDisplay
        {
            get => _energyCheckDisplay;
            set => SetProperty(ref _energyCheckDisplay, value);
        }

        private string _voltageCheckDisplay = "—";
        public string VoltageCheckDisplay
        {
            get => _voltageCheckDisplay;
            set => SetProperty(ref _voltageCheckDisplay, value);
        }

        private string _energyOverloadDisplay = "—";
        /// <summary>
        /// Inverted relative to the check fields: the error flag being true shows "FAIL", and a
        /// missing flag shows "PASS".
        /// </summary>
        public string EnergyOverloadDisplay
        {
            get => _energyOverloadDisplay;
            set => SetProperty(ref _energyOverloadDisplay, value);
        }

        private string _incompleteDisplay = "—";
        public string IncompleteDisplay
        {
            get => _incompleteDisplay;
            set => SetProperty(ref _incompleteDisplay, value);
        }

        private string _reservedBytesHex = string.Empty;
        /// <summary>
        /// Uppercase hex with no separators, or empty when the response had no reserved bytes.
        /// </summary>
        public string ReservedBytesHex
        {
            get => _reservedBytesHex;
            set => SetProperty(ref _reservedBytesHex, value);
        }

        /// <summary>
        /// Computed from ReservedBytesHex, which raises only its own change, so every writer of
        /// ReservedBytesHex must also raise this property by hand.
        /// </summary>
        public bool HasReservedBytes => !string.IsNullOrEmpty(ReservedBytesHex);

        // ── EV Debug Info — Fault Counters ───────────────────────────────
        private ushort _evIsolationFailCounter = 0;
        /// <summary>
        /// This counter and the other EV properties below are written by both the EV serial fetch
        /// and OnCanDebugUpdated, so they show whichever source updated last.
        /// </summary>
        public ushort EvIsolationFailCounter
        {
            get => _evIsolationFailCounter;
            set => SetProperty(ref _evIsolationFailCounter, value);
        }

        private ushort _evCanUdsRequestCounter = 0;
        public ushort EvCanUdsRequestCounter
        {
            get => _evCanUdsRequestCounter;
            set => SetProperty(ref _evCanUdsRequestCounter, value);
        }

        private ushort _evContactorDriverFailCounter = 0;
        public ushort EvContactorDriverFailCounter
        {
            get => _evContactorDriverFailCounter;
            set => SetProperty(ref _evContactorDriverFailCounter, value);
        }

        private ushort _evRtcFailCounter = 0;
        public ushort EvRtcFailCounter
        {
            get => _evRtcFailCounter;
            set => SetProperty(ref _evRtcFailCounter, value);
        }

        private ushort _evEepromFailCounter = 0;
        public ushort EvEepromFailCounter
        {
            get => _evEepromFailCounter;
            set => SetProperty(ref _evEepromFailCounter, value);
        }

        private ushort _evSbcFailCounter = 0;
        public ushort EvSbcFailCounter
        {
            get => _evSbcFailCounter;
            set => SetProperty(ref _evSbcFailCounter, value);
        }

        private ushort _evLoadSwitchFailCounter = 0;
        public ushort EvLoadSwitchFailCounter
        {
            get => _evLoadSwitchFailCounter;
            set => SetProperty(ref _evLoadSwitchFailCounter, value);
        }

        private ushort _evExternalFlashFailCounter = 0;
        public ushort EvExternalFlashFailCounter
        {
            get => _evExternalFlashFailCounter;
            set => SetProperty(ref _evExternalFlashFailCounter, value);
        }

        // ── EV Debug Info — AFE Diagnostics ──────────────────────────────
        private byte _evNumberOfAfes = 0;
        /// <summary>
        /// Count reported by the device. EvAfeCounters gets one item per AFE up to this count.
        /// </summary>
        public byte EvNumberOfAfes
        {
            get => _evNumberOfAfes;
            set => SetProperty(ref _evNumberOfAfes, value);
        }

        private ObservableCollection<PeripheralCounter> _evAfeCounters = new();
        public ObservableCollection<PeripheralCounter> EvAfeCounters
        {
            get => _evAfeCounters;
            set => SetProperty(ref _evAfeCounters, value);
        }

        private ushort _evSixSixFiveFailCounter = 0;
        /// <summary>
        /// Fed from the SixSixFiveFailCounter field of a serial response, or Fail665Cnt of a
        /// streamed snapshot.
        /// </summary>
        public ushort EvSixSixFiveFailCounter
        {
            get => _evSixSixFiveFailCounter;
            set => SetProperty(ref _evSixSixFiveFailCounter, value);
        }

        // ── EV Debug Info — Contactor ─────────────────────────────────────
        private byte _evContactorState = 0;
        /// <summary>
        /// Raw EV contactor byte. Bits 0x01 to 0x40 decode into K1–K4, precharge, cooling and
        /// heating, so 0x13 sets K1, K2 and EvContactorPrecharge.
        /// </summary>
        public byte EvContactorState
        {
            get => _evContactorState;
            set => SetProperty(ref _evContactorState, value);
        }

        private bool _evContactorK1 = false;
        public bool EvContactorK1
        {
            get => _evContactorK1;
            set => SetProperty(ref _evContactorK1, value);
        }

        private bool _evContactorK2 = false;
        public bool EvContactorK2
        {
            get => _evContactorK2;
            set => SetProperty(ref _evContactorK2, value);
        }

        private bool _evContactorK3 = false;
        public bool EvContactorK3
        {
            get => _evContactorK3;
            set => SetProperty(ref _evContactorK3, value);
        }

        private bool _evContactorK4 = false;
        public bool EvContactorK4
        {
            get => _evContactorK4;
            set => SetProperty(ref _evContactorK4, value);
        }

        private bool _evContactorPrecharge = false;
        public bool EvContactorPrecharge
        {
            get => _evContactorPrecharge;
            set => SetProperty(ref _evContactorPrecharge, value);
        }

        private bool _evCoolingStatus = false;
        /// <summary>
        /// Cooling (0x20) and heating (0x40) are decoded from the same EvContactorState byte as the
        /// contactors.
        /// </summary>
        public bool EvCoolingStatus
        {
            get => _evCoolingStatus;
            set => SetProperty(ref _evCoolingStatus, value);
        }

        private bool _evHeatingStatus = false;
        public bool EvHeatingStatus
        {
            get => _evHeatingStatus;
            set => SetProperty(ref _evHeatingStatus, value);
        }

        private ushort _evEltelioRequestCounter = 0;
        /// <summary>
        /// Filled from XbbRequestCounter in the serial response or XbbReqCnt in a snapshot.
        /// </summary>
        public ushort EvEltelioRequestCounter
        {
            get => _evEltelioRequestCounter;
            set => SetProperty(ref _evEltelioRequestCounter, value);
        }

        private ushort _evChargerTriggerCounter = 0;
        public ushort EvChargerTriggerCounter
        {
            get => _evChargerTriggerCounter;
            set => SetProperty(ref _evChargerTriggerCounter, value);
        }

        private ushort _evDischargeTriggerCounter = 0;
        public ushort EvDischargeTriggerCounter
        {
            get => _evDischargeTriggerCounter;
            set => SetProperty(ref _evDischargeTriggerCounter, value);
        }

        // ── EV Debug Info — CMU Diagnostics ──────────────────────────────
        private byte _evNumberOfCmus = 0;
        /// <summary>
        /// Count reported by the device. EvCmuCounters gets one item per CMU.
        /// </summary>
        public byte EvNumberOfCmus
        {
            get => _evNumberOfCmus;
            set => SetProperty(ref _evNumberOfCmus, value);
        }

        private ObservableCollection<PeripheralCounter> _evCmuCounters = new();
        /// <summary>
        /// Each item holds one CMU's interrupt alert count, stored in the FailCount field.
        /// </summary>
        public ObservableCollection<PeripheralCounter> EvCmuCounters
        {
            get => _evCmuCounters;
            set => SetProperty(ref _evCmuCounters, value);
        }

        // ── EV Debug Info — SOC Calibration ──────────────────────────────
        private byte _evSocCalibrationStatus = 0;
        /// <summary>
        /// Same bit layout as the 51 V SocCalibrationStatus: 0x01 OCV, 0x02 full charge, 0x04 empty
        /// discharge, 0x08 calibration done.
        /// </summary>
        public byte EvSocCalibrationStatus
        {
            get => _evSocCalibrationStatus;
            set => SetProperty(ref _evSocCalibrationStatus, value);
        }

        private bool _evOcvDone = false;
        public bool EvOcvDone
        {
            get => _evOcvDone;
            set => SetProperty(ref _evOcvDone, value);
        }

        private bool _evFullChargeDone = false;
        public bool EvFullChargeDone
        {
            get => _evFullChargeDone;
            set => SetProperty(ref _evFullChargeDone, value);
        }

        private bool _evEmptyDischargeDone = false;
        public bool EvEmptyDischargeDone
        {
            get => _evEmptyDischargeDone;
            set => SetProperty(ref _evEmptyDischargeDone, value);
        }

        private bool _evCalibrationDone = false;
        public bool EvCalibrationDone
        {
            get => _evCalibrationDone;
            set => SetProperty(ref _evCalibrationDone, value);
        }

        private byte _evTrueSoc = 0;
        public byte EvTrueSoc
        {
            get => _evTrueSoc;
            set => SetProperty(ref _evTrueSoc, value);
        }

        private byte _evOcvSoc = 0;
        public byte EvOcvSoc
        {
            get => _evOcvSoc;
            set => SetProperty(ref _evOcvSoc, value);
        }

        private ushort _evCmuReinitCounter = 0;
        public ushort EvCmuReinitCounter
        {
            get => _evCmuReinitCounter;
            set => SetProperty(ref _evCmuReinitCounter, value);
        }

        private ushort _evErrorRetryCounter = 0;
        public ushort EvErrorRetryCounter
        {
            get => _evErrorRetryCounter;
            set => SetProperty(ref _evErrorRetryCounter, value);
        }

        /// <summary>
        /// Null means the source reported no version. The EV serial fetch sets it from the
        /// response, while streamed and UDS snapshots and ClearDisplayValues set it back to null.
        /// The setter is private, and a change must refresh the four computed properties that
        /// branch on it.
        /// </summary>
        private byte? _evPackVersion;
        public byte? EvPackVersion
        {
            get => _evPackVersion;
            private set
            {
                if (SetProperty(ref _evPackVersion, value))
                {
                    OnPropertyChanged(nameof(HasEvDebugSenseReadings));
                    OnPropertyChanged(nameof(DebugInfoVersionDisplay));
                    OnPropertyChanged(nameof(EvIsolationResistanceDisplay));
                    OnPropertyChanged(nameof(EvShuntDisplay));
                }
            }
        }

        /// <summary>
        /// Shows the version number, or "Legacy / unversioned" when EvPackVersion is null.
        /// </summary>
        public string DebugInfoVersionDisplay =>
            EvPackVersion?.ToString() ?? "Legacy / unversioned";

        /// <summary>Hidden when the pack reports a debug info version.</summary>
        public bool HasEvDebugSenseReadings => EvPackVersion is null;

        /// <summary>
        /// The stored number is never rescaled, only relabelled: 500 shows as "500 kΩ" when a pack
        /// version is present, and as "500 Ohms" when it is not.
        /// </summary>
        public string EvIsolationResistanceDisplay =>
            $"{EvIsolationResistance} {(EvPackVersion is not null ? "kΩ" : "Ohms")}";

        /// <summary>
        /// Same relabelling as the isolation display: the same number reads as Ω with a version and
        /// uOhms without.
        /// </summary>
        public string EvShuntDisplay =>
            $"{EvShuntValue} {(EvPackVersion is not null ? "Ω" : "uOhms")}";

        private uint _evIsolationResistance = 0;
        /// <summary>
        /// Raises EvIsolationResistanceDisplay as well, because that string embeds this value.
        /// </summary>
        public uint EvIsolationResistance
        {
            get => _evIsolationResistance;
            set
            {
                if (SetProperty(ref _evIsolationResistance, value))
                    OnPropertyChanged(nameof(EvIsolationResistanceDisplay));
            }
        }

        private uint _evHvSense = 0;
        /// <summary>
        /// Raw reading with no scaling or unit applied in this class.
        /// </summary>
        public uint EvHvSense
        {
            get => _evHvSense;
            set => SetProperty(ref _evHvSense, value);
        }

        private uint _evLoadSense = 0;
        public uint EvLoadSense
        {
            get => _evLoadSense;
            set => SetProperty(ref _evLoadSense, value);
        }

        private uint _evBatterySense = 0;
        public uint EvBatterySense
        {
            get => _evBatterySense;
            set => SetProperty(ref _evBatterySense, value);
        }

        private ushort _evNtcBetaValue = 0;
        public ushort EvNtcBetaValue
        {
            get => _evNtcBetaValue;
            set => SetProperty(ref _evNtcBetaValue, value);
        }

        private ushort _evShuntValue = 0;
        /// <summary>
        /// Also raises EvShuntDisplay, which embeds this value next to a unit chosen from
        /// EvPackVersion.
        /// </summary>
        public ushort EvShuntValue
        {
            get => _evShuntValue;
            set
            {
                if (SetProperty(ref _evShuntValue, value))
                    OnPropertyChanged(nameof(EvShuntDisplay));
            }
        }

        private byte _evPyroFuseGpioStatus = 0;
        public byte EvPyroFuseGpioStatus
        {
            get => _evPyroFuseGpioStatus;
            set => SetProperty(ref _evPyroFuseGpioStatus, value);
        }

        private byte _evSystemFunctionStatus = 0;
        /// <summary>
        /// Raw bit field. 0x01 feeds EvCrashInput, 0x02 EvServiceOff and 0x04 EvInterlockedLoop.
        /// </summary>
        public byte EvSystemFunctionStatus
        {
            get => _evSystemFunctionStatus;
            set => SetProperty(ref _evSystemFunctionStatus, value);
        }

        private bool _evCrashInput = false;
        public bool EvCrashInput
        {
            get => _evCrashInput;
            set => SetProperty(ref _evCrashInput, value);
        }

        private bool _evServiceOff = false;
        public bool EvServiceOff
        {
            get => _evServiceOff;
            set => SetProperty(ref _evServiceOff, value);
        }

        private bool _evInterlockedLoop = false;
        public bool EvInterlockedLoop
        {
            get => _evInterlockedLoop;
            set => SetProperty(ref _evInterlockedLoop, value);
        }

        /// <summary>
        /// The order must match SelectedBoardTypeIndex, where 0 means 51 V and 1 means EV.
        /// </summary>
        public ObservableCollection<string> BoardTypeOptions { get; } = new()
        {
            "51 V",
            "EV"
        };

        /// <summary>
        /// Filled in the constructor with "Pack 1" to "Pack 16". Combo index i corresponds to pack
        /// number i + 1.
        /// </summary>
        public ObservableCollection<string> PackOptions { get; } = new();

        /// <summary>
        /// Starts FetchDebugInfoAsync without awaiting it.
        /// </summary>
        public ICommand FetchDebugInfoCommand { get; }

        // ── Constructor ───────────────────────────────────────────────────
        public DebugInfoViewModel(
            BmsClient bmsClient,
            ISerialService serialService,
            ICanTelemetryService canTelemetryService,
            ConnectionContext connectionContext,
            UdsClient? udsClient = null)
        {
            // Every dependency except the UDS client is required and checked here.
            _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _canTelemetryService = canTelemetryService ?? throw new ArgumentNullException(nameof(canTelemetryService));
            _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));
            _udsClient = udsClient;

            // Sixteen entries, so the valid pack numbers are 1 through 16 and combo indices 0
            // through 15.
            for (int pack = 1; pack <= 16; pack++)
                PackOptions.Add($"Pack {pack}");

            // The returned task is discarded. Errors from the fetch itself are turned into status
            // text inside FetchDebugInfoAsync's try blocks.
            FetchDebugInfoCommand = new RelayCommand<object>(_ => { _ = FetchDebugInfoAsync(); }, null);

            // The handler may be raised off the UI thread, which is why OnCanDebugUpdated posts
            // its work to the UI dispatcher.
            _canTelemetryService.OnDebugUpdated += OnCanDebugUpdated;

            // Starts in EV mode for a CanUds connection, because the CAN-UDS fetch only serves EV
            // data.
            if (_connectionContext.CurrentConnectionType == ConnectionType.CanUds)
                SelectedBoardTypeIndex = 1;
        }

        /// <summary>
        /// Only a disconnect changes anything. Connecting leaves the values as they are until the
        /// next fetch or stream update.
        /// </summary>
        public void OnConnectionStateChanged(Core.Connection.AppConnectionState state)
        {
            if (!state.IsConnected)
                ClearDisplayValues();
        }

        /// <summary>
        /// Resets the status, timestamps, peripheral lists, MCU reset fields, text displays,
        /// inverter group and precharge group. EV scalar counters, the device and interrupt
        /// counters and the mosfet flags are not touched here, and with HasData false they keep
        /// their last values.
        /// </summary>
        private void ClearDisplayValues()
        {
            IsLoading = false;
            HasData = false;
            // Returns the EV unit labels to their legacy form and makes the sense readings visible
            // again.
            EvPackVersion = null;
            StatusMessage = "Connect to BMS and click 'Fetch Debug Info' to view diagnostics";
            LastRefreshTime = "Not loaded";
            NumberOfTasks = 0;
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
            HasPrechargeLog = false;
            ExcessEnergyJ = 0;
            EnergyCheckDisplay = "—";
            VoltageCheckDisplay = "—";
            EnergyOverloadDisplay = "—";
            IncompleteDisplay = "—";
            ReservedBytesHex = string.Empty;
            // HasReservedBytes has no setter, so it must be raised explicitly after
            // ReservedBytesHex changes.
            OnPropertyChanged(nameof(HasReservedBytes));
        }

        /// <summary>
        /// Picks one transport, checked in this order: the UDS request path, then the CAN stream,
        /// then serial. isCanConnected reflects the telemetry stream connection. isCanUdsConnected reflects a
        /// CanUds connection type with a UDS client present. When both hold, the UDS request wins
        /// because it is tested first.
        /// </summary>
        private async Task FetchDebugInfoAsync()
        {
            // Telemetry stream connection state, independent of whether any UDS request path
            // exists.
            var isCanConnected = _canTelemetryService.IsConnected;
            var isSerial = _serialService.IsConnected;
            // True only for a CanUds connection type with a UDS client present. When this holds it
            // wins even if the stream or serial is also connected, because it is tested first.
            var isCanUdsConnected = _connectionContext.CurrentConnectionType == ConnectionType.CanUds
                && _udsClient != null;

            // With no source available the method ends without setting IsLoading, so no loading
            // indicator flashes.
            if (!isCanConnected && !isSerial && !isCanUdsConnected)
            {
                StatusMessage = "Not connected - please connect to BMS first";
                HasData = false;
                return;
            }

            if (isCanUdsConnected)
            {
                // CAN-UDS only carries EV data, so the board type is switched to EV before
                // fetching.
                if (!IsEvMode)
                    SelectedBoardTypeIndex = 1;

                if (!IsEvMode)
                {
                    StatusMessage = "51 V debug info not available over CAN-UDS - use UART connection";
                    HasData = false;
                    return;
                }

                try
                {
                    IsLoading = true;
                    StatusMessage = "Fetching debug info via CAN-UDS...";

                    // Values arrive through OnCanDebugUpdated's posted callback, which can run
                    // after the status lines below and replace the status text with its own
                    // streaming message.
                    await FetchCanUdsDebugInfoAsync();

                    LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
                    StatusMessage = "Debug info loaded successfully";
                    HasData = true;
                }
                catch (TimeoutException)
                {
                    // A timeout gets its own message. Any other failure, including a UDS negative
                    // response, falls to the general catch and shows the exception text.
                    StatusMessage = "Debug info read timeout - check BMS connection";
                    HasData = false;
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Debug info error: {ex.Message}";
                    HasData = false;
                }
                finally { IsLoading = false; }
                // Returning here keeps a serial connection from also being queried after a UDS
                // fetch.
                return;
            }

            // The stream path sends no request: EV data only arrives through the OnDebugUpdated
            // event. HasData is left as is in EV mode, so previously streamed values stay visible.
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

            // Reached only when serial is the connection, since every other combination returned
            // above.
            try
            {
                IsLoading = true;
                StatusMessage = "Fetching debug info...";

                // The selected board type, not the device, decides which request and response
                // layout is used.
                if (IsEvMode)
                    await FetchEvDebugInfoAsync();
                else
                    await Fetch51DebugInfoAsync();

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
        /// Requests the 51 V debug record for the selected pack, optionally reads the dashboard to
        /// learn the protocol version, then writes every 51 V group. It also clears the EV CAN list
        /// so stale EV data is not shown.
        /// </summary>
        private async Task Fetch51DebugInfoAsync()
        {
            var debugInfo = await _bmsClient.GetDebugInfoAsync(PackSubIndex);

            byte? realtimeVersion = null;
            // The dashboard read happens only when the response carries precharge data, and its
            // version alone decides HasPrechargeLog. A timeout or InvalidOperationException leaves
            // the version null, which hides the precharge log without failing the fetch. Any other
            // exception propagates and aborts the whole fetch.
            if (debugInfo.ExcessEnergy_J is not null)
            {
                try
                {
                    var dashboard = await _bmsClient.GetDashboardSnapshotAsync(PackSubIndex);
                    realtimeVersion = dashboard.EltelioProtocolVersion;
                }
                catch (TimeoutException)
                {
                    // Optional cross-check; debug response version is authoritative
                }
                catch (InvalidOperationException)
                {
                }
            }

            // The loop indexes TaskDurations and TaskErrorCounters up to NumberOfTasks. A shorter
            // array throws, and FetchDebugInfoAsync reports that as an error.
            NumberOfTasks = debugInfo.NumberOfTasks;
            TaskDiagnostics.Clear();
            for (int i = 0; i < debugInfo.NumberOfTasks; i++)
            {
                // Task numbers are 1-based for display, so array index 0 becomes Task 1.
                TaskDiagnostics.Add(new TaskDiagnosticItem
                {
                    TaskNumber = i + 1,
                    Duration = debugInfo.TaskDurations[i],
                    ErrorCount = debugInfo.TaskErrorCounters[i]
                });
            }

            // Sets all four counts and rebuilds the UART, SPI and I2C lists. The CAN list is left
            // to the caller because the 51 V and EV item shapes differ.
            PopulateSharedPeripherals(
                debugInfo.NumberOfUarts, debugInfo.UartFailCounters,
                debugInfo.NumberOfSpis, debugInfo.SpiFailCounters,
                debugInfo.NumberOfCans, debugInfo.CanFailCounters,
                debugInfo.NumberOfI2cs, debugInfo.I2cFailCounters);

            CanCounters.Clear();
            for (int i = 0; i < debugInfo.NumberOfCans; i++)
            {
                // Like the other peripheral loops, this assumes CanFailCounters holds at least
                // NumberOfCans entries.
                CanCounters.Add(new PeripheralCounter { Index = i, FailCount = debugInfo.CanFailCounters[i] });
            }

            // Cleared so a previous EV result does not appear next to 51 V data.
            EvCanCounters.Clear();

            InaSpiFailCounter = debugInfo.InaSpiFailCounter;
            InaResetCounter = debugInfo.InaResetCounter;
            RtcFailCounter = debugInfo.RtcFailCounter;
            EepromFailCounter = debugInfo.EepromFailCounter;
            GyroSensorFailCounter = debugInfo.GyroSensorFailCounter;
            HumiditySensorFailCounter = debugInfo.HumiditySensorFailCounter;
            ExternalFlashFailCounter = debugInfo.ExternalFlashFailCounter;
            AfeFailCounter = debugInfo.AfeFailCounter;
            MosfetState = debugInfo.MosfetState;
            // Decodes the MOSFET bitmask: a raw value of 0x06 sets bottom and precharge and clears
            // top.
            MosfetTop = (debugInfo.MosfetState & 0x01) != 0;
            MosfetBottom = (debugInfo.MosfetState & 0x02) != 0;
            MosfetPrecharge = (debugInfo.MosfetState & 0x04) != 0;
            InaInterruptCounter = debugInfo.InaInterruptCounter;
            CmuInterruptAlertCounter = debugInfo.CmuInterruptAlertCounter;
            GyroInterruptCounter = debugInfo.GyroInterruptCounter;
            ScChgFlagInterruptCounter = debugInfo.ScChgFlagInterruptCounter;
            ScDschgFlagInterruptCounter = debugInfo.ScDschgFlagInterruptCounter;
            ScPrchgFlagInterruptCounter = debugInfo.ScPrchgFlagInterruptCounter;
            ScChgControllerFlagCounter = debugInfo.ScChgControllerFlagCounter;
            ScDschgControllerFlagCounter = debugInfo.ScDschgControllerFlagCounter;
            OcChgFlagInterruptCounter = debugInfo.OcChgFlagInterruptCounter;
            OcDschgFlagInterruptCounter = debugInfo.OcDschgFlagInterruptCounter;

            PopulateMcuResetDiagnostics(
                debugInfo.McuResetReasonRaw,
                debugInfo.McuResetTotalCounter,
                debugInfo.McuPowerOnResetCounter,
                debugInfo.McuExternalPinResetCounter,
                debugInfo.McuWatchdogResetCounter,
                debugInfo.McuMultipleResetCounter,
                debugInfo.McuUndefinedResetCounter,
                debugInfo.McuResetReasonTimestamp);

            RealCapacity = debugInfo.RealCapacity;
            // Divides by 100.0 to get Ah with two decimals, so 5000 becomes "50.00 Ah".
            RealCapacityDisplay = $"{debugInfo.RealCapacity / 100.0:F2} Ah";
            RealAvgSoc = debugInfo.RealAvgSoc;
            RealMaxSoc = debugInfo.RealMaxSoc;
            RealMinSoc = debugInfo.RealMinSoc;
            CmuReinitCounter = debugInfo.CmuReinitCounter;

            TelemetryStatus = debugInfo.TelemetryStatus;
            // Raw status values 0 to 2 have fixed text, and anything else is shown as two-digit
            // hex.
            TelemetryStatusText = debugInfo.TelemetryStatus switch
            {
                0 => "Not Connected",
                1 => "Connected — No Communication",
                2 => "Connected and Communicating",
                _ => $"Unknown (0x{debugInfo.TelemetryStatus:X2})"
            };
            TelemetryConnectCounter = debugInfo.TelemetryConnectCounter;
            TelemetryDisconnectCounter = debugInfo.TelemetryDisconnectCounter;
            SignalStrength = debugInfo.SignalStrength;

            InaVbusVoltage = debugInfo.InaVbusVoltage;
            InaVbusVoltageDisplay = $"{debugInfo.InaVbusVoltage} V";
            OcvSoc = debugInfo.OcvSoc;
            DischargeEnergyOverflowCounter = debugInfo.DischargeEnergyOverflowCounter;

            SocCalibrationStatus = debugInfo.SocCalibrationStatus;
            // A status of 0x0B sets OCV, full charge and complete, and leaves empty discharge
            // false.
            SocCalibOcvDone = (debugInfo.SocCalibrationStatus & 0x01) != 0;
            SocCalibFullChargeDone = (debugInfo.SocCalibrationStatus & 0x02) != 0;
            SocCalibEmptyDischargeDone = (debugInfo.SocCalibrationStatus & 0x04) != 0;
            SocCalibComplete = (debugInfo.SocCalibrationStatus & 0x08) != 0;

            // Only the reinit counter's presence is checked. Each other inverter field uses 0 when
            // null.
            HasInverterCanDiagnostics = debugInfo.InverterCanCommReinitCounter is not null;
            InverterCanCommReinitCounter = debugInfo.InverterCanCommReinitCounter ?? 0;
            InverterTxPassCounter = debugInfo.InverterTxPassCounter ?? 0;
            InverterRxFailCounter = debugInfo.InverterRxFailCounter ?? 0;
            InverterRxPassCounter = debugInfo.InverterRxPassCounter ?? 0;
            InverterRxCrcFailCounter = debugInfo.InverterRxCrcFailCounter ?? 0;

            // All conditions must hold: precharge data of 120 with dashboard version 3 gives true,
            // while version 2 or a failed dashboard read gives false.
            HasPrechargeLog = debugInfo.ExcessEnergy_J is not null
                              && realtimeVersion is { } version
                              && version == 3;
            ExcessEnergyJ = debugInfo.ExcessEnergy_J ?? 0;
            // The null fallback to false produces "FAIL" for the two check fields but "PASS" for
            // the two error fields, so an absent record reads as failed checks with no errors.
            EnergyCheckDisplay = (debugInfo.EnergyCheck ?? false) ? "PASS" : "FAIL";
            VoltageCheckDisplay = (debugInfo.VoltageCheck ?? false) ? "PASS" : "FAIL";
            EnergyOverloadDisplay = (debugInfo.EnergyOverloadError ?? false) ? "FAIL" : "PASS";
            IncompleteDisplay = (debugInfo.IncompleteError ?? false) ? "FAIL" : "PASS";
            // Convert.ToHexString produces uppercase with no separators, so bytes 0x01 and 0xAB
            // become "01AB". An empty array yields an empty string, which hides the reserved
            // bytes.
            ReservedBytesHex = debugInfo.ReservedBytes.Length > 0
                ? Convert.ToHexString(debugInfo.ReservedBytes)
                : string.Empty;
            OnPropertyChanged(nameof(HasReservedBytes));
        }

        /// <summary>
        /// Requests the EV debug record over serial and writes every EV group plus the shared task,
        /// peripheral and MCU reset fields. It is the only path that sets a pack version, which
        /// switches the isolation and shunt labels to kΩ and Ω.
        /// </summary>
        private async Task FetchEvDebugInfoAsync()
        {
            var debugInfo = await _bmsClient.GetEvDebugInfoAsync(PackSubIndex);

            // Set before the sense values, and its setter refreshes the unit-dependent displays,
            // so the labels match the versioned response.
            EvPackVersion = debugInfo.PackVersion;
            NumberOfTasks = debugInfo.NumberOfTasks;
            TaskDiagnostics.Clear();
            for (int i = 0; i < debugInfo.NumberOfTasks; i++)
            {
                TaskDiagnostics.Add(new TaskDiagnosticItem
                {
                    TaskNumber = i + 1,
                    Duration = debugInfo.TaskDurations[i],
                    ErrorCount = debugInfo.TaskErrorCounters[i]
                });
            }

            PopulateSharedPeripherals(
                debugInfo.NumberOfUarts, debugInfo.UartFailCounters,
                debugInfo.NumberOfSpis, debugInfo.SpiFailCounters,
                debugInfo.NumberOfCans, debugInfo.CanFailCounters,
                debugInfo.NumberOfI2cs, debugInfo.I2cFailCounters);

            // CanCounters is cleared and each CAN gets the two-counter EV item. Both
            // CanRxQueueFailCounters and CanFailCounters must hold at least NumberOfCans entries.
            CanCounters.Clear();
            EvCanCounters.Clear();
            for (int i = 0; i < debugInfo.NumberOfCans; i++)
            {
                EvCanCounters.Add(new CanPeripheralCounter
                {
                    Index = i,
                    QueueFailCount = debugInfo.CanRxQueueFailCounters[i],
                    FailCount = debugInfo.CanFailCounters[i]
                });
            }

            EvIsolationFailCounter = debugInfo.IsolationFailCounter;
            EvCanUdsRequestCounter = debugInfo.CanUdsRequestCounter;
            EvContactorDriverFailCounter = debugInfo.ContactorDriverFailCounter;
            EvRtcFailCounter = debugInfo.RtcFailCounter;
            EvEepromFailCounter = debugInfo.EepromFailCounter;
            EvSbcFailCounter = debugInfo.SbcFailCounter;
            EvLoadSwitchFailCounter = debugInfo.LoadSwitchFailCounter;
            EvExternalFlashFailCounter = debugInfo.ExternalFlashFailCounter;

            EvNumberOfAfes = debugInfo.NumberOfAfes;
            EvAfeCounters.Clear();
            for (int i = 0; i < debugInfo.NumberOfAfes; i++)
            {
                EvAfeCounters.Add(new PeripheralCounter { Index = i, FailCount = debugInfo.AfeFailCounters[i] });
            }

            EvSixSixFiveFailCounter = debugInfo.SixSixFiveFailCounter;

            EvContactorState = debugInfo.ContactorState;
            // Same bit layout as the streamed snapshot: 0x01 to 0x08 for K1–K4, 0x10 precharge,
            // 0x20 cooling, 0x40 heating.
            EvContactorK1 = (debugInfo.ContactorState & 0x01) != 0;
            EvContactorK2 = (debugInfo.ContactorState & 0x02) != 0;
            EvContactorK3 = (debugInfo.ContactorState & 0x04) != 0;
            EvContactorK4 = (debugInfo.ContactorState & 0x08) != 0;
            EvContactorPrecharge = (debugInfo.ContactorState & 0x10) != 0;
            EvCoolingStatus = (debugInfo.ContactorState & 0x20) != 0;
            EvHeatingStatus = (debugInfo.ContactorState & 0x40) != 0;

            EvEltelioRequestCounter = debugInfo.XbbRequestCounter;
            EvChargerTriggerCounter = debugInfo.ChargerTriggerCounter;
            EvDischargeTriggerCounter = debugInfo.DischargeTriggerCounter;

            EvNumberOfCmus = debugInfo.NumberOfCmus;
            EvCmuCounters.Clear();
            for (int i = 0; i < debugInfo.NumberOfCmus; i++)
            {
                // CMU interrupt alert counts are stored in the FailCount field of the shared item
                // type.
                EvCmuCounters.Add(new PeripheralCounter { Index = i, FailCount = debugInfo.CmuInterruptAlertCounters[i] });
            }

            PopulateMcuResetDiagnostics(
                debugInfo.McuResetReasonRaw,
                debugInfo.McuResetTotalCounter,
                debugInfo.McuPowerOnResetCounter,
                debugInfo.McuExternalPinResetCounter,
                debugInfo.McuWatchdogResetCounter,
                debugInfo.McuMultipleResetCounter,
                debugInfo.McuUndefinedResetCounter,
                debugInfo.McuResetReasonTimestamp);

            EvSocCalibrationStatus = debugInfo.SocCalibrationStatus;
            // Bits 0x01 to 0x08 of the calibration status, decoded as in the 51 V path.
            EvOcvDone = (debugInfo.SocCalibrationStatus & 0x01) != 0;
            EvFullChargeDone = (debugInfo.SocCalibrationStatus & 0x02) != 0;
            EvEmptyDischargeDone = (debugInfo.SocCalibrationStatus & 0x04) != 0;
            EvCalibrationDone = (debugInfo.SocCalibrationStatus & 0x08) != 0;
            EvTrueSoc = debugInfo.TrueSoc;
            EvOcvSoc = debugInfo.OcvSoc;
            EvCmuReinitCounter = debugInfo.CmuReinitCounter;
            EvErrorRetryCounter = debugInfo.ErrorRetryCounter;

            // The setter raises EvIsolationResistanceDisplay, which uses the EvPackVersion set at
            // the start of this method for its unit.
            EvIsolationResistance = debugInfo.IsolationResistance;

            EvHvSense = debugInfo.HvSense;
            EvLoadSense = debugInfo.LoadSense;
            EvBatterySense = debugInfo.BatterySense;
            EvNtcBetaValue = debugInfo.NtcBetaValue;
            EvShuntValue = debugInfo.ShuntValue;
            EvPyroFuseGpioStatus = debugInfo.PyroFuseGpioStatus;
            EvSystemFunctionStatus = debugInfo.SystemFunctionStatus;
            // Decodes the system function byte: 0x05 sets crash input and interlocked loop and
            // clears service off.
            EvCrashInput = (debugInfo.SystemFunctionStatus & 0x01) != 0;
            EvServiceOff = (debugInfo.SystemFunctionStatus & 0x02) != 0;
            EvInterlockedLoop = (debugInfo.SystemFunctionStatus & 0x04) != 0;
        }

        /// <summary>
        /// Reads data identifier 0x4082 over UDS, checks the response header, strips it and parses
        /// the payload into the same snapshot type the CAN stream delivers. It then routes the
        /// snapshot through OnCanDebugUpdated, so UDS and streamed data share one update path.
        /// </summary>
        private async Task FetchCanUdsDebugInfoAsync()
        {
            if (_udsClient == null)
                throw new InvalidOperationException("UDS client not available");

            // The request goes out over ReadDataByIdentifier, whose positive response is 0x62
            // followed by the two identifier bytes.
            var response = await _udsClient.ReadDidAsync(0x4082);

            // Needs at least four bytes, so the three-byte header 62 40 82 must be followed by at
            // least one payload byte, and that header must match exactly.
            if (response.Length < 4 || response[0] != 0x62 || response[1] != 0x40 || response[2] != 0x82)
            {
                // A UDS negative response is 0x7F, the service id, then the negative response code
                // at index 2, so only three bytes are needed to report it.
                if (response.Length >= 3 && response[0] == 0x7F)
                {
                    var nrc = response[2];
                    throw new Exception($"UDS negative response: NRC=0x{nrc:X2}");
                }
                throw new Exception("Invalid UDS response format");
            }

            // Drops the three header bytes: a 50-byte response yields a 47-byte payload.
            var data = new byte[response.Length - 3];
            Array.Copy(response, 3, data, 0, data.Length);

            var snapshot = UdsDidParser.ParseDebugInfoDid(data);
            // The posted update is dropped if the board type is not EV when it runs.
            OnCanDebugUpdated(snapshot);
        }

        /// <summary>
        /// Overwrites the UART, SPI and I2C lists in place and sets the CAN count. Each fail array
        /// must have at least as many entries as its count, or indexing throws.
        /// </summary>
        private void PopulateSharedPeripherals(
            byte numUarts, ushort[] uartFails,
            byte numSpis, ushort[] spiFails,
            byte numCans, ushort[] canFails,
            byte numI2cs, ushort[] i2cFails)
        {
            NumberOfUarts = numUarts;
            UartCounters.Clear();
            for (int i = 0; i < numUarts; i++)
                UartCounters.Add(new PeripheralCounter { Index = i, FailCount = uartFails[i] });

            NumberOfSpis = numSpis;
            SpiCounters.Clear();
            for (int i = 0; i < numSpis; i++)
                SpiCounters.Add(new PeripheralCounter { Index = i, FailCount = spiFails[i] });

            // Only the count is set here. Callers fill CanCounters or EvCanCounters themselves.
            NumberOfCans = numCans;

            NumberOfI2cs = numI2cs;
            I2cCounters.Clear();
            for (int i = 0; i < numI2cs; i++)
                I2cCounters.Add(new PeripheralCounter { Index = i, FailCount = i2cFails[i] });
        }

        /// <summary>
        /// Writes the MCU reset group from raw values shared by all three sources. The timestamp is
        /// read as seconds since the Unix epoch and shown in UTC as yyyy-MM-dd HH:mm:ss. Zero is
        /// treated as "No reset recorded".
        /// </summary>
        private void PopulateMcuResetDiagnostics(
            uint resetRaw,
            ushort total,
            ushort powerOn,
            ushort external,
            ushort watchdog,
            ushort multiple,
            ushort undefined,
            uint timestamp)
        {
            // Pads to eight uppercase hex digits regardless of value, so 0 shows as "0x00000000".
            McuResetReason = $"0x{resetRaw:X8}";
            McuResetTotalCounter = total;
            McuPowerOnResetCounter = powerOn;
            McuExternalPinResetCounter = external;
            McuWatchdogResetCounter = watchdog;
            McuMultipleResetCounter = multiple;
            McuUndefinedResetCounter = undefined;
            // A zero timestamp means no reset time was recorded, so it is shown as text rather
            // than as the epoch.
            if (timestamp > 0)
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
                McuResetTimestamp = dt.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                McuResetTimestamp = "No reset recorded";
            }
        }

        /// <summary>
        /// Called by the telemetry service for streamed snapshots and by FetchCanUdsDebugInfoAsync
        /// for UDS reads. The work is posted to the UI thread, and the IsEvMode check runs when the
        /// post executes, not when the snapshot arrives. Every loop stops at the smaller of the
        /// reported count and the first array's length, while companion arrays (TaskErrors,
        /// CanFails) are indexed with the same bound and must be at least as long.
        /// </summary>
        private void OnCanDebugUpdated(DebugStateSnapshot snapshot)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsEvMode)
                    return;

                // Counts are copied as reported even when an array is shorter, so a list can end
                // up with fewer items than its count shows.
                NumberOfTasks = snapshot.NoTasks;
                NumberOfUarts = snapshot.NoUarts;
                NumberOfSpis = snapshot.NoSpis;
                NumberOfCans = snapshot.NoCans;
                NumberOfI2cs = snapshot.NoI2cs;
                EvNumberOfAfes = snapshot.NoAfes;
                EvNumberOfCmus = snapshot.NoCmus;

                TaskDiagnostics.Clear();
                for (int i = 0; i < snapshot.NoTasks && i < snapshot.TaskDurations.Length; i++)
                {
                    TaskDiagnostics.Add(new TaskDiagnosticItem
                    {
                        TaskNumber = i + 1,
                        Duration = snapshot.TaskDurations[i],
                        ErrorCount = snapshot.TaskErrors[i]
                    });
                }

                UartCounters.Clear();
                for (int i = 0; i < snapshot.NoUarts && i < snapshot.UartFails.Length; i++)
                {
                    UartCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.UartFails[i] });
                }

                SpiCounters.Clear();
                for (int i = 0; i < snapshot.NoSpis && i < snapshot.SpiFails.Length; i++)
                {
                    SpiCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.SpiFails[i] });
                }

                // CanCounters is cleared because streamed data only fills the EV CAN list.
                CanCounters.Clear();
                EvCanCounters.Clear();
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
                {
                    I2cCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.I2cFails[i] });
                }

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
                {
                    EvAfeCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.AfeFails[i] });
                }

                EvContactorState = snapshot.ContactorState;
                EvContactorK1 = (snapshot.ContactorState & 0x01) != 0;
                EvContactorK2 = (snapshot.ContactorState & 0x02) != 0;
                EvContactorK3 = (snapshot.ContactorState & 0x04) != 0;
                EvContactorK4 = (snapshot.ContactorState & 0x08) != 0;
                EvContactorPrecharge = (snapshot.ContactorState & 0x10) != 0;
                EvCoolingStatus = (snapshot.ContactorState & 0x20) != 0;
                EvHeatingStatus = (snapshot.ContactorState & 0x40) != 0;

                EvEltelioRequestCounter = snapshot.XbbReqCnt;
                EvChargerTriggerCounter = snapshot.ChargerTrigCnt;
                EvDischargeTriggerCounter = snapshot.DischargeTrigCnt;

                EvCmuCounters.Clear();
                for (int i = 0; i < snapshot.NoCmus && i < snapshot.CmuAlerts.Length; i++)
                {
                    EvCmuCounters.Add(new PeripheralCounter { Index = i, FailCount = snapshot.CmuAlerts[i] });
                }

                PopulateMcuResetDiagnostics(
                    snapshot.McuRstRaw,
                    snapshot.McuRstTotalCnt,
                    snapshot.McuPorCnt,
                    snapshot.McuExtpinCnt,
                    snapshot.McuWdtCnt,
                    snapshot.McuMultiRstCnt,
                    snapshot.McuUndefCnt,
                    snapshot.McuRstTs);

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
                // Snapshots carry no pack version, so it is reset to null. That restores the
                // legacy Ohms and uOhms labels and shows the sense readings, even after a
                // versioned serial fetch.
                EvPackVersion = null;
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

                // Refreshed on every applied snapshot, so while streaming it tracks the most
                // recent update rather than a user fetch.
                LastRefreshTime = DateTime.Now.ToString("HH:mm:ss");
                StatusMessage = "Debug info streaming from CAN";
                HasData = true;
            });
        }
    }
}
