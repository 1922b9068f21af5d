/*
 * Builds in code the visual for one numbered reading: a rounded grey card with a small index label
 * stacked above a bold red value. Both labels bind to Index and Value on whatever data context the
 * card receives, and the static template and horizontal panel are shared by every view instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views
{
    public partial class DebugInfoView : UserControl
    {
        /// <summary>
        /// Static brushes, so every card shares one instance of each color.
        /// </summary>
        private static readonly IBrush CardBackground = new SolidColorBrush(Color.Parse("#F3F4F6"));
        private static readonly IBrush IndexForeground = new SolidColorBrush(Color.Parse("#6B7280"));
        private static readonly IBrush ValueForeground = new SolidColorBrush(Color.Parse("#EF4444"));

        // Card showing one numbered reading.
        private static readonly IDataTemplate IndexedValueTemplate =
            new FuncDataTemplate<object>((_, _) => BuildIndexedValueCard());

        // Readings are laid out side by side.
        private static readonly ITemplate<Panel> HorizontalItemsPanel =
            new FuncTemplate<Panel>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            });

        public DebugInfoView()
        {
            // Loads the companion markup; controls declared there exist only after this call.
            InitializeComponent();
        }

        /// <summary>
        /// The template ignores its data argument, so each fresh card gets its values only through
        /// bindings on its inherited data context.
        /// </summary>
        private static Control BuildIndexedValueCard()
        {
            var indexText = new TextBlock
            {
                FontSize = 11,
                Foreground = IndexForeground
            };
            // For example, Index 3 displays as "#3".
            indexText.Bind(TextBlock.TextProperty, new Binding("Index") { StringFormat = "#{0}" });

            var valueText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = ValueForeground
            };
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));

            var content = new StackPanel { Spacing = 4 };
            // Adding the index first places it above the value.
            content.Children.Add(indexText);
            content.Children.Add(valueText);

            return new Border
            {
                Background = CardBackground,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Child = content
            };
        }
    }
}
