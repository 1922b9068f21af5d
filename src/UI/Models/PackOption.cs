namespace BMS.Desktop.UI.Models;

/// <summary>A pack in the pack selector; SubIndex is the 1-based pack address sent to the BMS.</summary>
public class PackOption
{
    public string Name { get; set; } = string.Empty;
    public ushort SubIndex { get; set; }
}
