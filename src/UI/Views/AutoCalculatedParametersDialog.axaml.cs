/*
 * Avalonia dialog window that closes through Cancel or an outside success call, recording which in
 * WriteSuccessful for the caller to read afterwards.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;


namespace BMS.Desktop.UI.Views;

public partial class AutoCalculatedParametersDialog : Window
{
    public bool WriteSuccessful { get; private set; }

    public AutoCalculatedParametersDialog()
    {
        InitializeComponent();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        WriteSuccessful = false;
        Close();
    }

    public void OnWriteSuccess()
    {
        // The flag is set before Close, so it already holds true when closing handlers run.
        WriteSuccessful = true;
        Close();
    }
}
