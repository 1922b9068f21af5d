/*
 * Code-behind for an Avalonia user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using QRCoder;
using SkiaSharp;

namespace BMS.Desktop.UI.Views;

public partial class DebugInfoView : UserControl
{
    public DebugInfoView()
    {
        // Builds the controls declared in the paired XAML, so named elements exist only after this
        // call.
        InitializeComponent();
    }
}
