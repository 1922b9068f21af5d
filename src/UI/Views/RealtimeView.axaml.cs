/*
 * Shows realtime rows in a DataGrid and adds temperature and cell-voltage columns to fit the
 * widest row. On load, the code passes the top-level to the view model, caches the grid and
 * subscribes to the view model's Rows collection. Every change to that collection recomputes the
 * needed counts, inserts temperature columns after the "Cycles" column and appends cell columns at
 * the end. It then pads each row's display lists with empty strings and rebinds the grid if any
 * padding happened. Unload detaches the handler, and the shown code only ever adds dynamic
 * columns, never removes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using BMS.Desktop.UI.Models;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views
{
    public partial class RealtimeView : UserControl
    {
        /// <summary>
        /// Looked up once with ??= and never cleared, so later loads reuse the same grid instance.
        /// </summary>
        private DataGrid? _dataGrid;
        /// <summary>
        /// Records whose Rows collection currently holds our handler, so a DataContext swap between
        /// loads detaches the old one before attaching the new one.
        /// </summary>
        private RealtimeViewModel? _subscribedVm;

        // Dynamic columns for temperature and cell voltages
        private readonly List<DataGridColumn> _dynamicTempColumns = new();
        /// <summary>
        /// The Count of each list equals the number of columns created, and item i is bound to
        /// index i of the matching display list.
        /// </summary>
        private readonly List<DataGridColumn> _dynamicCellColumns = new();

        public RealtimeView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not RealtimeViewModel vm)
                return;

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is not null)
                vm.SetTopLevel(topLevel);

            // Cache DataGrid reference
            _dataGrid ??= this.FindControl<DataGrid>("RealtimeDataGrid");
            // When the grid is not found, no subscription is made and no columns are built.
            if (_dataGrid is null) return;

            // Subscribe to Rows changes for dynamic column management
            if (_subscribedVm != vm)
            {
                if (_subscribedVm is not null)
                    _subscribedVm.Rows.CollectionChanged -= OnRowsCollectionChanged;
                _subscribedVm = vm;
                _subscribedVm.Rows.CollectionChanged += OnRowsCollectionChanged;
            }

            // Build initial dynamic columns if rows already exist
            EnsureDynamicColumns(vm);
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            if (_subscribedVm is not null)
            {
                // Removing the handler stops the Rows collection from holding a reference to this
                // view after it leaves the tree.
                _subscribedVm.Rows.CollectionChanged -= OnRowsCollectionChanged;
                _subscribedVm = null;
            }
        }

        private void OnRowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (DataContext is RealtimeViewModel vm)
            {
                // Reads the current DataContext rather than the sender, so the rebuild always uses
                // the live view model's rows.
                EnsureDynamicColumns(vm);
            }
        }

        /// <summary>
        /// Checks all visible rows for max number of temperature sensors and cell voltages,
        /// then creates dynamic columns to match.
        /// </summary>
        private void EnsureDynamicColumns(RealtimeViewModel vm)
        {
            if (_dataGrid is null) return;

            // Determine max temp sensors and cell count across all rows
            int maxTempCols = GetRequiredTempColumnCount(vm.Rows);
            int maxCellCols = GetRequiredCellColumnCount(vm.Rows);

            // Cap at reasonable maximums
            const int maxTempCap = 180;
            const int maxCellCap = 250;
            // A row reporting 200 sensors yields 180 temperature columns, and its values past
            // index 179 get no column.
            maxTempCols = Math.Min(maxTempCols, maxTempCap);
            maxCellCols = Math.Min(maxCellCols, maxCellCap);

            // Find insertion indexes
            int tempInsertIndex = FindColumnIndexByHeader("Cycles");
            // The index is found again on each call, so the insertion point follows the Cycles
            // column if other columns move; 12 is used when no header matches.
            if (tempInsertIndex >= 0) tempInsertIndex++;
            else tempInsertIndex = 12; // fallback

            // Insert temp columns after Cycles column
            while (_dynamicTempColumns.Count < maxTempCols)
            {
                int i = _dynamicTempColumns.Count;
                var col = new DataGridTextColumn
                {
                    Header = $"T{i + 1} (°C)",
                    Binding = new Binding($"TemperatureDisplayValues[{i}]", BindingMode.OneWay)
                    {
                        FallbackValue = ""
                    },
                    Width = new DataGridLength(80)
                };
                // With Cycles at index 10, the insertion base is 11. If three T columns already
                // exist, the next one (T4, i = 3) lands at 14, right after T3.
                _dataGrid.Columns.Insert(tempInsertIndex + i, col);
                _dynamicTempColumns.Add(col);
            }

            // Append cell voltage columns at the end
            while (_dynamicCellColumns.Count < maxCellCols)
            {
                int i = _dynamicCellColumns.Count;
                var col = new DataGridTextColumn
                {
                    Header = $"C{i + 1} (V)",
                    Binding = new Binding($"CellVoltageDisplayValues[{i}]", BindingMode.OneWay)
                    {
                        FallbackValue = ""
                    },
                    Width = new DataGridLength(85)
                };
                // Cell columns go after every column present at that moment, including any added
                // after earlier cell columns.
                _dataGrid.Columns.Add(col);
                _dynamicCellColumns.Add(col);
            }

            // Pad rows that don't have enough cells/temps
            // This ensures bindings don't fail
            if (PadRowsToFitColumns(vm))
            {
                // Force refresh of bindings
                RefreshGridItemsSource();
            }
        }

        private static int GetRequiredTempColumnCount(System.Collections.Generic.IEnumerable<RealtimeRow> rows)
        {
            // Materializes once so Count and Max do not enumerate the source twice.
            var list = rows as System.Collections.Generic.IList<RealtimeRow> ?? rows.ToList();
            // Max throws on an empty sequence, so no rows means zero columns.
            if (list.Count == 0) return 0;
            // Takes the largest of three counts per row. For example, 2 display values, 4
            // temperatures and a sensor count of 3 require 4 columns.
            return list.Max(r => Math.Max(r.TemperatureDisplayValues.Count,
                Math.Max(r.Temperatures.Count, r.TemperatureSensorCount)));
        }

        private static int GetRequiredCellColumnCount(System.Collections.Generic.IEnumerable<RealtimeRow> rows)
        {
            var list = rows as System.Collections.Generic.IList<RealtimeRow> ?? rows.ToList();
            if (list.Count == 0) return 0;
            return list.Max(r => Math.Max(r.CellVoltageDisplayValues.Count,
                Math.Max(r.CellVoltages.Count, r.CellCount)));
        }

        private bool PadRowsToFitColumns(RealtimeViewModel vm)
        {
            // Pads to the created (capped) column counts, not per-row counts, so every bound index
            // exists on every row.
            int tempCols = _dynamicTempColumns.Count;
            int cellCols = _dynamicCellColumns.Count;
            bool changed = false;

            foreach (var row in vm.Rows)
            {
                // Display lists are only ever lengthened, never trimmed.
                while (row.TemperatureDisplayValues.Count < tempCols)
                {
                    row.TemperatureDisplayValues.Add("");
                    changed = true;
                }
                while (row.CellVoltageDisplayValues.Count < cellCols)
                {
                    row.CellVoltageDisplayValues.Add("");
                    changed = true;
                }
            }
            // True only when at least one row gained an entry, which is what triggers the rebind.
            return changed;
        }

        /// <summary>
        /// Forces the DataGrid to refresh its rows by clearing and re-assigning the same ItemsSource.
        /// </summary>
        private void RefreshGridItemsSource()
        {
            if (_dataGrid is null) return;
            var items = _dataGrid.ItemsSource;
            // Setting null in between makes the grid see a changed ItemsSource and regenerate its
            // rows against the padded lists.
            _dataGrid.ItemsSource = null;
            _dataGrid.ItemsSource = items;
        }

        private int FindColumnIndexByHeader(string header)
        {
            if (_dataGrid is null) return -1;
            for (int i = 0; i < _dataGrid.Columns.Count; i++)
            {
                // Exact text match on the header string, returning the first hit or -1.
                if (_dataGrid.Columns[i].Header?.ToString() == header)
                    return i;
            }
            return -1;
        }
    }
}
