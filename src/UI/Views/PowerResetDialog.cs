using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace BMS.Desktop.UI.Views;

public class PowerResetDialog : Window
{
    public PowerResetDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired from the XAML Click attribute; closes without a dialog result.
    /// </summary>
    private void OkButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
