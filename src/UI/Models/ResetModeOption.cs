using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Models;

/// <summary>A factory reset mode or level offered on the Config page; ModeValue is the byte sent to the BMS.</summary>
public class ResetModeOption : ViewModelBase
{
    private bool _isSelected;

    public byte ModeValue { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsDangerous { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
