/*
 * Renders a device ID as a PNG label. QRCoder encodes the ID as a QR PNG, and SkiaSharp draws that
 * image onto a white canvas 60 px taller than the code. The ID is then centered as text in that
 * extra strip, and the canvas is re-encoded as PNG bytes.
 */
using QRCoder;
using SkiaSharp;

namespace BMS.Desktop.Core.Provisioning;

/// <summary>
/// Builds the device label: a QR code of the device ID with the ID printed below it, as PNG.
/// </summary>
public class DeviceLabelGenerator
{
    private const int PixelsPerModule = 10;
    private const int TextAreaHeight = 60;

    public byte[] GenerateLabelPng(string deviceId)
    {
        using var qrGenerator = new QRCodeGenerator();
        using var qrData = qrGenerator.CreateQrCode(deviceId, QRCodeGenerator.ECCLevel.Q);
        var qrPng = new PngByteQRCode(qrData).GetGraphic(PixelsPerModule);

        using var qrBitmap = SKBitmap.Decode(qrPng);
        // The canvas has the QR image's width, with TextAreaHeight added below it for the caption.
        using var surface = SKSurface.Create(new SKImageInfo(qrBitmap.Width, qrBitmap.Height + TextAreaHeight));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(qrBitmap, 0, 0);

        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = 28,
            TextAlign = SKTextAlign.Center,
            Typeface = SKTypeface.FromFamilyName("Consolas") ?? SKTypeface.Default
        };
        // The y value is the text baseline, placed 10 px below the strip's middle. For example, a
        // 330-px code gives a 390-px canvas and a baseline at 370.
        canvas.DrawText(deviceId, qrBitmap.Width / 2f, qrBitmap.Height + TextAreaHeight / 2f + 10, paint);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
