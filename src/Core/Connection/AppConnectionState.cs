namespace BMS.Desktop.Core.Connection;

/// <summary>Connection state handed to the view models when the link comes up or goes down.</summary>
public sealed record AppConnectionState(bool IsConnected, BmsConnectionTransport? Transport)
{
    public static AppConnectionState Disconnected { get; } = new(false, null);

    public static AppConnectionState Connected(BmsConnectionTransport transport) => new(true, transport);
}
