using Avalonia.Controls;

namespace BMS.Desktop.UI.Views;

public partial class CalibrationView : UserControl
{
    public CalibrationView()
    {
        InitializeComponent();
    }
}
