/*
 * Lets a bound list be refilled in one step: ReplaceAll edits the underlying list directly and
 * then raises a single Count notification, a single indexer notification and a single Reset,
 * instead of one notification per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BMS.Desktop.UI.Models;

/// <summary>An ObservableCollection that can swap its whole content with one Reset notification.</summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Copying first lets items be a query over this same collection; clearing Items before
        // enumerating it would empty the source.
        var newItems = new List<T>(items);
        Items.Clear();
        foreach (var item in newItems)
            Items.Add(item);

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the property name that bindings watch for indexer changes.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
