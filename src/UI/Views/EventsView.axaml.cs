/*
 * Passes this view's TopLevel to its EventsViewModel when the view loads.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views;

public partial class EventsView : UserControl
{
    public EventsView()
    {
        InitializeComponent();

        // Manueller Zugriff auf TopLevel
        Loaded += (s, e) =>
        {
            // Checked when Loaded fires, so a DataContext assigned afterwards is not handled.
            if (DataContext is EventsViewModel vm)
            {
                // Hole TopLevel
                var topLevel = TopLevel.GetTopLevel(this);
                // GetTopLevel can return null, and then SetTopLevel is skipped.
                if (topLevel != null)
                {
                    vm.SetTopLevel(topLevel);
                }
            }
        };
    }
}
