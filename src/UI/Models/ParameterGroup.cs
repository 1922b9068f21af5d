/*
 * A named, collapsible group of ParameterItem rows that starts collapsed. Only IsExpanded raises
 * change notification, so Name and IsEnabled should be set before the group is bound.
 */
using System.Collections.ObjectModel;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Models;

/// <summary>A collapsible category of parameters on the Parameters page.</summary>
public class ParameterGroup : ViewModelBase
{
    private bool _isExpanded;

    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// The collection is get-only, so items are added and removed in place instead of the list
    /// being replaced.
    /// </summary>
    public ObservableCollection<ParameterItem> Parameters { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
}
