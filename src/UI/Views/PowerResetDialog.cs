/*
 * Avalonia window that builds its layout through InitializeComponent and closes itself from the OK
 * click handler.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace BMS.Desktop.UI.Views;

public partial class PowerResetDialog : Window
{
    public PowerResetDialog()
    {
        InitializeComponent();
    }

    private void OkButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
