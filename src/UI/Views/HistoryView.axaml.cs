/*
 * Keeps a history DataGrid's per-sensor temperature columns and per-cell voltage columns matched
 * to the values carried by the view model's FilteredRows. On load it subscribes to
 * FilteredRows.CollectionChanged, and each change reruns EnsureDynamicColumns. That method trims
 * or adds columns, then pads every row's display lists with empty strings so each indexed binding
 * finds an item, and rebinds the grid if any padding happened. Unloading drops the subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BMS.Desktop.UI.Models;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views;

public partial class HistoryView : UserControl
{
    private DataGrid? _dataGrid;
    /// <summary>
    /// The view model whose FilteredRows is subscribed. It is compared by reference so a repeated
    /// Loaded with the same view model does not subscribe twice.
    /// </summary>
    private HistoryEventsViewModel? _subscribedVm;
    /// <summary>
    /// Only columns created here, kept in creation order. Columns declared in XAML are never
    /// removed by this code.
    /// </summary>
    private readonly List<DataGridColumn> _dynamicTempColumns = new();
    private readonly List<DataGridColumn> _dynamicCellColumns  = new();

    public HistoryView()
    {
        InitializeComponent();
        Loaded  += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Nothing is set up until DataContext is a HistoryEventsViewModel.
        if (DataContext is not HistoryEventsViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is not null)
            vm.SetTopLevel(topLevel);

        // The grid is looked up on the first successful load and cached after that.
        _dataGrid ??= this.FindControl<DataGrid>("HistoryDataGrid");
        if (_dataGrid is null) return;

        // When DataContext has changed to a different view model, the old subscription is dropped
        // before the new one is added.
        if (!ReferenceEquals(_subscribedVm, vm))
        {
            if (_subscribedVm is not null)
                _subscribedVm.FilteredRows.CollectionChanged -= OnRowsCollectionChanged;

            _subscribedVm = vm;
            _subscribedVm.FilteredRows.CollectionChanged += OnRowsCollectionChanged;
        }

        // Columns are built here for rows already present, because CollectionChanged reports only
        // later changes.
        EnsureDynamicColumns(vm);
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_subscribedVm is not null)
        {
            _subscribedVm.FilteredRows.CollectionChanged -= OnRowsCollectionChanged;
            _subscribedVm = null;
        }
    }

    private void OnRowsCollectionChanged(object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is HistoryEventsViewModel vm)
            EnsureDynamicColumns(vm);
    }

    private void EnsureDynamicColumns(HistoryEventsViewModel vm)
    {
        if (_dataGrid is null) return;

        var neededTemps  = GetRequiredTempColumnCount(vm.FilteredRows);
        var neededCells  = GetRequiredCellColumnCount(vm.FilteredRows);

        // Temperature columns start right after the "Humidity (%)" column. If that header is not
        // found, index 15 is used.
        int tempInsertAt = FindColumnIndexByHeader("Humidity (%)");
        if (tempInsertAt >= 0)
            tempInsertAt += 1;
        else
            tempInsertAt = 15;

        // Columns are removed from the end, so the remaining headers T1..Tn still match their
        // bindings at indexes 0..n-1.
        while (_dynamicTempColumns.Count > neededTemps)
        {
            var last = _dynamicTempColumns[^1];
            _dataGrid.Columns.Remove(last);
            _dynamicTempColumns.RemoveAt(_dynamicTempColumns.Count - 1);
        }

        while (_dynamicTempColumns.Count < neededTemps)
        {
            int idx = _dynamicTempColumns.Count;
            var column = new DataGridTextColumn
            {
                Header  = $"T{idx + 1} (°C)",
                Binding = new Avalonia.Data.Binding($"TemperatureDisplayValues[{idx}]")
                {
                    Mode = Avalonia.Data.BindingMode.Default,
                    FallbackValue = ""
                },
                Width   = new DataGridLength(80)
            };

            // For example, with Humidity at index 14, T1 is inserted at 15 and T2 at 16.
            _dataGrid.Columns.Insert(tempInsertAt + idx, column);
            _dynamicTempColumns.Add(column);
        }

        while (_dynamicCellColumns.Count > neededCells)
        {
            var last = _dynamicCellColumns[^1];
            _dataGrid.Columns.Remove(last);
            _dynamicCellColumns.RemoveAt(_dynamicCellColumns.Count - 1);
        }

        while (_dynamicCellColumns.Count < neededCells)
        {
            int idx = _dynamicCellColumns.Count;
            var column = new DataGridTextColumn
            {
                Header  = $"C{idx + 1} (V)",
                Binding = new Avalonia.Data.Binding($"CellVoltageDisplayValues[{idx}]")
                {
                    Mode = Avalonia.Data.BindingMode.Default,
                    FallbackValue = ""
                },
                Width   = new DataGridLength(85)
            };

            // Cell voltage columns are always appended after every other column.
            _dataGrid.Columns.Add(column);
            _dynamicCellColumns.Add(column);
        }

        if (PadRowsToFitColumns(vm))
            RefreshGridItemsSource();
    }

    private static int GetRequiredTempColumnCount(
        System.Collections.Generic.IEnumerable<HistoryEventRow> rows)
    {
        // Materialises the rows once so Count and Max do not enumerate the source twice.
        var list = rows as IList<HistoryEventRow> ?? rows.ToList();
        if (list.Count == 0) return 0;
        // Takes the largest of the three counts on each row, then the largest across rows. A row
        // with 3 display values, 4 temperatures and a sensor count of 2 needs 4 columns.
        return list.Max(r =>
            Math.Max(r.TemperatureDisplayValues.Count,
                Math.Max(r.Temperatures.Count, r.TemperatureSensorCount)));
    }

    private static int GetRequiredCellColumnCount(
        System.Collections.Generic.IEnumerable<HistoryEventRow> rows)
    {
        var list = rows as IList<HistoryEventRow> ?? rows.ToList();
        if (list.Count == 0) return 0;
        return list.Max(r =>
            Math.Max(r.CellVoltageDisplayValues.Count,
                Math.Max(r.CellVoltages.Count, r.CellCount)));
    }

    /// <summary>
    /// Grows each row's display lists to the current column counts, never shrinking them. Returns
    /// true if anything was added.
    /// </summary>
    private bool PadRowsToFitColumns(HistoryEventsViewModel vm)
    {
        int tempCount = _dynamicTempColumns.Count;
        int cellCount = _dynamicCellColumns.Count;
        bool changed  = false;

        foreach (var row in vm.FilteredRows)
        {
            while (row.TemperatureDisplayValues.Count < tempCount)
            {
                row.TemperatureDisplayValues.Add("");
                changed = true;
            }

            while (row.CellVoltageDisplayValues.Count < cellCount)
            {
                row.CellVoltageDisplayValues.Add("");
                changed = true;
            }
        }

        return changed;
    }

    private void RefreshGridItemsSource()
    {
        if (_dataGrid is null) return;
        var source = _dataGrid.ItemsSource;
        _dataGrid.ItemsSource = null;
        _dataGrid.ItemsSource = source;
    }

    private int FindColumnIndexByHeader(string header)
    {
        if (_dataGrid is null) return -1;
        for (int i = 0; i < _dataGrid.Columns.Count; i++)
            if (_dataGrid.Columns[i].Header?.ToString() == header)
                return i;
        return -1;
    }
}
