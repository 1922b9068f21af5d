/*
 * Avalonia window that shows a provisioning view model and closes itself when that model reports
 * an outcome. The parameterless constructor resolves an optional logger from the app's service
 * provider and loads the XAML. The view-model constructor chains to it, sets DataContext, then
 * maps the completed and cancelled events to a dialog result of true or false.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace BMS.Desktop.UI.Views;

public partial class ProvisioningDialog : Window
{
    /// <summary>
    /// Stays null when there is no App instance, no service provider or no registration; every log
    /// call uses ?. so the dialog works without logging.
    /// </summary>
    private readonly ILogger<ProvisioningDialog>? _logger;

    public ProvisioningDialog()
    {
        try
        {
            // Try to get logger from DI container
            if (Avalonia.Application.Current is App app && app.Services != null)
            {
                // GetService returns null instead of throwing when the logger is not registered.
                _logger = app.Services.GetService<ILogger<ProvisioningDialog>>();
            }
            
            _logger?.LogInformation("ProvisioningDialog: Calling InitializeComponent()...");
            InitializeComponent();
            _logger?.LogInformation("ProvisioningDialog: InitializeComponent() completed successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "ProvisioningDialog: Error in InitializeComponent(): {Message}", ex.Message);
            // Rethrowing after logging keeps the original exception and stack, so construction
            // still fails.
            throw;
        }
    }

    /// <summary>
    /// The chained constructor runs first, so the logger and loaded XAML exist before DataContext
    /// is set.
    /// </summary>
    public ProvisioningDialog(ProvisioningViewModel viewModel) : this()
    {
        try
        {
            _logger?.LogInformation("ProvisioningDialog: Setting DataContext...");
            DataContext = viewModel;
            _logger?.LogInformation("ProvisioningDialog: DataContext set successfully");
            
            _logger?.LogInformation("ProvisioningDialog: Subscribing to events...");
            // Subscribe to close events
            viewModel.ProvisioningCompleted += (s, e) =>
            {
                _logger?.LogInformation("ProvisioningDialog: ProvisioningCompleted event fired, closing with result=true");
                Close(true);
            };
            
            viewModel.ProvisioningCancelled += (s, e) =>
            {
                _logger?.LogInformation("ProvisioningDialog: ProvisioningCancelled event fired, closing with result=false");
                Close(false);
            };
            _logger?.LogInformation("ProvisioningDialog: Event subscriptions completed");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "ProvisioningDialog: Error in constructor with ViewModel: {Message}", ex.Message);
            throw;
        }
    }
}
