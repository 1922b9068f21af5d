/*
 * Keeps the main window open while the bound MainViewModel reports a firmware update in progress,
 * and shows a modal warning instead. Otherwise it asks the view model to dispose its firmware view
 * model before closing continues normally.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null when the window is built through the parameterless constructor, so every logging call
    /// is null-conditional.
    /// </summary>
    private readonly ILogger<MainWindow>? _logger;
    
    // Parameterless constructor for AXAML
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent runs before the logger is
    /// stored.
    /// </summary>
    public MainWindow(ILogger<MainWindow> logger) : this()
    {
        _logger = logger;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Check if OTA update is in progress - block close to prevent device damage
        if (DataContext is MainViewModel mainVm && mainVm.IsOtaUpdateInProgress)
        {
            // Setting Cancel keeps this window open even though base.OnClosing still runs below.
            e.Cancel = true;
            
            // Show warning that close is blocked during firmware update
            var warningDialog = new Window
            {
                Title = "Update in Progress",
                Width = 450,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Icon = Icon
            };
            
            var stack = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 16 };
            stack.Children.Add(new TextBlock
            {
                Text = "Firmware Update in Progress",
                FontSize = 18,
                FontWeight = FontWeight.Bold
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Closing the application during a firmware update may permanently damage the device. Please wait for the update to complete.",
                TextWrapping = TextWrapping.Wrap
            });
            
            var okBtn = new Button
            {
                Content = "OK",
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 80,
                Margin = new Avalonia.Thickness(0, 8, 0, 0)
            };
            // This button only dismisses the warning, so the user must try closing again once the
            // update ends.
            okBtn.Click += (s, args) => warningDialog.Close();
            stack.Children.Add(okBtn);
            
            warningDialog.Content = stack;
            // ShowDialog is not awaited, so the warning is logged and closing is handled while the
            // dialog is still open.
            warningDialog.ShowDialog(this);
            
            _logger?.LogWarning("User attempted to close app during OTA update");
        }
        else
        {
            // Clean up ViewModel resources
            (DataContext as MainViewModel)?.DisposeFirmwareViewModel();
        }
        // Runs on both branches, so closing handlers see Cancel already set during an update.
        base.OnClosing(e);
    }
}
