/*
 * Code-behind for an Avalonia user control that lets the user pick a firmware file and passes its
 * path to the view model. The constructor builds the XAML tree and subscribes to Loaded, which
 * only logs diagnostics. The click handler needs a FirmwareViewModel DataContext and a TopLevel.
 * It opens a single-file picker filtered to .bin and .hex files, writes the chosen local path to
 * SelectedFilePath, and reports picker failures through StatusMessage.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BMS.Desktop.UI.ViewModels;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;

namespace BMS.Desktop.UI.Views
{
    public partial class FirmwareView : UserControl
    {
        public FirmwareView()
        {
            try
            {
                Console.WriteLine("FirmwareView: Constructor called");
                InitializeComponent();
                Console.WriteLine("FirmwareView: InitializeComponent completed");
                // Subscribed after InitializeComponent so the handler is attached to a fully built
                // control.
                Loaded += OnLoaded;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FirmwareView: Constructor exception: {ex}");
                // Rethrows after logging so a construction failure still reaches whatever creates
                // the view.
                throw;
            }
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            Console.WriteLine("FirmwareView: Loaded event fired");
            Console.WriteLine($"FirmwareView: DataContext type = {DataContext?.GetType().Name ?? "null"}");
        }

        /// <summary>
        /// The handler is async void, as event handlers must be, so nothing awaits it; errors are
        /// caught inside instead.
        /// </summary>
        public async void OnSelectFileClick(object? sender, RoutedEventArgs e)
        {
            // Without a FirmwareViewModel there is nowhere to store the path or report errors, so
            // the click does nothing.
            if (DataContext is not FirmwareViewModel viewModel)
                return;

            try
            {
                // The TopLevel is null when the control is not attached to a window.
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null)
                {
                    Console.WriteLine("FirmwareView: TopLevel is null");
                    return;
                }

                var options = new FilePickerOpenOptions
                {
                    Title = "Select Firmware File",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Firmware Files")
                        {
                            Patterns = new[] { "*.bin", "*.hex" },
                            MimeTypes = new[] { "application/octet-stream" }
                        },
                        new FilePickerFileType("All Files")
                        {
                            Patterns = new[] { "*.*" }
                        }
                    }
                };

                var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);

                // An empty result means the picker was cancelled, and the previous path stays
                // unchanged.
                if (files != null && files.Count > 0)
                {
                    var file = files[0];
                    // TryGetLocalPath returns null for items that have no local file path, so
                    // SelectedFilePath can become null.
                    viewModel.SelectedFilePath = file.TryGetLocalPath();
                    Console.WriteLine($"FirmwareView: Selected file: {viewModel.SelectedFilePath}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FirmwareView: File picker error: {ex}");
                // viewModel is known to be non-null here because of the check at the top, so the
                // error can be shown through it.
                viewModel.StatusMessage = $"Error selecting file: {ex.Message}";
            }
        }
    }
}
