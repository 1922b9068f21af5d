using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BMS.Desktop.UI.Views {
    
    
    /// <summary>
    /// DashboardView
    /// </summary>
    public partial class DashboardView : UserControl {

        /// <summary>
        /// Item templates and items panels of the dashboard lists.
        /// </summary>
        private partial class XamlClosure_4 {
            /// <summary>
            /// Value chip.
            /// </summary>
            public static object Build_16(System.IServiceProvider serviceProvider) {
                TextBlock valueText = new TextBlock {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                    Foreground = new ImmutableSolidColorBrush(4283178389)
                };
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                return new Border {
                    MinWidth = 72,
                    Margin = new Thickness(0, 0, 12, 4),
                    Child = valueText
                };
            }
            
            /// <summary>
            /// Horizontal wrapping items panel.
            /// </summary>
            public static object Build_17(System.IServiceProvider serviceProvider) {
                WrapPanel wrapPanel = new WrapPanel();
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return wrapPanel;
            }
            
            /// <summary>
            /// Value chip.
            /// </summary>
            public static object Build_18(System.IServiceProvider serviceProvider) {
                TextBlock valueText = new TextBlock {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                    Foreground = new ImmutableSolidColorBrush(4278607686)
                };
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                return new Border {
                    MinWidth = 72,
                    Margin = new Thickness(0, 0, 12, 4),
                    Child = valueText
                };
            }
            
            /// <summary>
            /// Horizontal wrapping items panel.
            /// </summary>
            public static object Build_19(System.IServiceProvider serviceProvider) {
                WrapPanel wrapPanel = new WrapPanel();
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return wrapPanel;
            }
            
            /// <summary>
            /// Value chip.
            /// </summary>
            public static object Build_20(System.IServiceProvider serviceProvider) {
                TextBlock valueText = new TextBlock {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                    Foreground = new ImmutableSolidColorBrush(4280171103)
                };
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                return new Border {
                    MinWidth = 72,
                    Margin = new Thickness(0, 0, 12, 4),
                    Child = valueText
                };
            }
            
            /// <summary>
            /// Horizontal wrapping items panel.
            /// </summary>
            public static object Build_21(System.IServiceProvider serviceProvider) {
                WrapPanel wrapPanel = new WrapPanel();
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return wrapPanel;
            }
            
            /// <summary>
            /// Value chip.
            /// </summary>
            public static object Build_22(System.IServiceProvider serviceProvider) {
                TextBlock valueText = new TextBlock {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                    Foreground = new ImmutableSolidColorBrush(4286328082)
                };
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                return new Border {
                    MinWidth = 72,
                    Margin = new Thickness(0, 0, 12, 4),
                    Child = valueText
                };
            }
            
            /// <summary>
            /// Horizontal wrapping items panel.
            /// </summary>
            public static object Build_23(System.IServiceProvider serviceProvider) {
                WrapPanel wrapPanel = new WrapPanel();
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return wrapPanel;
            }
            
            /// <summary>
            /// Metric tile with a label and a value.
            /// </summary>
            public static object Build_24(System.IServiceProvider serviceProvider) {
                TextBlock labelText = new TextBlock {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(4285231744),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                labelText.Bind(TextBlock.TextProperty, new Binding("Item"));
                TextBlock valueText = new TextBlock {
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                    Foreground = new ImmutableSolidColorBrush(4280232247),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                StackPanel content = new StackPanel {
                    Spacing = 4
                };
                content.Children.Add(labelText);
                content.Children.Add(valueText);
                return new Border {
                    Background = new ImmutableSolidColorBrush(4294507260),
                    BorderBrush = new ImmutableSolidColorBrush(4293257195),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(6, 6, 6, 6),
                    Padding = new Thickness(10, 8, 10, 8),
                    Width = 100,
                    MinWidth = 100,
                    Margin = new Thickness(0, 0, 8, 8),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = content
                };
            }
            
            /// <summary>
            /// Horizontal wrapping items panel.
            /// </summary>
            public static object Build_25(System.IServiceProvider serviceProvider) {
                WrapPanel wrapPanel = new WrapPanel();
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return wrapPanel;
            }
            
            /// <summary>
            /// Narrow metric tile with a label and a value.
            /// </summary>
            public static object Build_26(System.IServiceProvider serviceProvider) {
                TextBlock labelText = new TextBlock {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(4285231744),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                labelText.Bind(TextBlock.TextProperty, new Binding("Item"));
                TextBlock valueText = new TextBlock {
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                    Foreground = new ImmutableSolidColorBrush(4280232247),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                StackPanel content = new StackPanel {
                    Spacing = 4
                };
                content.Children.Add(labelText);
                content.Children.Add(valueText);
                return new Border {
                    Background = new ImmutableSolidColorBrush(4294507260),
                    BorderBrush = new ImmutableSolidColorBrush(4293257195),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(6, 6, 6, 6),
                    Padding = new Thickness(10, 8, 10, 8),
                    Width = 92,
                    MinWidth = 92,
                    Margin = new Thickness(0, 0, 8, 8),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = content
                };
            }
        }
    }
}
