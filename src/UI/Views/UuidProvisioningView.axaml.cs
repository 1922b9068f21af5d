/*
 * Code-behind for a control that, once in a window, builds a top-right notification manager
 * holding at most three toasts and passes it to its view model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views;

public partial class UuidProvisioningView : UserControl
{
    private WindowNotificationManager? _notificationManager;

    public UuidProvisioningView()
    {
        InitializeComponent();
        // Waits for attachment because TopLevel.GetTopLevel finds no window until the control is
        // in a visual tree.
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel != null)
        {
            _notificationManager = new WindowNotificationManager(topLevel)
            {
                Position = NotificationPosition.TopRight,
                MaxItems = 3
            };

            // The view model gets the manager only if DataContext is already set at attachment.
            if (DataContext is UuidProvisioningViewModel vm)
            {
                vm.SetNotificationManager(_notificationManager);
            }
        }
    }
}
