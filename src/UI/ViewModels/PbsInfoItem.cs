namespace BMS.Desktop.UI.ViewModels;

/// <summary>One label/value row of the PBS dashboard.</summary>
public class PbsInfoItem
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string ValueColor { get; set; } = "#1F2937";
}
