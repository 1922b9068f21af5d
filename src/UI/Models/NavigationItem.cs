using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Models;

/// <summary>A tab of the main window: its title, its page and whether it is shown and selectable.</summary>
public class NavigationItem : ViewModelBase
{
    private bool _isVisible = true;
    private bool _isEnabled = true;

    public string Title { get; set; } = string.Empty;
    public ViewModelBase? ViewModel { get; set; }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }
}
