using Avalonia.Controls;
using Avalonia.Interactivity;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views;

public partial class BmsControlView : UserControl
{
    public BmsControlView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The view model opens its confirm dialog over this window.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BmsControlViewModel vm && TopLevel.GetTopLevel(this) is { } topLevel)
            vm.SetTopLevel(topLevel);
    }
}
