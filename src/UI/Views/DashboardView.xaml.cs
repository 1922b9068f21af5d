using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BMS.Desktop.Models;
using BMS.Desktop.Modules.Dashboard;
using BMS.Desktop.Services;
using BMS.Desktop.UI.Charts;
using SkiaSharp;

namespace BMS.Desktop.UI.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Loads the XAML layout; named controls are null until InitializeComponent has run.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
    }
}
