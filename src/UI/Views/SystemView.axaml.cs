/*
 * Logs construction of an Avalonia user control to the console, and asks a SystemViewModel data
 * context to refresh each time the control is attached to the visual tree.
 */
using Avalonia.Controls;
using BMS.Desktop.UI.ViewModels;
using System;

namespace BMS.Desktop.UI.Views
{
    public partial class SystemView : UserControl
    {
        public SystemView()
        {
            try
            {
                Console.WriteLine("SystemView: Constructor called");
                InitializeComponent();
                Console.WriteLine("SystemView: InitializeComponent completed");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SystemView: Constructor exception: {ex}");
                // Rethrowing after logging lets the construction failure still reach the caller.
                throw;
            }
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Runs on every attach, not just the first. A null or other data context type skips
            // the refresh.
            if (DataContext is SystemViewModel vm)
            {
                vm.TryRefreshOnTabOpened();
            }
        }
    }
}
