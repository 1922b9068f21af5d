/*
 * Avalonia user control that builds its content from its XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BMS.Desktop.UI.Views;

public partial class DebugInfoView : UserControl
{
    public DebugInfoView()
    {
        this.InitializeComponent();
    }
}
