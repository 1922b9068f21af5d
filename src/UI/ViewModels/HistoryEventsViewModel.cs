/*
 * Downloads the battery management system's history and event log records over either a serial
 * link or CAN UDS, parses them into rows, and shows them newest-first with log-type and severity
 * filters and a CSV export. A read pauses the active transport's telemetry and the system page's
 * auto refresh, then reads the queue indices. It uploads the RAM buffer (file index 0xFFFF) when
 * it holds data, re-reads the indices and uploads each committed NOR sector between them. Each
 * parsed batch is sorted and merged into AllRows, and its filtered part into FilteredRows, on the
 * UI thread, so the grid fills in as sectors arrive. SetMainViewModel supplies the selected pack a
 * serial read needs and SetTopLevel the window an export needs; SetSystemViewModel is optional.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can.Uds;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Services;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.Logging;
using BMS.Desktop.UI.Models;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// ViewModel for the History & Events page.
/// Downloads history & event log records from the BMS and displays them in a DataGrid.
/// </summary>
public class HistoryEventsViewModel : ViewModelBase
{
    private readonly BmsClient _bmsClient;
    private readonly ISerialService _serialService;
    private readonly TelemetryService _telemetryService;
    private readonly HistoryChunkDownloader _chunkDownloader;
    /// <summary>
    /// The three UDS dependencies are optional. When _udsHistoryService or _udsClient is null, a
    /// CAN UDS read stops with a status message, and a null _canUdsTelemetry makes
    /// IsTransportConnected report false on CAN UDS.
    /// </summary>
    private readonly UdsHistoryService? _udsHistoryService;
    private readonly UdsClient? _udsClient;
    private readonly CanUdsTelemetryService? _canUdsTelemetry;
    /// <summary>
    /// Evaluated on each check rather than cached, so a change of connection type between reads
    /// selects the matching transport path and telemetry pause/resume.
    /// </summary>
    private readonly Func<ConnectionType> _getConnectionType;
    private readonly ILogger<HistoryEventsViewModel> _logger;
    private readonly BmsCommunicationConfig _config;
    private MainViewModel? _mainViewModel;
    /// <summary>
    /// Per-chunk timeouts passed to the chunk downloader, one for the RAM transfer and one for each
    /// flash sector.
    /// </summary>
    private static readonly TimeSpan RamChunkTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan FlashChunkTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Every downloaded row, kept in newest-timestamp-first order by the merge in
    /// AddSortedRecordsToUiAsync.
    /// </summary>
    public BulkObservableCollection<HistoryEventRow> AllRows { get; } = new();
    /// <summary>
    /// The subset of AllRows passing both filters, in the same newest-first order; the grid binds
    /// to it and export writes it.
    /// </summary>
    public BulkObservableCollection<HistoryEventRow> FilteredRows { get; } = new();

    /// <summary>
    /// Computed from the collections but not raised by them; every method that changes the rows
    /// raises it explicitly.
    /// </summary>
    public string RecordCountSummary => $"Showing {FilteredRows.Count} of {AllRows.Count} records";

    // LogType filter
    public IReadOnlyList<string> FilterOptions { get; } = new[] { "All", "History", "Events" };

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    private string _downloadStatusMessage = string.Empty;
    private string _filterMode = "All";

    public string FilterMode
    {
        get => _filterMode;
        set
        {
            // The filter is rebuilt only when the value actually changes; values not in
            // FilterOptions behave like "All" in PassesLogTypeFilter.
            if (SetProperty(ref _filterMode, value))
            {
                ApplyFilter();
            }
        }
    }

    // Severity filter
    public IReadOnlyList<string> SeverityFilterOptions { get; } = new[] { "All", "INFO", "WARNING", "ERROR" };

    private string _severityFilterMode = "All";

    public string SeverityFilterMode
    {
        get => _severityFilterMode;
        set
        {
            if (SetProperty(ref _severityFilterMode, value))
            {
                ApplyFilter();
            }
        }
    }

    private bool _isDownloading;
    public bool IsDownloading
    {
        get => _isDownloading;
        set
        {
            // Toggling the flag re-evaluates both command guards, so Read and Clear disable during
            // a transfer and re-enable afterward.
            if (SetProperty(ref _isDownloading, value))
            {
                OnPropertyChanged(nameof(CanRead));
                OnPropertyChanged(nameof(CanClear));
                RaiseCommandCanExecuteChanged();
            }
        }
    }

    private int _downloadProgress;
    public int DownloadProgress
    {
        get => _downloadProgress;
        set => SetProperty(ref _downloadProgress, value);
    }

    public string DownloadStatusMessage
    {
        get => _downloadStatusMessage;
        set => SetProperty(ref _downloadStatusMessage, value);
    }

    public bool CanRead => !IsDownloading && IsTransportConnected();
    public bool CanClear => !IsDownloading && AllRows.Count > 0;
    /// <summary>
    /// ExportCsvAsync needs this window's storage provider to show the save dialog; until it is
    /// set, export only reports that no dialog can be shown.
    /// </summary>
    public void SetTopLevel(TopLevel? topLevel) => _topLevel = topLevel;

    public ICommand ReadCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ExportCommand { get; }

    public HistoryEventsViewModel(
        BmsClient bmsClient,
        ISerialService serialService,
        TelemetryService telemetryService,
        HistoryChunkDownloader chunkDownloader,
        ILogger<HistoryEventsViewModel> logger,
        Func<ConnectionType> getConnectionType,
        BmsCommunicationConfig config,
        UdsHistoryService? udsHistoryService = null,
        UdsClient? udsClient = null,
        CanUdsTelemetryService? canUdsTelemetry = null)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _chunkDownloader = chunkDownloader ?? throw new ArgumentNullException(nameof(chunkDownloader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _getConnectionType = getConnectionType ?? throw new ArgumentNullException(nameof(getConnectionType));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _udsHistoryService = udsHistoryService;
        _udsClient = udsClient;
        _canUdsTelemetry = canUdsTelemetry;

        // Read and Clear re-query these predicates when RaiseCommandCanExecuteChanged fires.
        // ExportCommand has no predicate and stays enabled; ExportCsvAsync reports empty data
        // itself.
        ReadCommand = new RelayCommand<object?>(_ => ReadDataAsync(), _ => CanRead);
        ClearCommand = new RelayCommand<object?>(_ => ClearData(), _ => CanClear);
        ExportCommand = new RelayCommand<object?>(_ => ExportCsvAsync());
    }

    public void SetMainViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
    }

    /// <summary>
    /// Every use of the system view model is null-conditional, so without it reads simply skip
    /// pausing and resuming its auto refresh.
    /// </summary>
    public void SetSystemViewModel(SystemViewModel systemViewModel) => _systemViewModel = systemViewModel ?? throw new ArgumentNullException(nameof(systemViewModel));

    /// <summary>
    /// This is async void because it is the command handler; both transport paths wrap their work
    /// in try/catch/finally. The IsDownloading check stops a second read from starting while one is
    /// running, even if the button state lags.
    /// </summary>
    private async void ReadDataAsync()
    {
        if (IsDownloading)
            return;

        if (!IsTransportConnected())
        {
            StatusMessage = "Not connected - please connect to BMS first";
            return;
        }

        if (_getConnectionType() == ConnectionType.CanUds)
        {
            await ReadDataUdsAsync();
        }
        else
        {
            await ReadDataUartAsync();
        }
    }

    /// <summary>
    /// Serial path: pause telemetry, read indices, upload RAM, re-read indices, upload NOR sectors,
    /// then report counts. Progress and the status messages advance along the way.
    /// </summary>
    private async Task ReadDataUartAsync()
    {
        try
        {
            // Set inside the try so the finally always clears it and resumes telemetry, including
            // on early returns such as no selected pack.
            IsDownloading = true;
            DownloadProgress = 0;

            // Pause telemetry to avoid interference
            PauseTransportTelemetry();
            _systemViewModel?.PauseAutoRefresh();

            // Get selected pack from MainViewModel
            var selectedPack = _mainViewModel?.SelectedPack;
            // Returning here still runs the finally, which resumes the telemetry paused just
            // above.
            if (selectedPack == null)
            {
                StatusMessage = "No pack selected";
                return;
            }

            var packSubIndex = selectedPack.SubIndex;
            _logger.LogInformation("Starting history & events download for pack {Pack}", packSubIndex);

            // Clear existing data
            AllRows.Clear();
            FilteredRows.Clear();
            // Counts rows added by AddSortedRecordsToUiAsync across RAM and all sectors; the
            // completion messages report it.
            _recordsParsed = 0;

            DownloadStatusMessage = "Fetching history info...";

            // Step 1: Get initial history info (WI, RI, Ongoing)
            var historyInfo = await _bmsClient.GetHistoryInfoAsync(packSubIndex);

            _logger.LogInformation("History info: WI={WI}, RI={RI}, Ongoing={Ongoing} bytes",
                historyInfo.WI, historyInfo.RI, historyInfo.Ongoing);

            // Calculate estimated total records for progress
            var ramRecords = historyInfo.Ongoing / HistoryRecordParser.RecordLength;
            var iterator = new HistoryIndexIterator(historyInfo.WI, historyInfo.RI);
            var totalNorSectors = iterator.GetTotalCount();
            var estimatedFlashRecords = totalNorSectors * 53;
            _estimatedTotalRecords = ramRecords + estimatedFlashRecords;

            _logger.LogInformation("Estimated records: RAM={RamRecords}, Flash sectors={FlashSectors}, Total={Total}",
                ramRecords, totalNorSectors, _estimatedTotalRecords);

            // One unit for the RAM transfer when Ongoing is nonzero, plus one per sector in the
            // initial range. With RAM and 3 sectors that is 4 units, so the bar reads 25, 50, 75,
            // then 99 after the last unit (clamped), and 100 only when the success path sets it
            // below.
            ResetProgressTracking((historyInfo.Ongoing > 0 ? 1 : 0) + totalNorSectors);

            // Skip the RAM download if Ongoing is empty
            if (historyInfo.Ongoing > 0)
            {
                await DownloadRamDataAsync(packSubIndex, ramRecords);
                AdvanceProgress();
            }

            // Indices are read again after the RAM transfer so the flash range reflects the device
            // at that point. The sector count can differ from the progress total set earlier; the
            // clamp in AdvanceProgress keeps the bar below 100.
            DownloadStatusMessage = "Refreshing indices...";
            historyInfo = await _bmsClient.GetHistoryInfoAsync(packSubIndex);
            _logger.LogDebug("Refreshed indices: WI={WI}, RI={RI}", historyInfo.WI, historyInfo.RI);

            // Download NOR sectors between WI and RI (only if there are committed sectors)
            if (historyInfo.WI != historyInfo.RI)
            {
                await DownloadFlashDataAsync(packSubIndex, historyInfo.WI, historyInfo.RI);
            }
            else
            {
                _logger.LogInformation("No committed NOR data (WI == RI), RAM-only history");
            }

            DownloadStatusMessage = $"Download complete! {_recordsParsed} records downloaded.";
            // LogType 0 is counted as History and 1 as Events, matching PassesLogTypeFilter.
            StatusMessage = $"Downloaded {_recordsParsed} records (History: {AllRows.Count(r => r.LogType == 0)}, Events: {AllRows.Count(r => r.LogType == 1)})";
            DownloadProgress = 100;
        }
        catch (Exception ex)
        {
            // Any exception ends the transfer, but rows already merged into the grid remain.
            _logger.LogError(ex, "Error downloading history & events data");
            StatusMessage = $"Error: {ex.Message}";
            DownloadStatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsDownloading = false;

            // Resume telemetry
            ResumeTransportTelemetry();
            _systemViewModel?.ResumeAutoRefresh();
        }
    }

    /// <summary>
    /// CAN UDS path with the same RAM-then-NOR shape as the serial path. It adds a
    /// programming-level security unlock, uses UdsHistoryRecordParser and handles per-sector
    /// failures inline.
    /// </summary>
    private async Task ReadDataUdsAsync()
    {
        try
        {
            IsDownloading = true;
            DownloadProgress = 0;

            // Pause telemetry to avoid interference
            PauseTransportTelemetry();
            _systemViewModel?.PauseAutoRefresh();

            // Checked after pausing, so returning here still lets the finally resume telemetry.
            if (_udsHistoryService == null || _udsClient == null)
            {
                StatusMessage = "UDS History service not available";
                _logger.LogError("UDS History: Services not available (not injected)");
                return;
            }

            _logger.LogInformation("UDS History: Starting download via RequestUpload (0x35/0x36/0x37)");

            // Clear existing data
            AllRows.Clear();
            FilteredRows.Clear();
            _recordsParsed = 0;

            DownloadStatusMessage = "Unlocking security access (Programming)...";
            // The unlock must succeed before any upload. A false result and an exception both end
            // the read before the queue info is read.
            try
            {
                if (!await _udsClient.SecurityAccessProgrammingAsync())
                {
                    StatusMessage = "Failed to unlock security access (Programming level required for history download)";
                    _logger.LogError("UDS History: Security access denied");
                    return;
                }

                _logger.LogInformation("UDS History: Security access granted");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Security access failed: {ex.Message}";
                _logger.LogError(ex, "UDS History: Security access failed");
                return;
            }

            DownloadStatusMessage = "Reading history queue info...";
            // No pack index is passed here; the reply carries the pack number, which is only
            // logged.
            var historyInfo = await _udsHistoryService.ReadHistoryInfoAsync();
            _logger.LogInformation("UDS History: Queue info - pack={Pack} ongoing={Ongoing} bytes, WI={WI}, RI={RI}",
                historyInfo.PackNumber, historyInfo.Ongoing, historyInfo.WI, historyInfo.RI);

            // Calculate estimated total records for progress
            var ramRecords = historyInfo.Ongoing / UdsHistoryRecordParser.RecordSize;
            var norSectors = _udsHistoryService.CommittedNorCount(historyInfo.WI, historyInfo.RI);
            var estimatedNorRecords = norSectors * 20;
            _estimatedTotalRecords = ramRecords + estimatedNorRecords;

            _logger.LogInformation("UDS History: Estimated records - RAM: ~{RamRecords}, NOR sectors: {NorSectors}, Total: ~{Total}",
                ramRecords, norSectors, _estimatedTotalRecords);

            ResetProgressTracking((historyInfo.Ongoing > 0 ? 1 : 0) + norSectors);

            if (historyInfo.Ongoing > 0)
            {
                DownloadStatusMessage = "Downloading RAM data...";
                _logger.LogInformation("UDS History: Downloading RAM (file_index 0xFFFF)");

                // The callback forwards the service's upload progress text straight into
                // DownloadStatusMessage while the RAM buffer transfers.
                var ramData = await _udsHistoryService.UploadFileIndexAsync(0xFFFF, msg => DownloadStatusMessage = msg);
                var ramRows = UdsHistoryRecordParser.ParseRecords(ramData.ToArray(), _logger);
                _logger.LogInformation("UDS History: Parsed {Count} records from RAM", ramRows.Count);

                await AddSortedRecordsToUiAsync(ramRows);
                AdvanceProgress();
            }
            else
            {
                _logger.LogInformation("UDS History: RAM empty (ongoing=0), skipping");
            }

            DownloadStatusMessage = "Refreshing queue info...";
            historyInfo = await _udsHistoryService.ReadHistoryInfoAsync();
            _logger.LogDebug("UDS History: Refreshed - WI={WI}, RI={RI}", historyInfo.WI, historyInfo.RI);

            // Sector indices come from the refreshed WI/RI; an empty list is treated as RAM-only
            // history.
            var norIndices = _udsHistoryService.NorSectorIndices(historyInfo.WI, historyInfo.RI);
            if (norIndices.Count > 0)
            {
                _logger.LogInformation("UDS History: Downloading {Count} NOR sectors", norIndices.Count);

                var sectorCount = 0;
                foreach (var sectorIndex in norIndices)
                {
                    // The connection is checked before each sector through IsTransportConnected,
                    // so stopped CAN UDS telemetry also ends the loop; rows already downloaded
                    // stay in the grid.
                    if (!IsTransportConnected())
                    {
                        _logger.LogWarning("UDS History: Connection lost during NOR download at sector {Sector}", sectorIndex);
                        StatusMessage = "Connection lost - download incomplete";
                        return;
                    }

                    sectorCount++;
                    DownloadStatusMessage = $"Downloading NOR sector {sectorCount}/{norIndices.Count} (index {sectorIndex})...";

                    // A failing sector is logged and skipped, and progress still advances so the
                    // bar keeps moving through the remaining sectors.
                    try
                    {
                        var sectorData = await _udsHistoryService.UploadFileIndexAsync(sectorIndex, msg => DownloadStatusMessage = msg);
                        var sectorRows = UdsHistoryRecordParser.ParseRecords(sectorData.ToArray(), _logger);
                        _logger.LogDebug("UDS History: Parsed {Count} records from sector {Sector}", sectorRows.Count, sectorIndex);
                        await AddSortedRecordsToUiAsync(sectorRows);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "UDS History: Error reading sector {Sector}, skipping", sectorIndex);
                    }
                    AdvanceProgress();
                }
            }
            else
            {
                _logger.LogInformation("UDS History: No committed NOR data (WI==RI), RAM-only history");
            }

            DownloadStatusMessage = $"Download complete! {_recordsParsed} records downloaded.";
            StatusMessage = $"Downloaded {_recordsParsed} records (History: {AllRows.Count(r => r.LogType == 0)}, Events: {AllRows.Count(r => r.LogType == 1)})";
            DownloadProgress = 100;

            _logger.LogInformation("UDS History: Download complete - Total: {Total}, History: {History}, Events: {Events}",
                _recordsParsed, AllRows.Count(r => r.LogType == 0), AllRows.Count(r => r.LogType == 1));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UDS History: Error downloading data");
            StatusMessage = $"Error: {ex.Message}";
            DownloadStatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsDownloading = false;

            // Resume telemetry
            ResumeTransportTelemetry();
            _systemViewModel?.ResumeAutoRefresh();
        }
    }

    /// <summary>
    /// Uploads the RAM buffer through the chunk downloader using file index 0xFFFF. Failed chunks
    /// are logged and whatever data came back is still parsed. Any exception is downgraded to a
    /// warning so the caller goes on to the flash phase; expectedRecords is only logged.
    /// </summary>
    private async Task DownloadRamDataAsync(ushort packSubIndex, int expectedRecords)
    {
        DownloadStatusMessage = "Downloading RAM data...";
        _logger.LogInformation("Downloading RAM data (expected ~{ExpectedRecords} records)", expectedRecords);

        try
        {
            var result = await _chunkDownloader.DownloadFileIndexAsync(packSubIndex, 0xFFFF, RamChunkTimeout);

            if (result.FailedChunks.Count > 0)
            {
                _logger.LogWarning("RAM download had {FailedCount} failed chunks", result.FailedChunks.Count);
            }

            // EV boards use their own record parser; every other board type shares
            // HistoryRecordParser.
            var records = _config.BoardType == BoardType.EV
                ? EvHistoryRecordParser.ParseRecords(result.Data, _logger)
                : HistoryRecordParser.ParseRecords(result.Data, _logger);
            _logger.LogInformation("Parsed {RecordCount} records from RAM data", records.Count);

            await AddSortedRecordsToUiAsync(records);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download RAM data, continuing with flash data");
        }
    }

    /// <summary>
    /// Walks the sector indices that HistoryIndexIterator yields for WI/RI and uploads and merges
    /// each one in turn. A sector failure is logged and skipped, and a lost serial link returns
    /// early with a status message.
    /// </summary>
    private async Task DownloadFlashDataAsync(ushort packSubIndex, ushort wi, ushort ri)
    {
        var iterator = new HistoryIndexIterator(wi, ri);
        var indices = iterator.GetIndices().ToList();
        var totalSectors = indices.Count;

        // The logged start is WI-1 wrapped into the ring, so a wi of 0 logs RingSize-1 rather than
        // -1.
        _logger.LogInformation("Downloading {TotalSectors} NOR sectors from (WI-1)={Start} to RI={End}",
            totalSectors, (wi - 1 + HistoryIndexIterator.RingSize) % HistoryIndexIterator.RingSize, ri);

        foreach (var index in indices)
        {
            // This path checks the serial service directly rather than IsTransportConnected.
            if (!_serialService.IsConnected)
            {
                _logger.LogWarning("Connection lost during flash download at index {Index}", index);
                StatusMessage = "Connection lost - download incomplete";
                return;
            }

            DownloadStatusMessage = "Downloading flash data...";

            try
            {
                var result = await _chunkDownloader.DownloadFileIndexAsync(packSubIndex, index, FlashChunkTimeout);

                if (result.FailedChunks.Count > 0)
                {
                    _logger.LogWarning("Sector {Index} had {FailedCount} failed chunks", index, result.FailedChunks.Count);
                }

                var records = _config.BoardType == BoardType.EV
                    ? EvHistoryRecordParser.ParseRecords(result.Data, _logger)
                    : HistoryRecordParser.ParseRecords(result.Data, _logger);
                _logger.LogDebug("Parsed {RecordCount} records from sector {Index}", records.Count, index);
                await AddSortedRecordsToUiAsync(records);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading sector {Index}, skipping", index);
            }
            AdvanceProgress();
        }
    }

    /// <summary>
    /// Sorts each batch newest-first on the calling thread, then merges it into both collections on
    /// the UI thread. Awaiting the dispatch keeps the next sector from starting before the grid is
    /// updated.
    /// </summary>
    private async Task AddSortedRecordsToUiAsync(List<HistoryEventRow> records)
    {
        if (records.Count == 0)
            return;

        // Required because MergeNewestFirst assumes both inputs are already in descending
        // timestamp order.
        var sorted = records.OrderByDescending(r => r.Timestamp).ToList();
        // Incremented before the UI dispatch, on the calling thread.
        _recordsParsed += sorted.Count;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Linear-merge the small incoming list instead of re-sorting the whole collection on every chunk.
            AllRows.ReplaceAll(MergeNewestFirst(AllRows, sorted));

            // Only the new rows are filtered. FilteredRows already holds the existing rows that
            // pass, so merging them keeps it equal to AllRows filtered, in the same order.
            var newFilteredRecords = sorted.Where(PassesFilter).ToList();
            if (newFilteredRecords.Count > 0)
            {
                FilteredRows.ReplaceAll(MergeNewestFirst(FilteredRows, newFilteredRecords));
            }

            OnPropertyChanged(nameof(RecordCountSummary));
        });
    }

    /// <summary>
    /// Two-pointer merge of two descending lists into a new list in one pass over both. Ties go to
    /// existing rows (&gt;=), so rows downloaded earlier stay ahead of later rows with the same
    /// timestamp. Example: existing [10,7,3] and incoming [8,3] give [10,8,7,3 existing,3
    /// incoming].
    /// </summary>
    private static List<HistoryEventRow> MergeNewestFirst(IReadOnlyList<HistoryEventRow> existing, IReadOnlyList<HistoryEventRow> incoming)
    {
        var merged = new List<HistoryEventRow>(existing.Count + incoming.Count);
        var i = 0;
        var j = 0;
        while (i < existing.Count && j < incoming.Count)
        {
            if (existing[i].Timestamp >= incoming[j].Timestamp)
                merged.Add(existing[i++]);
            else
                merged.Add(incoming[j++]);
        }
        // Once one side runs out, the rest of the other is already ordered and is appended
        // unchanged.
        while (i < existing.Count)
            merged.Add(existing[i++]);
        while (j < incoming.Count)
            merged.Add(incoming[j++]);
        return merged;
    }

    /// <summary>
    /// Returns true if the record passes the LogType filter (History / Events / All).
    /// </summary>
    private bool PassesLogTypeFilter(HistoryEventRow record)
    {
        // Matching is by exact string; "All" and any other value pass every record.
        return FilterMode switch
        {
            "History" => record.LogType == 0,
            "Events" => record.LogType == 1,
            _ => true
        };
    }

    /// <summary>
    /// Returns true if the record passes the severity filter (INFO / WARNING / ERROR / All).
    /// </summary>
    private bool PassesSeverityFilter(HistoryEventRow record)
    {
        // EventType 0, 1 and 2 map to INFO, WARNING and ERROR; "All" or any other mode value
        // passes every record.
        return SeverityFilterMode switch
        {
            "INFO" => record.EventType == 0,
            "WARNING" => record.EventType == 1,
            "ERROR" => record.EventType == 2,
            _ => true
        };
    }

    /// <summary>
    /// Returns true if the record passes all active filters (LogType and Severity).
    /// </summary>
    private bool PassesFilter(HistoryEventRow record)
    {
        return PassesLogTypeFilter(record) && PassesSeverityFilter(record);
    }

    /// <summary>
    /// Full rebuild from AllRows, used when a filter changes. Where keeps the AllRows order, so
    /// FilteredRows stays newest-first.
    /// </summary>
    private void ApplyFilter()
    {
        var filtered = AllRows.Where(PassesFilter);
        FilteredRows.ReplaceAll(filtered);

        OnPropertyChanged(nameof(RecordCountSummary));
        _logger.LogDebug("Applied filter (log={LogFilter}, severity={SeverityFilter}): {FilteredCount} of {TotalCount} records",
            FilterMode, SeverityFilterMode, FilteredRows.Count, AllRows.Count);
    }

    /// <summary>
    /// Resets rows, the parsed count and progress locally only; nothing is sent to the device.
    /// </summary>
    private void ClearData()
    {
        AllRows.Clear();
        FilteredRows.Clear();
        _recordsParsed = 0;
        OnPropertyChanged(nameof(RecordCountSummary));
        StatusMessage = "Data cleared";
        DownloadProgress = 0;
        DownloadStatusMessage = string.Empty;
    }

    /// <summary>
    /// Called by MainViewModel when connection state changes.
    /// </summary>
    public void OnConnectionStateChanged(AppConnectionState state)
    {
        // Raised on every state change because CanRead depends on transport state this view model
        // is not notified of otherwise.
        OnPropertyChanged(nameof(CanRead));
        OnPropertyChanged(nameof(CanClear));
        RaiseCommandCanExecuteChanged();

        // Stop download if connection is lost during operation
        if (!state.IsConnected && IsDownloading)
        {
            _logger.LogWarning("Connection lost during download");
            IsDownloading = false;
            StatusMessage = "Connection lost - download stopped";
            DownloadStatusMessage = "Connection lost";
            // Calls TelemetryService.Stop directly rather than going through
            // PauseTransportTelemetry.
            _telemetryService.Stop();
            _systemViewModel?.PauseAutoRefresh();
        }
    }

    private TopLevel? _topLevel;
    private int _recordsParsed;
    private SystemViewModel? _systemViewModel;
    /// <summary>
    /// Set during reads and written to the log only.
    /// </summary>
    private int _estimatedTotalRecords;
    /// <summary>
    /// Units of work for the progress bar: one for the RAM transfer plus one per NOR sector,
    /// counted up by AdvanceProgress.
    /// </summary>
    private int _progressTotalUnits;
    private int _progressCompletedUnits;

    private void ResetProgressTracking(int totalUnits)
    {
        // A negative total floors to zero, which makes AdvanceProgress leave the bar untouched.
        _progressTotalUnits = Math.Max(totalUnits, 0);
        _progressCompletedUnits = 0;
        DownloadProgress = 0;
    }

    /// <summary>
    /// Percent is truncated and capped at 99, so only a completed read shows 100. Example: 1 of 3
    /// units gives 33, and 3 of 3 gives 99.
    /// </summary>
    private void AdvanceProgress()
    {
        _progressCompletedUnits++;
        if (_progressTotalUnits <= 0)
            return;

        var percent = (int)(100.0 * _progressCompletedUnits / _progressTotalUnits);
        DownloadProgress = Math.Clamp(percent, 0, 99);
    }

    private bool IsTransportConnected()
    {
        // Plain CAN always reports not connected, so Read stays disabled there. CAN UDS counts as
        // connected only while its telemetry service runs, and any other type uses the serial
        // link.
        return _getConnectionType() switch
        {
            ConnectionType.Can => false,
            ConnectionType.CanUds => _canUdsTelemetry?.IsRunning == true,
            _ => _serialService.IsConnected
        };
    }

    private void PauseTransportTelemetry()
    {
        // CAN UDS pauses its own telemetry service; every other connection type stops the serial
        // telemetry service.
        if (_getConnectionType() == ConnectionType.CanUds)
        {
            _canUdsTelemetry?.Pause();
            return;
        }

        _telemetryService.Stop();
    }

    private void ResumeTransportTelemetry()
    {
        if (_getConnectionType() == ConnectionType.CanUds)
        {
            _canUdsTelemetry?.Resume();
            return;
        }

        // Serial telemetry is restarted at a 2-second interval only if the port is still open, so
        // a link lost during the download is not polled.
        if (_serialService.IsConnected)
        {
            _telemetryService.Start(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// Export current filtered rows to CSV file.
    /// </summary>
    private async void ExportCsvAsync()
    {
        // Writes FilteredRows rather than AllRows, so the file matches the filters currently
        // applied.
        try
        {
            if (FilteredRows.Count == 0)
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

            var options = new FilePickerSaveOptions
            {
                Title = "Save History & Events Data",
                SuggestedFileName = $"HistoryEvents_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("CSV files")
                    {
                        Patterns = new[] { "*.csv" },
                        MimeTypes = new[] { "text/csv" }
                    },
                    FilePickerFileTypes.All
                }
            };

            var file = await storageProvider.SaveFilePickerAsync(options);
            if (file is null)
            {
                StatusMessage = "Export cancelled.";
                return;
            }

            // Both the stream and the writer are disposed at the end of the try scope, which
            // flushes the file.
            await using var stream = await file.OpenWriteAsync();
            using var writer = new StreamWriter(stream);

            // Find max cells and temps across all records to create appropriate columns
            var maxCells = FilteredRows.Max(r => Math.Max(r.CellCount, Math.Max(r.CellVoltages.Count, r.CellVoltageDisplayValues.Count)));
            var maxTemps = FilteredRows.Max(r => Math.Max(r.TemperatureSensorCount, Math.Max(r.Temperatures.Count, r.TemperatureDisplayValues.Count)));

            // Build header with dynamic cell/temp columns
            var headers = new List<string>
            {
                "Timestamp",
                "LogType",
                "EventType",
                "EventInfo",
                "BmsState",
                "CellCount",
                "TempCount",
                "SOC",
                "Voltage",
                "Current",
                "Power",
                "SOH",
                "StoredCapacity",
                "FullCapacity",
                "CycleCount",
                "Humidity",
                "CellTempMin",
                "CellTempMax",
                "PcbTemp",
                "FetTemp",
                "WarningState",
                "ProtectionState",
                "BalancingState",
                "MaxVoltage",
                "MaxVoltageCell",
                "MinVoltage",
                "MinVoltageCell",
                "VoltageDifference"
            };

            // Add temperature columns
            for (int i = 0; i < maxTemps; i++)
            {
                // The header has 28 fixed columns, then T1..Tn, then C1..Cn; the row loop below
                // must add values in the same order.
                headers.Add($"T{i + 1}");
            }

            // Add cell voltage columns
            for (int i = 0; i < maxCells; i++)
            {
                headers.Add($"C{i + 1}");
            }

            // Header names contain no commas, so a plain join is enough.
            writer.WriteLine(string.Join(",", headers));

            // Fractional values use the invariant culture so the decimal separator is always a dot
            // and never collides with the comma delimiter. The three state fields are wrapped in
            // double quotes so any commas in their text stay inside one field.
            foreach (var row in FilteredRows)
            {
                // Build row with log info fields (raw values for CSV)
                var csvRow = new List<string>
                {
                    row.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                    row.LogTypeString,
                    row.EventTypeString,
                    row.EventInfo.ToString(),
                    row.BmsStateString,
                    row.CellCount.ToString(),
                    row.TemperatureSensorCount.ToString(),
                    row.Soc.ToString(),
                    row.ScaledPackVoltage.ToString("F2", CultureInfo.InvariantCulture),
                    row.PackCurrent.ToString("F1", CultureInfo.InvariantCulture),
                    row.PackPower.ToString("F0", CultureInfo.InvariantCulture),
                    row.Soh.ToString(),
                    row.StoredCapacity.ToString(),
                    row.FullCapacity.ToString(),
                    row.CycleCount.ToString(),
                    row.Humidity.ToString(),
                    row.CellTempMin.ToString("F1", CultureInfo.InvariantCulture),
                    row.CellTempMax.ToString("F1", CultureInfo.InvariantCulture),
                    row.PcbTemperature.ToString(),
                    row.FetTemperature.ToString(),
                    $"\"{row.WarningState}\"",
                    $"\"{row.ProtectionState}\"",
                    $"\"{row.BalancingState}\"",
                    row.MaxVoltage.ToString("F2", CultureInfo.InvariantCulture),
                    row.MaxVoltageCell.ToString(),
                    row.MinVoltage.ToString("F2", CultureInfo.InvariantCulture),
                    row.MinVoltageCell.ToString(),
                    row.VoltageDifference.ToString("F2", CultureInfo.InvariantCulture)
                };

                // Add temperature values (using display strings when available, fallback to raw values)
                for (int i = 0; i < maxTemps; i++)
                {
                    csvRow.Add(FormatCsvTemperature(row, i));
                }

                // Add cell voltage values (using display strings when available, fallback to converting raw values)
                for (int i = 0; i < maxCells; i++)
                {
                    csvRow.Add(FormatCsvCellVoltage(row, i));
                }

                writer.WriteLine(string.Join(",", csvRow));
            }

            // The summary reports the dynamic column widths so the file layout can be checked
            // against the grid.
            StatusMessage = $"Exported {FilteredRows.Count} rows to {file.Name} (max {maxCells} cells, {maxTemps} temps)";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
            _logger.LogError(ex, "Failed to export history & events data");
        }
    }

    /// <summary>
    /// Format temperature for CSV export with N/A support.
    /// </summary>
    private static string FormatCsvTemperature(HistoryEventRow row, int index)
    {
        // A non-empty display string wins; otherwise the raw value is printed with one decimal,
        // and an index beyond both lists gives an empty field.
        if (index < row.TemperatureDisplayValues.Count && !string.IsNullOrEmpty(row.TemperatureDisplayValues[index]))
        {
            return row.TemperatureDisplayValues[index];
        }
        if (index < row.Temperatures.Count)
        {
            return row.Temperatures[index].ToString("F1", CultureInfo.InvariantCulture);
        }
        return "";
    }

    /// <summary>
    /// Format cell voltage for CSV export with N/A support.
    /// </summary>
    private static string FormatCsvCellVoltage(HistoryEventRow row, int index)
    {
        // Same precedence as temperatures; raw cell voltages are in millivolts and divided by
        // 1000, so 3312 becomes "3.312".
        if (index < row.CellVoltageDisplayValues.Count && !string.IsNullOrEmpty(row.CellVoltageDisplayValues[index]))
        {
            return row.CellVoltageDisplayValues[index];
        }
        if (index < row.CellVoltages.Count)
        {
            return (row.CellVoltages[index] / 1000.0).ToString("F3", CultureInfo.InvariantCulture); // Convert mV to V
        }
        return "";
    }

    /// <summary>
    /// The casts are needed because the properties are typed as ICommand; only Read and Clear have
    /// guards to re-evaluate.
    /// </summary>
    private void RaiseCommandCanExecuteChanged()
    {
        (ReadCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (ClearCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
    }
}
