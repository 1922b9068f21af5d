/*
 * Turns telemetry snapshots into table rows, CSV exports and timed CSV logs. Each snapshot from
 * the telemetry service's SnapshotUpdated event is stored as the latest one and becomes a
 * RealtimeRow at the top of Rows, capped at 1000 rows; on CAN transport, new rows are limited to
 * one every two seconds. Export writes the current rows to a file chosen in a save picker. Logging
 * runs in three steps: StartLogging writes a metadata block and header to a temp file, a timer
 * appends a row built from the latest snapshot on each tick, and StopLogging copies the temp file
 * to a user-chosen path and deletes the temp file. SetTopLevel must be called before export or
 * saving a log can show a dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Telemetry;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.UI.Models;
using BMS.Desktop.UI.Services;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Avalonia.Controls;
using System.Threading;

namespace BMS.Desktop.UI.ViewModels
{
    /// <summary>
    /// Subscribes to the telemetry service in its constructor and unsubscribes in Dispose. Rows is
    /// ordered newest first, and the same ordering goes into CSV exports.
    /// </summary>
    public class RealtimeViewModel : ViewModelBase, IDisposable
    {
        private readonly TelemetryService _telemetryService;
        private readonly ILogger<RealtimeViewModel> _logger;
        private readonly BmsCommunicationConfig _config;
        private readonly ConnectionContext _connectionContext;
        /// <summary>
        /// Optional device info. It is read only by WriteCsvMetadata, as a fallback when the config
        /// has no device UUID or firmware version.
        /// </summary>
        private readonly CanDeviceInfoStore? _canDeviceInfo;

        /// <summary>
        /// Supplies the StorageProvider for both save pickers. While it is null, export and saving
        /// a log report a status message and write no file.
        /// </summary>
        private Avalonia.Controls.TopLevel? _topLevel;

        /// <summary>
        /// Per-row <c>T1..Tn</c> columns in CSV export/logging (contract: max 180 temperature sensors).
        /// </summary>
        public static class RealtimeTableLimits
        {
            public const int MaxTemperatureSensors = 180;
            /// <summary>
            /// Upper bound for the Cell{i}_V columns in exported and logged CSV. Counts above this
            /// are clamped, and the extra voltages are not written.
            /// </summary>
            public const int MaxCellVoltages = 216;
        }

        /// <summary>
        /// Aliases used by ClampCsvTempColumns and ClampCsvCellColumns.
        /// </summary>
        private const int MaxCsvCellColumns = RealtimeTableLimits.MaxCellVoltages;
        private const int MaxCsvTempColumns = RealtimeTableLimits.MaxTemperatureSensors;

        /// <summary>
        /// Makes Dispose run its cleanup at most once.
        /// </summary>
        private bool _isDisposed;

        private string _statusMessage = string.Empty;

        // Full temp/cell columns in CSV when logging — independent of last snapshot size.
        private int _loggingMaxTempColumns;
        /// <summary>
        /// Set once in StartLogging and reset to 0 by CleanupLoggingResources. Every row appended
        /// during a session is padded or cut to these counts, so it lines up with the header
        /// written at the start.
        /// </summary>
        private int _loggingMaxCellColumns;

        // Track the latest snapshot for display updates
        private DashboardSnapshotResponse? _latestSnapshot;
        /// <summary>
        /// Local time of the last non-null snapshot. CaptureSnapshot treats a gap of more than 10 s
        /// as a disconnect. After ClearDisplayValues this is MinValue, so the gap is enormous and
        /// an active log stops on its next tick.
        /// </summary>
        private DateTime _lastSnapshotTime = DateTime.MinValue;
        /// <summary>
        /// UTC time of the last row added to the table. MinValue means no row has been added yet,
        /// which lets the next snapshot through the CAN throttle.
        /// </summary>
        private DateTime _lastRealtimeRowUtc = DateTime.MinValue;
        /// <summary>
        /// Transport state seen on the previous snapshot. Switching into CAN resets the throttle,
        /// so the first CAN snapshot shows up at once.
        /// </summary>
        private bool _wasCanTransport;
        /// <summary>
        /// Minimum spacing between table rows, applied only while the transport is CAN.
        /// </summary>
        private static readonly TimeSpan CanRealtimeRowInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The list of rows displayed in the realtime table.
        /// </summary>
        public ObservableCollection<RealtimeRow> Rows { get; } = new ObservableCollection<RealtimeRow>();

        /// <summary>
        /// Reports the result of export and logging actions to the user. It is emptied when the BMS
        /// disconnects.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // Data logging properties
        private bool _isLogging;
        /// <summary>
        /// True only after StartLogging succeeds, and set back to false by StopLogging. The backing
        /// field is also read off the UI thread by CaptureSnapshot and by Dispose.
        /// </summary>
        public bool IsLogging
        {
            get => _isLogging;
            set => SetProperty(ref _isLogging, value);
        }

        private int _selectedLoggingIntervalIndex;
        /// <summary>
        /// Maps to the capture interval in StartLogging: 0 gives 10 s, 1 gives 30 s, 2 gives 60 s,
        /// and any other value gives 10 s. The index is read only when logging starts, so changing
        /// it during a session leaves the timer as it is.
        /// </summary>
        public int SelectedLoggingIntervalIndex
        {
            get => _selectedLoggingIntervalIndex;
            set => SetProperty(ref _selectedLoggingIntervalIndex, value);
        }

        private string _loggingStatusText = "Idle";
        public string LoggingStatusText
        {
            get => _loggingStatusText;
            set => SetProperty(ref _loggingStatusText, value);
        }

        private string _loggingStatusColor = "#666666";
        /// <summary>
        /// Paired with LoggingStatusText. StartLogging sets the recording text and colour, and
        /// StopLogging restores these initial idle values.
        /// </summary>
        public string LoggingStatusColor
        {
            get => _loggingStatusColor;
            set => SetProperty(ref _loggingStatusColor, value);
        }

        private int _loggedRowCount;
        /// <summary>
        /// Counts the rows appended to the temp file during the current session. It is incremented
        /// through the UI dispatcher. A value of 0 at stop means there is nothing to save.
        /// </summary>
        public int LoggedRowCount
        {
            get => _loggedRowCount;
            set => SetProperty(ref _loggedRowCount, value);
        }

        /// <summary>
        /// Temp file that belongs to the current logging session. It is non-null only from
        /// StartLogging until CleanupLoggingResources deletes the file and clears the path.
        /// </summary>
        private string? _tempCsvPath;
        /// <summary>
        /// Fires CaptureSnapshot on a thread-pool thread. It is disposed in StopLogging and
        /// Dispose.
        /// </summary>
        private Timer? _loggingTimer;

        /// <summary>
        /// Commands to leverage in the UI.
        /// </summary>
        public ICommand ClearCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand StartLoggingCommand { get; }
        public ICommand StopLoggingCommand { get; }

        /// <summary>
        /// Must be called once the view is attached, before the save pickers can be used.
        /// </summary>
        public void SetTopLevel(TopLevel topLevel)
        {
            _topLevel = topLevel;
        }

        /// <summary>
        /// Throws ArgumentNullException for each required dependency; canDeviceInfo may be null.
        /// The subscription is made here, so rows begin to appear as soon as the service publishes.
        /// </summary>
        public RealtimeViewModel(
            TelemetryService telemetryService,
            ILogger<RealtimeViewModel> logger,
            BmsCommunicationConfig config,
            ConnectionContext connectionContext,
            CanDeviceInfoStore? canDeviceInfo = null)
        {
            _canDeviceInfo = canDeviceInfo;
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));

            _telemetryService.SnapshotUpdated += OnSnapshotUpdated;

            // Empties the table only. The latest snapshot and any running log are not affected, so
            // logging goes on.
            ClearCommand = new RelayCommand<object?>(_ =>
            {
                Rows.Clear();
            });

            // Starts the export without awaiting it. Its outcome, including any exception, is
            // reported through StatusMessage.
            ExportCommand = new RelayCommand<object?>(_ =>
            {
                ExportCsvAsync();
            });

            StartLoggingCommand = new RelayCommand<object?>(_ => StartLogging());
            StopLoggingCommand = new RelayCommand<object?>(_ => StopLogging());
        }

        /// <summary>
        /// Handle snapshot updates (polling is centralized in TelemetryService).
        /// Accepts null for disconnect cleanup.
        /// </summary>
        private void OnSnapshotUpdated(object? sender, DashboardSnapshotResponse? snapshot)
        {
            // A null snapshot signals a disconnect. The reset runs on the UI thread because Rows
            // is bound to the view.
            if (snapshot == null)
            {
                // BMS disconnected - clear display values
                Dispatcher.UIThread.Post(() => ClearDisplayValues());
                return;
            }

            // Store latest snapshot for live display updates
            _latestSnapshot = snapshot;
            // Stored before the throttle check, so logging still gets the newest data and the
            // disconnect timer is refreshed even when no table row is added.
            _lastSnapshotTime = DateTime.Now;

            // Entering CAN mode clears the throttle stamp, so the first CAN snapshot is not held
            // back by a stamp from the previous transport.
            if (_config.IsCanTransport && !_wasCanTransport)
                _lastRealtimeRowUtc = DateTime.MinValue;
            _wasCanTransport = _config.IsCanTransport;

            var nowUtc = DateTime.UtcNow;
            // Example: on CAN with the last row at 12:00:00.0, a snapshot at 12:00:01.5 is 1.5 s <
            // 2 s and is skipped; one at 12:00:02.0 is not less than 2 s and becomes a row. On
            // other transports, every snapshot becomes a row.
            if (_config.IsCanTransport
                && _lastRealtimeRowUtc != DateTime.MinValue
                && nowUtc - _lastRealtimeRowUtc < CanRealtimeRowInterval)
            {
                return;
            }

            // The stamp is taken on the event thread before posting, so the next throttle check
            // sees it without waiting for the UI thread.
            _lastRealtimeRowUtc = nowUtc;

            // Converting and inserting on the UI thread keeps Rows changes on the thread that owns
            // the bound collection. Inserting at index 0 puts the newest row first.
            Dispatcher.UIThread.Post(() =>
            {
                var row = ConvertSnapshotToRow(snapshot);
                Rows.Insert(0, row);

                // Removing from the end drops the oldest rows until exactly 1000 remain. The debug
                // message is logged only when trimming happens.
                if (Rows.Count > 1000)
                {
                    _logger.LogDebug("Realtime table trimmed to 1000 rows");
                    while (Rows.Count > 1000)
                    {
                        Rows.RemoveAt(Rows.Count - 1);
                    }
                }
            });
        }

        /// <summary>
        /// Writes the current rows, newest first, with column counts sized to the widest row. Any
        /// failure in the picker or the write ends up in StatusMessage, not in an exception.
        /// </summary>
        private async void ExportCsvAsync()
        {
            try
            {
                // The empty check comes first, so no picker is shown when there is nothing to
                // write.
                if (Rows.Count == 0)
                {
                    StatusMessage = "No data to export.";
                    return;
                }

                if (_topLevel == null)
                {
                    StatusMessage = "Unable to show file dialog.";
                    return;
                }

                var storageProvider = _topLevel.StorageProvider;
                
                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Realtime Data",
                    SuggestedFileName = $"RealtimeExport_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("CSV files")
                        {
                            Patterns = new[] { "*.csv" },
                            MimeTypes = new[] { "text/csv" },
                        },
                        FilePickerFileTypes.All,
                    },
                });

                // A null file means the user dismissed the picker.
                if (file == null)
                {
                    StatusMessage = "Export cancelled.";
                    return;
                }

                // The writer is declared after the stream, so it is disposed first and flushes its
                // buffer into the stream before the stream closes.
                await using var stream = await file.OpenWriteAsync();
                using var writer = new StreamWriter(stream);

                // Example: if rows hold 9 and 4 temperatures, there are 9 T columns. If no row has
                // any temperatures, the clamp still yields one empty T1 column.
                var maxTempSensors = GetMaxTempColumnsFromRows();
                var maxCellColumns = GetMaxCellColumnsFromRows();

                WriteCsvMetadata(writer);
                WriteCsvHeader(writer, maxTempSensors, maxCellColumns);

                foreach (var row in Rows)
                {
                    WriteCsvRow(writer, row, maxTempSensors, maxCellColumns);
                }

                StatusMessage = $"Exported {Rows.Count} rows to {file.Name}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Export failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Needs at least one snapshot, because the first snapshot's sizes fix the column layout
        /// for the whole session. It creates the temp file, writes the metadata and header, then
        /// starts the timer.
        /// </summary>
        private void StartLogging()
        {
            try
            {
                if (_latestSnapshot == null)
                {
                    StatusMessage = "No BMS data available. Please wait for connection.";
                    return;
                }

                // The GUID gives each session its own temp file name.
                _tempCsvPath = Path.Combine(Path.GetTempPath(), $"BMS_TelemetryLog_{Guid.NewGuid()}.csv");
                using (var writer = new StreamWriter(_tempCsvPath, false))
                {
                    // Takes the larger of the array length and the reported count, then clamps it.
                    // Example: 9 temperatures with a TemperatureSensorCount of 0 gives 9 columns;
                    // a CellCount of 300 is clamped to 216.
                    _loggingMaxTempColumns = ClampCsvTempColumns(
                        Math.Max(_latestSnapshot.Temperatures.Length, _latestSnapshot.TemperatureSensorCount));
                    _loggingMaxCellColumns = ClampCsvCellColumns(
                        Math.Max(_latestSnapshot.CellVoltages.Length, _latestSnapshot.CellCount));

                    WriteCsvMetadata(writer);
                    WriteCsvHeader(writer, _loggingMaxTempColumns, _loggingMaxCellColumns);
                }

                LoggedRowCount = 0;

                // Unknown indexes fall back to the shortest interval.
                var intervalSeconds = _selectedLoggingIntervalIndex switch
                {
                    0 => 10,
                    1 => 30,
                    2 => 60,
                    _ => 10
                };

                // The due time equals the period, so the first row is written one full interval
                // after start, not immediately.
                _loggingTimer = new Timer(
                    CaptureSnapshot,
                    null,
                    TimeSpan.FromSeconds(intervalSeconds),
                    TimeSpan.FromSeconds(intervalSeconds)
                );

                // IsLogging and the recording status are set only after the file and timer exist,
                // so a failure above leaves the UI idle.
                IsLogging = true;
                LoggingStatusText = $"Recording... ({intervalSeconds}s interval)";
                LoggingStatusColor = "#4CAF50";

                _logger.LogInformation($"Telemetry logging started with {intervalSeconds}s interval. Temp file: {_tempCsvPath}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start telemetry logging");
                StatusMessage = $"Failed to start logging: {ex.Message}";
                // Deletes any temp file already created, so a failed start leaves no header-only
                // file behind.
                CleanupLoggingResources();
            }
        }

        /// <summary>
        /// Fired by the timer to capture the latest snapshot for logging.
        /// </summary>
        private void CaptureSnapshot(object? state)
        {
            try
            {
                // Example: with the last snapshot at 12:00:00 and a tick at 12:00:10.5, the gap is
                // 10.5 s > 10 and logging stops as a disconnect. StopLogging is posted because it
                // shows a picker and changes bound properties.
                var timeSinceUpdate = (DateTime.Now - _lastSnapshotTime).TotalSeconds;
                if (timeSinceUpdate > 10 && _isLogging)
                {
                    _logger.LogWarning($"BMS appears disconnected (no snapshot for {timeSinceUpdate:F1}s). Stopping logging.");
                    Dispatcher.UIThread.Post(() => StopLogging(isDisconnect: true));
                    return;
                }

                // No row is written and the count stays the same.
                if (_latestSnapshot == null)
                {
                    _logger.LogWarning("No snapshot available for logging");
                    return;
                }

                // Uses the same conversion as the table, so logged rows carry the same derived
                // values as the rows on screen.
                var row = ConvertSnapshotToRow(_latestSnapshot);

                if (_tempCsvPath != null)
                {
                    // The file is opened in append mode and closed on every tick, so after each
                    // capture the temp file is complete on disk and ready to be copied at stop.
                    using var writer = new StreamWriter(_tempCsvPath, append: true);
                    WriteCsvRow(writer, row, _loggingMaxTempColumns, _loggingMaxCellColumns);
                }

                // The counter is bound to the UI, so it is changed on the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    LoggedRowCount++;
                });

                _logger.LogDebug($"Captured snapshot #{LoggedRowCount}");
            }
            catch (Exception ex)
            {
                // The timer keeps running after a failed capture, so one bad tick does not end the
                // session.
                _logger.LogError(ex, "Error capturing snapshot for logging");
            }
        }

        /// <summary>
        /// The timer is disposed first, so no capture can append while the file is being copied.
        /// Every path ends in CleanupLoggingResources, so the temp file is removed whether the log
        /// is saved, cancelled or fails.
        /// </summary>
        private async void StopLogging(bool isDisconnect = false)
        {
            try
            {
                _loggingTimer?.Dispose();
                _loggingTimer = null;

                IsLogging = false;
                LoggingStatusText = "Idle";
                LoggingStatusColor = "#666666";

                // With nothing captured, no picker is shown.
                if (LoggedRowCount == 0)
                {
                    StatusMessage = "No data logged.";
                    CleanupLoggingResources();
                    return;
                }

                if (_topLevel == null || _tempCsvPath == null || !File.Exists(_tempCsvPath))
                {
                    StatusMessage = "Unable to save log file.";
                    CleanupLoggingResources();
                    return;
                }

                // This message stays only until the picker result replaces it below.
                if (isDisconnect)
                {
                    StatusMessage = "BMS disconnected. Partial log recovered.";
                }

                var storageProvider = _topLevel.StorageProvider;
                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = isDisconnect ? "Save Partial Telemetry Log" : "Save Telemetry Log",
                    SuggestedFileName = $"TelemetryLog_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("CSV files")
                        {
                            Patterns = new[] { "*.csv" },
                            MimeTypes = new[] { "text/csv" },
                        },
                        FilePickerFileTypes.All,
                    },
                });

                if (file != null)
                {
                    // Copies to the picked file's local path and overwrites it, since the user
                    // already confirmed the file in the picker.
                    File.Copy(_tempCsvPath, file.Path.LocalPath, overwrite: true);
                    StatusMessage = $"Log saved: {file.Name} ({LoggedRowCount} snapshots)";
                    _logger.LogInformation($"Telemetry log saved to {file.Path.LocalPath} with {LoggedRowCount} snapshots");
                }
                else if (isDisconnect)
                {
                    StatusMessage = "Partial log discarded.";
                }
                else
                {
                    StatusMessage = "Log save cancelled.";
                }

                CleanupLoggingResources();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping telemetry logging");
                StatusMessage = $"Error saving log: {ex.Message}";
                CleanupLoggingResources();
            }
        }

        /// <summary>
        /// A failed delete is only logged. The finally block always clears the session state, so
        /// the next StartLogging begins with a fresh file and zeroed column counts.
        /// </summary>
        private void CleanupLoggingResources()
        {
            try
            {
                if (_tempCsvPath != null && File.Exists(_tempCsvPath))
                {
                    File.Delete(_tempCsvPath);
                    _logger.LogDebug("Deleted temp log file: " + _tempCsvPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete temp log file");
            }
            finally
            {
                _tempCsvPath = null;
                LoggedRowCount = 0;
                _loggingMaxTempColumns = 0;
                _loggingMaxCellColumns = 0;
            }
        }

        /// <summary>
        /// Keeps the count between 1 and the limit. Examples: 0 becomes 1, 9 stays 9, and 250
        /// becomes 180.
        /// </summary>
        static int ClampCsvTempColumns(int count) => Math.Min(Math.Max(count, 1), MaxCsvTempColumns);

        static int ClampCsvCellColumns(int count) => Math.Min(Math.Max(count, 1), MaxCsvCellColumns);

        private int GetMaxTempColumnsFromRows()
        {
            // Returning early avoids calling Max on an empty sequence, which throws.
            if (Rows.Count == 0)
                return 1;
            return ClampCsvTempColumns(Rows.Max(r => r.Temperatures.Count));
        }

        private int GetMaxCellColumnsFromRows()
        {
            if (Rows.Count == 0)
                return 1;
            return ClampCsvCellColumns(Rows.Max(r => r.CellVoltages.Count));
        }

        /// <summary>
        /// Convert a snapshot to a RealtimeRow object (shared by table display and logging).
        /// </summary>
        private RealtimeRow ConvertSnapshotToRow(DashboardSnapshotResponse snapshot)
        {
            // The device timestamp is converted to UTC and then to local time; when the conversion
            // gives null, the current local time is used. The pack power scales both raw values by
            // 1/100 before multiplying: PackVoltage 5200 and Current -1050 give 52.00 × -10.50 =
            // -546. PackVoltage is cast to int, which drops any fractional part.
            var row = new RealtimeRow
            {
                Timestamp = BmsRtcTime.ToUtc(snapshot.DeviceTimestamp)?.ToLocalTime() ?? DateTime.Now,
                PackNumber = snapshot.PackNumber,
                XbbProtocolVersion = snapshot.EltelioProtocolVersion,
                CellCount = snapshot.CellCount,
                TemperatureSensorCount = snapshot.TemperatureSensorCount,
                Current = snapshot.Current,
                PackVoltage = (int)snapshot.PackVoltage,
                StoredCapacity = snapshot.StoredCapacity,
                FullCapacity = snapshot.FullCapacity,
                CycleCount = snapshot.CycleCount,
                Soc = snapshot.Soc,
                Soh = snapshot.Soh,
                BalancingBitmap = snapshot.BalancingBitmap.Length > 0 ? Convert.ToHexString(snapshot.BalancingBitmap) : string.Empty,
                Warnings = snapshot.Warnings,
                Protections = snapshot.Protections,
                Info = snapshot.Info,
                Errors = snapshot.Errors,
                BmsState = snapshot.BmsState,
                InverterChargeLimit = snapshot.InverterChargeLimit,
                InverterDischargeLimit = snapshot.InverterDischargeLimit,
                DischargeThroughputAs = snapshot.DischargeThroughputAs,
                EnergyFlowState = snapshot.EnergyFlowState,
                PackPower = (snapshot.PackVoltage / 100.0) * (snapshot.Current / 100.0),
                BalancingState = snapshot.BalancingCells.Any() ? "Active" : "None"
            };

            // Build status messages text
            var sb = new StringBuilder();
            // When this filter returns true, the error and system-error lists are replaced with
            // empty ones. This hides them from StatusMessages only; row.Errors above still gets
            // the raw value.
            var hideUdsStandbyErrors = CanUdsStandbyUiFilter.ShouldHideErrors(
                _connectionContext.CurrentConnectionType, snapshot.BmsState);
            var activeWarnings = snapshot.ActiveWarnings;
            var activeProtections = snapshot.ActiveProtections;
            var activeInfo = snapshot.ActiveInfo;
            var activeErrors = hideUdsStandbyErrors
                ? new List<string>()
                : snapshot.ActiveErrors;
            var activeSystemErrors = hideUdsStandbyErrors
                ? new List<string>()
                : snapshot.ActiveSystemErrors;

            // Each non-empty category adds one line. TrimEnd removes the final newline, and the
            // text is empty when nothing is active.
            if (activeWarnings.Count > 0)
                sb.AppendLine($"Warnings: {string.Join(", ", activeWarnings)}");
            if (activeProtections.Count > 0)
                sb.AppendLine($"Protections: {string.Join(", ", activeProtections)}");
            if (snapshot.ActivePermanentFaults.Count > 0)
                sb.AppendLine($"Permanent Faults: {string.Join(", ", snapshot.ActivePermanentFaults)}");
            if (snapshot.ActiveAutoProtections.Count > 0)
                sb.AppendLine($"Auto Protections: {string.Join(", ", snapshot.ActiveAutoProtections)}");
            if (activeInfo.Count > 0)
                sb.AppendLine($"Info: {string.Join(", ", activeInfo)}");
            if (activeErrors.Count > 0)
                sb.AppendLine($"Errors: {string.Join(", ", activeErrors)}");
            if (activeSystemErrors.Count > 0)
                sb.AppendLine($"System Errors: {string.Join(", ", activeSystemErrors)}");
            row.StatusMessages = sb.ToString().TrimEnd();

            // Special info
            row.WarningState = activeWarnings.Count > 0
                ? $"{activeWarnings.Count} active"
                : "None";
            row.ProtectionState = activeProtections.Count > 0
                ? $"{activeProtections.Count} active"
                : "All systems protected";

            // Cell voltage min/max
            if (snapshot.CellVoltages.Length > 0)
            {
                // Min, max and their cell indexes come from the considered cells only. Millivolts
                // become volts: 3350 and 3310 give a max of 3.350, a min of 3.310 and a difference
                // of 0.040.
                CellVoltageConsideredHelper.GetMinMaxConsidered(
                    snapshot.CellVoltages,
                    snapshot.CellVoltageConsidered,
                    out var minMv, out var maxMv, out var minIdx, out var maxIdx);
                row.MaxVoltage = maxMv / 1000.0;
                row.MaxVoltageCell = maxIdx;
                row.MinVoltage = minMv / 1000.0;
                row.MinVoltageCell = minIdx;
                row.VoltageDifference = row.MaxVoltage - row.MinVoltage;

                var considered = snapshot.CellVoltageConsidered;
                var cells = snapshot.CellVoltages;
                // Only the first 16 cells have named properties. The full set is in CellVoltages
                // and the display lists.
                row.Cell1Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 0);
                row.Cell2Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 1);
                row.Cell3Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 2);
                row.Cell4Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 3);
                row.Cell5Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 4);
                row.Cell6Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 5);
                row.Cell7Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 6);
                row.Cell8Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 7);
                row.Cell9Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 8);
                row.Cell10Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 9);
                row.Cell11Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 10);
                row.Cell12Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 11);
                row.Cell13Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 12);
                row.Cell14Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 13);
                row.Cell15Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 14);
                row.Cell16Voltage = CellVoltageConsideredHelper.GetCellVoltageVolts(cells, considered, 15);

                // The raw millivolt list feeds the CSV cell columns. The display list shows "—"
                // for cells that are not considered, and volts with three decimals in the current
                // culture for the rest.
                row.CellVoltages = snapshot.CellVoltages.ToList();

                row.CellVoltageDisplayValues = new List<string>(snapshot.CellVoltages.Length);
                for (var i = 0; i < snapshot.CellVoltages.Length; i++)
                    row.CellVoltageDisplayValues.Add(CellVoltageConsideredHelper.IsConsidered(i, considered)
                        ? (snapshot.CellVoltages[i] / 1000.0).ToString("F3")
                        : "—");
            }
            else
            {
                // Only the display list is set when no cell voltages are present.
                row.CellVoltageDisplayValues = new List<string>();
            }

            // Temperatures
            if (snapshot.Temperatures.Length > 0)
            {
                // Readings are scaled by 1/100. For the 9-sensor layout on hardware 3.0 or later,
                // cell temperatures are at indexes 2 to 5, matching the "Cell 1".."Cell 4" labels
                // below; otherwise the first four readings are used.
                var temps = snapshot.Temperatures.Select(t => t / 100.0).ToArray();
                var cellTemps = snapshot.Temperatures.Length == 9 && _config.IsHardwareVersionAtLeast(3, 0)
                    ? temps.Skip(2).Take(4).ToArray()
                    : temps.Take(4).ToArray();

                row.CellTempMin = cellTemps.Length > 0 ? cellTemps.Min() : 0;
                row.CellTempMax = cellTemps.Length > 0 ? cellTemps.Max() : 0;

                // Fills Temp1..Temp11 from the first readings, as many as exist, up to 11. Any
                // further readings are kept only in the Temperatures list.
                Action<double>[] assignments =
                {
                    v => row.Temp1 = v, v => row.Temp2 = v, v => row.Temp3 = v, v => row.Temp4 = v,
                    v => row.Temp5 = v, v => row.Temp6 = v, v => row.Temp7 = v, v => row.Temp8 = v, 
                    v => row.Temp9 = v, v => row.Temp10 = v, v => row.Temp11 = v
                };
                
                for (int i = 0; i < Math.Min(temps.Length, assignments.Length); i++)
                {
                    assignments[i](temps[i]);
                }

                // The raw list feeds the CSV T columns. The display values use one decimal in the
                // current culture.
                row.Temperatures = snapshot.Temperatures.ToList();
                row.TemperatureDisplayValues = snapshot.Temperatures.Select(t => (t / 100.0).ToString("F1")).ToList();
            }
            else
            {
                row.TemperatureDisplayValues = new List<string>();
            }

            // Build separated string representations for UI
            row.CellVoltagesDisplay = snapshot.CellVoltages.Length > 0
                ? string.Join("  ", snapshot.CellVoltages.Select((mv, i) =>
                    CellVoltageConsideredHelper.IsConsidered(i, snapshot.CellVoltageConsidered)
                        ? $"C{i + 1}={mv / 1000.0:F3}"
                        : $"C{i + 1}=—"))
                : string.Empty;

            // The 9-sensor layout on hardware 3.0 or later gets named labels; all other layouts
            // use T1..Tn. An example is "T1=25.0  T2=24.5".
            row.TemperaturesDisplay = snapshot.Temperatures.Length > 0
                ? string.Join("  ", snapshot.Temperatures.Select((t, i) =>
                {
                    var physLabel = $"T{i + 1}";
                    if (snapshot.Temperatures.Length == 9 && _config.IsHardwareVersionAtLeast(3, 0))
                    {
                        string[] mapping = { "Balancing", "NTC_LPF", "Cell 1", "Cell 2", "Cell 3", "Cell 4", "Pre-discharge", "Shunt", "MOSFET" };
                        if (i < mapping.Length) physLabel = mapping[i];
                    }
                    return $"{physLabel}={t / 100.0:F1}";
                }))
            : string.Empty;

            row.BalancingCells = snapshot.BalancingCells;

            return row;
        }

        /// <summary>
        /// Writes one "# key,\"value\"" line per entry, with embedded quotes doubled and null
        /// values written as empty quotes. The UUID falls back from config to the CAN store.
        /// Firmware tries the config text, then the numeric version, then the CAN store. Hardware
        /// is written as "major.minor" with minor defaulting to 0, and is empty when the major
        /// version is unknown.
        /// </summary>
        private void WriteCsvMetadata(StreamWriter writer)
        {
            var culture = CultureInfo.InvariantCulture;
            var deviceUuid = !string.IsNullOrEmpty(_config.DeviceUuid) ? _config.DeviceUuid : _canDeviceInfo?.DeviceUuid;
            var firmwareVersion = !string.IsNullOrEmpty(_config.FirmwareVersionText)
                ? _config.FirmwareVersionText
                : _config.FirmwareVersion?.ToString() ?? _canDeviceInfo?.FirmwareVersion;
            var hardwareVersion = _config.HardwareMajorVersion is { } maj
                ? $"{maj}.{_config.HardwareMinorVersion ?? 0}"
                : null;

            var metadata = new[]
            {
                ("ExportedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", culture)),
                ("Connection", _connectionContext.CurrentConnectionType.ToString()),
                ("DeviceId", _config.DeviceId),
                ("ProductName", _config.DeviceTypeCode is { } dc
                    ? BmsCommunicationConfig.ProductNameForTypeCode(dc)
                    : null),
                ("DeviceUuid", deviceUuid),
                ("PackSerial", _config.PackSerial),
                ("FirmwareVersion", firmwareVersion),
                ("HardwareVersion", hardwareVersion),
                ("BoardType", _config.BoardType.ToString()),
                ("ParameterProtocol", _config.ParameterProtocol.ToString())
            };

            foreach (var (key, value) in metadata)
            {
                writer.WriteLine($"# {key},\"{(value ?? string.Empty).Replace("\"", "\"\"")}\"");
            }
        }

        /// <summary>
        /// Column order: 22 fixed columns, then T1..Tn, then 7 summary columns, then
        /// Cell1_V..Cellm_V. Example: 9 temperatures and 16 cells give 22 + 9 + 7 + 16 = 54
        /// columns. WriteCsvRow must keep exactly this order and count.
        /// </summary>
        private void WriteCsvHeader(StreamWriter writer, int maxTempSensors, int maxCellColumns)
        {
            var headers = new List<string>
            {
                "Timestamp",
                "PackNumber",
                "XbbProtocolVersion",
                "CellCount",
                "TempSensorCount",
                "SOC",
                "SOH",
                "Current_A",
                "PackVoltage_V",
                "PackPower_W",
                "StoredCapacity_Ah",
                "FullCapacity_Ah",
                "CycleCount",
                "BmsState",
                "InverterChargeLimit",
                "InverterDischargeLimit",
                "TotalDischargeThroughput_Ah",
                "EnergyFlowState",
                "WarningState",
                "ProtectionState",
                "BalancingState",
                "StatusMessages"
            };

            // Add temperature columns
            for (int i = 1; i <= maxTempSensors; i++)
            {
                headers.Add($"T{i}");
            }

            headers.AddRange(new[]
            {
                "CellTempMin_C",
                "CellTempMax_C",
                "MaxVoltage_V",
                "MaxVoltageCell",
                "MinVoltage_V",
                "MinVoltageCell",
                "VoltageDifference_V"
            });

            // Add cell voltage columns
            for (int i = 1; i <= maxCellColumns; i++)
            {
                headers.Add($"Cell{i}_V");
            }

            writer.WriteLine(string.Join(",", headers));
        }

        /// <summary>
        /// Pads with empty fields, or cuts, to the given column counts. Example: with 9 T columns
        /// and a row holding 4 readings, 4 values and then 5 empty fields are written; readings
        /// beyond the count are dropped.
        /// </summary>
        private void WriteCsvRow(StreamWriter writer, RealtimeRow row, int maxTempSensors, int maxCellColumns)
        {
            // Only the status text has its quotes doubled. It can hold line breaks from
            // AppendLine, which stay inside the surrounding quotes.
            var escapedMessages = row.StatusMessages.Replace("\"", "\"\"");

            var values = new List<string>
            {
                row.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                row.PackNumber.ToString(),
                row.XbbProtocolVersion?.ToString() ?? "",
                row.CellCount.ToString(),
                row.TemperatureSensorCount.ToString(),
                row.Soc.ToString(),
                row.Soh.ToString(),
                row.PackCurrent.ToString("F1", CultureInfo.InvariantCulture),
                row.ScaledPackVoltage.ToString("F1", CultureInfo.InvariantCulture),
                row.PackPower.ToString("F0", CultureInfo.InvariantCulture),
                row.ScaledStoredCapacity.ToString("F1", CultureInfo.InvariantCulture),
                row.ScaledFullCapacity.ToString("F1", CultureInfo.InvariantCulture),
                row.CycleCount.ToString(),
                row.BmsStateString,
                row.InverterChargeLimit?.ToString() ?? "",
                row.InverterDischargeLimit?.ToString() ?? "",
                row.DischargeThroughputAh is { } thr
                    ? thr.ToString("F2", CultureInfo.InvariantCulture)
                    : "",
                row.EnergyFlowState?.ToString() ?? "",
                $"\"{row.WarningState}\"",
                $"\"{row.ProtectionState}\"",
                $"\"{row.BalancingState}\"",
                $"\"{escapedMessages}\""
            };

            // Add temperatures
            for (int i = 0; i < maxTempSensors; i++)
            {
                if (i < row.Temperatures.Count)
                {
                    values.Add((row.Temperatures[i] / 100.0).ToString("F1", CultureInfo.InvariantCulture));
                }
                else
                {
                    values.Add("");
                }
            }

            values.AddRange(new[]
            {
                row.CellTempMin.ToString("F1", CultureInfo.InvariantCulture),
                row.CellTempMax.ToString("F1", CultureInfo.InvariantCulture),
                row.MaxVoltage.ToString("F2", CultureInfo.InvariantCulture),
                row.MaxVoltageCell.ToString(),
                row.MinVoltage.ToString("F2", CultureInfo.InvariantCulture),
                row.MinVoltageCell.ToString(),
                row.VoltageDifference.ToString("F2", CultureInfo.InvariantCulture)
            });

            // Add cell voltages
            for (int i = 0; i < maxCellColumns; i++)
            {
                if (i < row.CellVoltages.Count)
                {
                    values.Add((row.CellVoltages[i] / 1000.0).ToString("F3", CultureInfo.InvariantCulture));
                }
                else
                {
                    values.Add("");
                }
            }

            writer.WriteLine(string.Join(",", values));
        }

        /// <summary>
        /// Resets the view to the disconnected state. Because the snapshot time becomes MinValue,
        /// an active log is stopped as a disconnect on its next tick.
        /// </summary>
        private void ClearDisplayValues()
        {
            Rows.Clear();
            _latestSnapshot = null;
            _lastSnapshotTime = DateTime.MinValue;
            _lastRealtimeRowUtc = DateTime.MinValue;
            _wasCanTransport = false;
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// Stops the timer, then deletes any temp log without offering to save it, and finally
        /// unsubscribes so no more snapshots arrive.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            if (_isLogging)
            {
                _loggingTimer?.Dispose();
                _loggingTimer = null;
            }
            CleanupLoggingResources();

            _telemetryService.SnapshotUpdated -= OnSnapshotUpdated;
            _isDisposed = true;
        }
    }
}
