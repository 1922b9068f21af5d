using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Models;

/// <summary>One BMS parameter: its 1-based wire index, its limits and its value as edited text.</summary>
public class ParameterItem : ViewModelBase
{
    private string _value = string.Empty;

    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int MinValue { get; set; }
    public int MaxValue { get; set; }
    public bool IsEditable { get; set; } = true;

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}
