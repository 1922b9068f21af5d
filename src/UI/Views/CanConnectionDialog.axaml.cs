/*
 * Shows a CAN connection view model in an Avalonia window, closing with true when it confirms and
 * false when it cancels.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views;

public partial class CanConnectionDialog : Window
{
    public CanConnectionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the XAML before the view model is bound.
    /// </summary>
    public CanConnectionDialog(CanConnectionDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.DialogConfirmed += (_, _) => Close(true);
        viewModel.DialogCancelled += (_, _) => Close(false);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
