/*
 * Avalonia user control that, each time it is attached to the visual tree, asks an inverter view
 * model in its DataContext to refresh.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace BMS.Desktop.UI.Views
{
    public partial class InverterView : UserControl
    {
        public InverterView()
        {
            InitializeComponent();
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            // Base attach handling runs before the refresh.
            base.OnAttachedToVisualTree(e);
            // No refresh if DataContext isn't yet the view model.
            if (this.DataContext is ViewModels.InverterViewModel vm)
                vm.TryRefreshOnTabOpened();
        }
    }
}
