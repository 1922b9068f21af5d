using System.Collections.ObjectModel;
using System.Windows.Input;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.UI.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// ViewModel for the Packs tab that aggregates data from all 16 packs.
/// Displays pack data in a grid with packs as columns and parameters as rows.
/// </summary>
public class PacksViewModel : ViewModelBase, IDisposable
{
    private readonly BmsClient _bmsClient;
    private readonly ILogger<PacksViewModel> _logger;
    private readonly BmsCommunicationConfig _config;
    private bool _isPolling;
    private bool _isConnected;
    private bool _isParallelMode;
    private string _statusMessage = string.Empty;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _pollingTask;
    private int _currentPackNumber;

    /// <summary>
    /// Gets the collection of pack data rows.
    /// </summary>
    public ObservableCollection<PackRow> Rows { get; }

    /// <summary>
    /// Gets or sets whether polling is currently active.
    /// </summary>
    public bool IsPolling
    {
        get => _isPolling;
        set
        {
            // CanRead and CanStop depend on this flag, so bindings and both commands must re-query
            // whenever it changes.
            if (SetProperty(ref _isPolling, value))
            {
                OnPropertyChanged(nameof(CanRead));
                OnPropertyChanged(nameof(CanStop));
                RaiseCommandCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the client is connected to the BMS system.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (SetProperty(ref _isConnected, value))
            {
                OnPropertyChanged(nameof(CanRead));
                OnPropertyChanged(nameof(CanStop));
                RaiseCommandCanExecuteChanged();
                // Losing the connection stops the loop and blanks every column, so stale values
                // are never shown as current.
                if (!value)
                {
                    // Stop polling and clear data when disconnected
                    StopPolling();
                    ClearPackValues();
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the client is in parallel mode.
    /// This tab is only available when parallel mode is enabled.
    /// </summary>
    public bool IsParallelMode
    {
        get => _isParallelMode;
        set
        {
            if (SetProperty(ref _isParallelMode, value))
            {
                OnPropertyChanged(nameof(CanRead));
                OnPropertyChanged(nameof(CanStop));
                RaiseCommandCanExecuteChanged();
                // Stop polling when parallel mode is turned off
                if (!value)
                {
                    StopPolling();
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets the status message displayed to the user.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Gets or sets the current pack number being polled.
    /// </summary>
    public int CurrentPackNumber
    {
        get => _currentPackNumber;
        set
        {
            // The status text includes the pack number, so it is rebuilt on each change.
            if (SetProperty(ref _currentPackNumber, value))
            {
                UpdateStatusMessage();
            }
        }
    }

    /// <summary>
    /// Gets whether the Read command can execute.
    /// </summary>
    public bool CanRead => !IsPolling && IsConnected && IsParallelMode;

    /// <summary>
    /// Gets whether the Stop command can execute.
    /// </summary>
    public bool CanStop => IsPolling && IsConnected && IsParallelMode;

    /// <summary>
    /// Gets the Read command.
    /// </summary>
    public ICommand ReadCommand { get; }

    /// <summary>
    /// Gets the Stop command.
    /// </summary>
    public ICommand StopCommand { get; }


    /// <summary>
    /// Initializes a new instance of the <see cref="PacksViewModel"/> class.
    /// </summary>
    /// <param name="bmsClient">The BMS client instance.</param>
    /// <param name="logger">The logger instance.</param>
    /// <param name="config">The communication configuration.</param>
    public PacksViewModel(BmsClient bmsClient, ILogger<PacksViewModel> logger, BmsCommunicationConfig config)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _config = config ?? throw new ArgumentNullException(nameof(config));

        Rows = new ObservableCollection<PackRow>();
        InitializeRows();

        // Initialize commands
        ReadCommand = new RelayCommand<object?>(_ => StartPolling(), _ => CanRead);
        StopCommand = new RelayCommand<object?>(_ => StopPolling(), _ => CanStop);

        // Initialize status
        UpdateStatusMessage();
    }

    /// <summary>
    /// Initializes all rows with their respective parameter names and units.
    /// </summary>
    private void InitializeRows()
    {
        // Generic parameters
        Rows.Add(new PackRow { ParameterName = "Pack Number", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Cell Count", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Temp Sensors", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "SOC", Unit = "%" });
        Rows.Add(new PackRow { ParameterName = "SOH", Unit = "%" });
        Rows.Add(new PackRow { ParameterName = "Current", Unit = "A" });
        Rows.Add(new PackRow { ParameterName = "Voltage", Unit = "V" });
        Rows.Add(new PackRow { ParameterName = "Power", Unit = "W" });
        Rows.Add(new PackRow { ParameterName = "Stored Capacity", Unit = "Ah" });
        Rows.Add(new PackRow { ParameterName = "Full Capacity", Unit = "Ah" });
        Rows.Add(new PackRow { ParameterName = "Cycle Count", Unit = "" });

        // Temperature rows
        Rows.Add(new PackRow { ParameterName = "Temp 1", Unit = "raw" });
        Rows.Add(new PackRow { ParameterName = "Temp 2", Unit = "raw" });
        Rows.Add(new PackRow { ParameterName = "Temp 3", Unit = "raw" });
        Rows.Add(new PackRow { ParameterName = "Temp 4", Unit = "raw" });
        Rows.Add(new PackRow { ParameterName = "Temp 5", Unit = "raw" });
        Rows.Add(new PackRow { ParameterName = "Temp 6", Unit = "raw" });
        Rows.Add(new PackRow { ParameterName = "Environment Temp", Unit = "°C" });
        Rows.Add(new PackRow { ParameterName = "MOSFET Temp", Unit = "°C" });
        Rows.Add(new PackRow { ParameterName = "Cell Temp Min", Unit = "°C" });
        Rows.Add(new PackRow { ParameterName = "Cell Temp Max", Unit = "°C" });

        // Balancing, warnings, protections, info, errors
        Rows.Add(new PackRow { ParameterName = "Balancing Bitmap", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Warnings", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Protections", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Info", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Errors", Unit = "" });

        // Cell voltage diagnostics (max/min excluding ignored cells)
        Rows.Add(new PackRow { ParameterName = "Max Voltage", Unit = "mV" });
        Rows.Add(new PackRow { ParameterName = "Max Voltage Cell", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Min Voltage", Unit = "mV" });
        Rows.Add(new PackRow { ParameterName = "Min Voltage Cell", Unit = "" });
        Rows.Add(new PackRow { ParameterName = "Voltage Difference", Unit = "mV" });

        // Cells 1-16
        for (int i = 1; i <= 16; i++)
        {
            Rows.Add(new PackRow { ParameterName = $"Cell {i}", Unit = "mV" });
        }
    }

    /// <summary>
    /// Starts polling all 16 packs sequentially.
    /// </summary>
    private void StartPolling()
    {
        // Guards against starting a second loop while one is already running.
        if (IsPolling)
        {
            return;
        }

        // Created before IsPolling is set and before the task starts, so the loop's first check
        // sees a live token.
        _cancellationTokenSource = new CancellationTokenSource();
        IsPolling = true;
        _pollingTask = Task.Run(() => PollingLoopAsync(_cancellationTokenSource.Token));

        _logger.LogInformation("Started polling all 16 packs");
    }

    /// <summary>
    /// Stops polling all packs.
    /// </summary>
    public void StopPolling()
    {
        if (!IsPolling)
        {
            return;
        }

        // Cancelling only signals the loop; it is not awaited. A pack result still in flight can
        // therefore reach the grid after Stop.
        _cancellationTokenSource?.Cancel();
        IsPolling = false;
        // Marshal property updates to UI thread
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            CurrentPackNumber = 0;
            UpdateStatusMessage();
        });

        _logger.LogInformation("Stopped polling");
    }

    /// <summary>
    /// Main polling loop that continuously polls all 16 packs sequentially.
    /// </summary>
    private async Task PollingLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // IsPolling is checked along with the token because StopPolling clears the flag right
            // after cancelling. Either signal ends the loop.
            while (!cancellationToken.IsCancellationRequested && IsPolling)
            {
                // Poll all 16 packs sequentially
                for (ushort packNum = 1; packNum <= 16; packNum++)
                {
                    if (cancellationToken.IsCancellationRequested || !IsPolling)
                    {
                        break;
                    }

                    ushort currentPack = packNum;
                    try
                    {
                        // Marshal CurrentPackNumber update to UI thread
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => CurrentPackNumber = currentPack);

                        // No token is passed here, so a request already in flight finishes even
                        // after Stop. Its result is still posted to the grid.
                        var snapshot = await _bmsClient.GetDashboardSnapshotAsync(packNum);
                        
                        // Update the column for this pack
                        // Marshal property updates to UI thread
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdatePackColumn(currentPack, snapshot));

                        _logger.LogDebug("Successfully polled pack {PackNumber}", packNum);
                    }
                    catch (TimeoutException)
                    {
                        _logger.LogWarning("Timeout polling pack {PackNumber}", packNum);
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdatePackColumnWithError(currentPack, "Timeout"));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error polling pack {PackNumber}", packNum);
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdatePackColumnWithError(currentPack, "Error"));
                    }

                    // Small delay between pack requests (50ms)
                    await Task.Delay(50, cancellationToken);
                }

                // Delay before starting next cycle (100ms)
                await Task.Delay(100, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Polling loop cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in polling loop");
        }
    }

    /// <summary>
    /// Updates a pack column with the polled snapshot data.
    /// </summary>
    /// <param name="packNum">Pack number (1-16).</param>
    /// <param name="snapshot">Dashboard snapshot.</param>
    private void UpdatePackColumn(int packNum, Core.Parsing.Models.DashboardSnapshotResponse snapshot)
    {
        // Values are written by position, so this sequence must match the order in InitializeRows
        // exactly. Adding, removing or reordering a row in one place without the other shifts
        // every later row.
        int rowIndex = 0;

        // Generic parameters
        SetPackValue(Rows[rowIndex++], packNum, snapshot.PackNumber.ToString());
        SetPackValue(Rows[rowIndex++], packNum, snapshot.CellCount.ToString());
        SetPackValue(Rows[rowIndex++], packNum, snapshot.TemperatureSensorCount.ToString());
        SetPackValue(Rows[rowIndex++], packNum, snapshot.Soc.ToString());
        SetPackValue(Rows[rowIndex++], packNum, snapshot.Soh.ToString());
        // Apply scaling: Current and Voltage are always /100
        SetPackValue(Rows[rowIndex++], packNum, (snapshot.Current / 100.0).ToString("F1"));
        SetPackValue(Rows[rowIndex++], packNum, (snapshot.PackVoltage / 100.0).ToString("F1"));
        SetPackValue(Rows[rowIndex++], packNum, ((snapshot.PackVoltage / 100.0) * (snapshot.Current / 100.0)).ToString("F0"));
        SetPackValue(Rows[rowIndex++], packNum, (snapshot.StoredCapacity / 100.0).ToString("F1"));
        SetPackValue(Rows[rowIndex++], packNum, (snapshot.FullCapacity / 100.0).ToString("F1"));
        SetPackValue(Rows[rowIndex++], packNum, snapshot.CycleCount.ToString());

        // Temperature rows (6 probes)
        bool isHw3 = snapshot.Temperatures.Length == 9 && _config.IsHardwareVersionAtLeast(3, 0);
        // Always writes six temperature rows so the row order stays aligned. Missing probes show
        // "-" instead of shifting the later rows up.
        for (int i = 0; i < 6; i++)
        {
            string tempVal = "-";
            if (i < snapshot.Temperatures.Length)
            {
                tempVal = (snapshot.Temperatures[i] / 100.0).ToString("F1");
            }
            SetPackValue(Rows[rowIndex++], packNum, tempVal);
        }

        // Extract diagnostic temperatures
        double[] cellTemps;
        double minTemp;
        double maxTemp;
        double environmentTemp;

        if (isHw3)
        {
            // HW v3.0: cell temperatures from indices 2-5, environment from index 8
            cellTemps = snapshot.Temperatures.Skip(2).Take(4).Select(t => t / 100.0).ToArray(); // indices 2, 3, 4, 5
            minTemp = cellTemps.Length > 0 ? cellTemps.Min() : 0.0;
            maxTemp = cellTemps.Length > 0 ? cellTemps.Max() : 0.0;
            environmentTemp = snapshot.Temperatures.Length > 8 ? snapshot.Temperatures[8] / 100.0 : 0.0;
        }
        else
        {
            // Earlier hardware: cell temperatures from indices 0-3, environment from index 5
            cellTemps = snapshot.Temperatures.Take(4).Select(t => t / 100.0).ToArray();
            minTemp = cellTemps.Length > 0 ? cellTemps.Min() : 0.0;
            maxTemp = cellTemps.Length > 0 ? cellTemps.Max() : 0.0;
            environmentTemp = snapshot.Temperatures.Length > 5 ? snapshot.Temperatures[5] / 100.0 : 0.0;
        }

        // The MOSFET reading comes from index 4 on both layouts. On v3 that index also falls
        // inside the cell range 2-5, so it feeds into Cell Temp Min/Max as well.
        double mosfetTemp = snapshot.Temperatures.Length > 4
            ? snapshot.Temperatures[4] / 100.0
            : 0.0;

        // Rows were added as Environment Temp then MOSFET Temp, so they are written in that order.
        SetPackValue(Rows[rowIndex++], packNum, environmentTemp.ToString("F1"));
        SetPackValue(Rows[rowIndex++], packNum, mosfetTemp.ToString("F1"));

        // Cell Temp Min and Max
        SetPackValue(Rows[rowIndex++], packNum, minTemp.ToString("F1"));
        SetPackValue(Rows[rowIndex++], packNum, maxTemp.ToString("F1"));

        // Balancing, warnings, protections, info, errors
        SetPackValue(Rows[rowIndex++], packNum, snapshot.BalancingBitmap.Length > 0 
            ? $"0x{BitConverter.ToString(snapshot.BalancingBitmap).Replace("-", "")}" 
            : "0x0000");
        SetPackValue(Rows[rowIndex++], packNum, $"0x{snapshot.Warnings:X6}");
        SetPackValue(Rows[rowIndex++], packNum, $"0x{snapshot.Protections:X6}");
        SetPackValue(Rows[rowIndex++], packNum, $"0x{snapshot.Info:X4}");
        SetPackValue(Rows[rowIndex++], packNum, $"0x{snapshot.Errors:X4}");

        // Cell Voltage Diagnostics (Max/Min excluding ignored cells)
        if (snapshot.CellVoltages.Length > 0)
        {
            CellVoltageConsideredHelper.GetMinMaxConsidered(
                snapshot.CellVoltages,
                snapshot.CellVoltageConsidered,
                out ushort minVoltage, out ushort maxVoltage,
                out int minIndex, out int maxIndex);

            // Computed as int so that subtracting the two ushorts cannot wrap around.
            int diff = maxVoltage - minVoltage;
            SetPackValue(Rows[rowIndex++], packNum, maxVoltage.ToString());
            SetPackValue(Rows[rowIndex++], packNum, maxIndex.ToString());
            SetPackValue(Rows[rowIndex++], packNum, minVoltage.ToString());
            SetPackValue(Rows[rowIndex++], packNum, minIndex.ToString());
            SetPackValue(Rows[rowIndex++], packNum, diff.ToString());
        }
        else
        {
            // Keeps rowIndex aligned with the five diagnostic rows when no cell voltages are
            // reported.
            for (int i = 0; i < 5; i++)
            {
                SetPackValue(Rows[rowIndex++], packNum, "-");
            }
        }

        // Cells (16), ignored cells shown as "-"
        for (int i = 0; i < 16; i++)
        {
            // Cells beyond the reported count, and cells not marked as considered, show "-". This
            // way all sixteen cell rows are always written.
            string cellValue = (i < snapshot.CellVoltages.Length && CellVoltageConsideredHelper.IsConsidered(i, snapshot.CellVoltageConsidered))
                ? snapshot.CellVoltages[i].ToString()
                : "-";
            SetPackValue(Rows[rowIndex++], packNum, cellValue);
        }
    }

    /// <summary>
    /// Updates a pack column with an error state.
    /// </summary>
    /// <param name="packNum">Pack number (1-16).</param>
    /// <param name="errorMessage">Error message to display.</param>
    private void UpdatePackColumnWithError(int packNum, string errorMessage)
    {
        // Set all values to error message
        foreach (var row in Rows)
        {
            SetPackValue(row, packNum, errorMessage);
        }
    }

    /// <summary>
    /// Clears all pack values and resets to "-".
    /// </summary>
    private void ClearPackValues()
    {
        foreach (var row in Rows)
        {
            // Pack numbers 1-16 match the Pack1..Pack16 columns; any other number is ignored by
            // SetPackValue.
            for (int packNum = 1; packNum <= 16; packNum++)
            {
                SetPackValue(row, packNum, "-");
            }
        }
        CurrentPackNumber = 0;
        UpdateStatusMessage();
    }

    /// <summary>
    /// Sets a pack value for a specific row and pack column.
    /// </summary>
    /// <param name="row">The row to update.</param>
    /// <param name="packNum">Pack number (1-16).</param>
    /// <param name="value">Value to set.</param>
    private void SetPackValue(PackRow row, int packNum, string value)
    {
        // Pack numbers outside 1-16 fall through without any change.
        switch (packNum)
        {
            case 1: row.Pack1 = value; break;
            case 2: row.Pack2 = value; break;
            case 3: row.Pack3 = value; break;
            case 4: row.Pack4 = value; break;
            case 5: row.Pack5 = value; break;
            case 6: row.Pack6 = value; break;
            case 7: row.Pack7 = value; break;
            case 8: row.Pack8 = value; break;
            case 9: row.Pack9 = value; break;
            case 10: row.Pack10 = value; break;
            case 11: row.Pack11 = value; break;
            case 12: row.Pack12 = value; break;
            case 13: row.Pack13 = value; break;
            case 14: row.Pack14 = value; break;
            case 15: row.Pack15 = value; break;
            case 16: row.Pack16 = value; break;
        }
    }

    /// <summary>
    /// Updates the status message based on current state.
    /// </summary>
    private void UpdateStatusMessage()
    {
        if (IsPolling)
        {
            StatusMessage = $"Polling Pack {CurrentPackNumber} of 16...";
        }
        else
        {
            StatusMessage = "Click Read to start polling all 16 packs";
        }
    }

    /// <summary>
    /// Raises CanExecuteChanged for commands.
    /// </summary>
    private void RaiseCommandCanExecuteChanged()
    {
        if (ReadCommand is RelayCommand<object?> readCmd)
            readCmd.RaiseCanExecuteChanged();
        if (StopCommand is RelayCommand<object?> stopCmd)
            stopCmd.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Disposes resources.
    /// </summary>
    public void Dispose()
    {
        // Stop signals cancellation before the token source is disposed. The loop is not awaited,
        // though, and may still be finishing a request.
        StopPolling();
        _cancellationTokenSource?.Dispose();
    }
}
