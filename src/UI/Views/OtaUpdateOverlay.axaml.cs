using Avalonia.Controls;

namespace BMS.Desktop.UI.Views;

public partial class OtaUpdateOverlay : UserControl
{
    public OtaUpdateOverlay()
    {
        InitializeComponent();
    }
}
