/*
 * Builds in code the helpers that the debug view uses to display data: boolean converters with
 * fixed colour and label values, brushes parsed from hex strings, a horizontal items panel, and
 * data templates for task rows and indexed error cards. The templates ignore the item passed in
 * and bind by property name against the data context, so items need TaskId, DurationMs, ErrorCount
 * or Index for their text to appear. Each template call builds new controls, and each ToBrush call
 * creates a new brush. The constructor loads the view's markup.
 */
namespace BMS.Desktop.UI.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

public partial class DebugInfoView : UserControl
{
    public DebugInfoView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Colours are passed as hex strings: green-toned for true, grey for false.
    /// </summary>
    private static ConverterBoolToColor CreateBoolToColorConverter()
        => new ConverterBoolToColor { TrueValue = "#10B981", FalseValue = "#6B7280" };

    private static ConverterBoolToString CreateOnOffConverter()
        => new ConverterBoolToString { TrueValue = "ON", FalseValue = "OFF" };

    private static ConverterBoolToString CreateDoneConverter()
        => new ConverterBoolToString { TrueValue = "DONE", FalseValue = "---" };

    private static ConverterTelemetryStatusColor CreateTelemetryStatusColorConverter()
        => new ConverterTelemetryStatusColor();

    /// <summary>
    /// A string that is not a valid colour makes Color.Parse throw, so every literal passed here
    /// must parse.
    /// </summary>
    private static IBrush ToBrush(string hex)
        => new ImmutableSolidColorBrush(Color.Parse(hex));

    private static IDataTemplate CreateTaskRowTemplate()
    {
        // The object type parameter lets this template match any item.
        return new FuncDataTemplate<object>((_, _) =>
        {
            // The first column is fixed at 80, and the two star columns split the remaining width
            // evenly between the metrics.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("80,*,*") };

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = ToBrush("#1F2937")
            };
            // TaskId 7 renders as "Task 7".
            title.Bind(TextBlock.TextProperty, new Binding("TaskId") { StringFormat = "Task {0}" });
            Grid.SetColumn(title, 0);
            grid.Children.Add(title);

            // The column indices 1 and 2 must stay within the three defined columns. DurationMs
            // 120 renders as "120 ms".
            grid.Children.Add(CreateMetric(1, "Duration", new Binding("DurationMs") { StringFormat = "{0} ms" }, "#3B82F6"));
            grid.Children.Add(CreateMetric(2, "Errors", new Binding("ErrorCount"), "#EF4444"));

            // A bottom-only border draws a separator line between consecutive rows.
            return new Border
            {
                BorderBrush = ToBrush("#E5E7EB"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 12),
                Child = grid
            };
        });
    }

    private static StackPanel CreateMetric(int column, string label, Binding valueBinding, string valueColor)
    {
        var panel = new StackPanel();
        // The Grid.Column value is set on the returned panel, so the parent grid places the label
        // and value together.
        Grid.SetColumn(panel, column);

        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = ToBrush("#9CA3AF")
        });

        var value = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = ToBrush(valueColor)
        };
        value.Bind(TextBlock.TextProperty, valueBinding);
        panel.Children.Add(value);

        return panel;
    }

    /// <summary>
    /// A new horizontal StackPanel is created each time the template is built, with 8 units of
    /// spacing between items.
    /// </summary>
    private static ITemplate<Panel?> CreateHorizontalItemsPanel()
        => new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 });

    private static IDataTemplate CreateAfeCardTemplate() => CreateErrorCardTemplate("AFE #{0}");

    private static IDataTemplate CreateCmuCardTemplate() => CreateErrorCardTemplate("CMU #{0}");

    /// <summary>
    /// The labelFormat receives Index as {0}, so Index 2 with "CMU #{0}" shows "CMU #2". ErrorCount
    /// is shown unformatted.
    /// </summary>
    private static IDataTemplate CreateErrorCardTemplate(string labelFormat)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var content = new StackPanel { Spacing = 4 };

            var label = new TextBlock
            {
                FontSize = 11,
                Foreground = ToBrush("#6B7280")
            };
            label.Bind(TextBlock.TextProperty, new Binding("Index") { StringFormat = labelFormat });
            content.Children.Add(label);

            var count = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = ToBrush("#EF4444")
            };
            count.Bind(TextBlock.TextProperty, new Binding("ErrorCount"));
            content.Children.Add(count);

            return new Border
            {
                Background = ToBrush("#F3F4F6"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8),
                Child = content
            };
        });
    }
}
