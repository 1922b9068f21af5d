/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace BMS.Desktop.UI.Views;

public partial class PacksView : UserControl
{
    public PacksView()
    {
        InitializeComponent();
    }
}
