using Avalonia.Controls;

namespace BMS.Desktop.UI.Views;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView()
    {
        InitializeComponent();
    }
}
