namespace BMS.Desktop.UI.ViewModels;

/// <summary>A view of the PBS dashboard: the system aggregate (NodeId null) or one pack.</summary>
public class PbsViewOption
{
    public string Name { get; set; } = string.Empty;
    public byte? NodeId { get; set; }
}
