/*
 * Shows the label PNG for one device and saves those same bytes to a file the user picks. The
 * bytes are decoded once into LabelImage for display and kept unchanged for saving, so the saved
 * file holds exactly the bytes passed in and not a re-encoded image.
 */
using System;
using System.IO;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace BMS.Desktop.UI.ViewModels
{
    /// <summary>
    /// After successful provision: QR + label PNG, with Download → Save File dialog.
    /// </summary>
    public class QrLabelDialogViewModel : ViewModelBase
    {
        private readonly byte[] _labelPngBytes;
        private readonly string _deviceId;

        public string DeviceId => _deviceId;

        private Bitmap? _labelImage;
        public Bitmap? LabelImage
        {
            get => _labelImage;
            private set => SetProperty(ref _labelImage, value);
        }

        public ICommand DownloadCommand { get; }

        public QrLabelDialogViewModel(string deviceId, byte[] labelPngBytes)
        {
            _deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
            _labelPngBytes = labelPngBytes ?? throw new ArgumentNullException(nameof(labelPngBytes));

            using (var ms = new MemoryStream(_labelPngBytes))
            {
                LabelImage = new Bitmap(ms);
            }

            // The command parameter is the storage provider that comes from the view. Nothing is
            // written when it is null or when the user dismisses the picker. For a device id of
            // "A12", the suggested file name is "A12.png".
            DownloadCommand = new RelayCommand<IStorageProvider?>(async provider =>
            {
                if (provider is null)
                    return;
                var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Device QR Label",
                    SuggestedFileName = _deviceId + ".png",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("PNG Image")
                        {
                            Patterns = new[] { "*.png" },
                            MimeTypes = new[] { "image/png" },
                        },
                    },
                });
                if (file is null)
                    return;
                await using var stream = await file.OpenWriteAsync();
                // The full byte array is written, and the await using block disposes the stream
                // once the write has finished.
                await stream.WriteAsync(_labelPngBytes);
            }, null);
        }
    }
}
