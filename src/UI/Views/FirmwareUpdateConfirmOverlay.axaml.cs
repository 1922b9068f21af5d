using Avalonia.Controls;

namespace BMS.Desktop.UI.Views;

public partial class FirmwareUpdateConfirmOverlay : UserControl
{
    public FirmwareUpdateConfirmOverlay()
    {
        InitializeComponent();
    }
}
