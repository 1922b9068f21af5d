namespace BMS.Desktop.Core.Can;

/// <summary>
/// A PCAN USB channel shown in the CAN Connectivity channel dropdown.
/// </summary>
public sealed class PcanChannelOption
{
    public required ushort Handle { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// False for channels that are in use, held by PCAN-View or unavailable. These stay in the list
    /// for display only.
    /// </summary>
    public bool IsAvailable { get; init; }

    public override string ToString() => DisplayName;
}
