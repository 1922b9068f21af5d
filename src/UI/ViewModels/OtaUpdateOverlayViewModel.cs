/*
 * Keeps the visibility, percent and status text of a firmware flash overlay, raising change
 * notifications through SetProperty. UpdateProgress copies one FirmwareFlashProgress report into
 * the bound properties.
 */
using BMS.Desktop.Core.OTA.Models;
using BMS.Desktop.UI.Views;

namespace BMS.Desktop.UI.ViewModels;

public class OtaUpdateOverlayViewModel : ViewModelBase
{
    private bool _isVisible;
    private double _progressPercent;
    private string _statusText = "";

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        set => SetProperty(ref _progressPercent, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Each assignment raises its own notification; a null progress throws.
    /// </summary>
    public void UpdateProgress(FirmwareFlashProgress progress)
    {
        ProgressPercent = progress.ProgressPercent;
        StatusText = progress.StatusMessage;
    }
}
