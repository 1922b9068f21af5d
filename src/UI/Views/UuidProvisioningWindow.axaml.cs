using Avalonia.Controls;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.UI.Views;

/// <summary>
/// Main window of the UUID-provisioning start: the port picker and connect/disconnect of
/// UuidProvisioningShellViewModel around the provisioning view.
/// </summary>
public partial class UuidProvisioningWindow : Window
{
    private readonly ILogger<UuidProvisioningWindow>? _logger;

    public UuidProvisioningWindow()
    {
        InitializeComponent();
    }

    public UuidProvisioningWindow(ILogger<UuidProvisioningWindow> logger) : this()
    {
        _logger = logger;
    }
}
