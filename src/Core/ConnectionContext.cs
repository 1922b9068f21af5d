using BMS.Desktop.UI;

namespace BMS.Desktop.Core;

/// <summary>The transport the user has chosen; one instance is shared by every view model.</summary>
public class ConnectionContext
{
    public ConnectionType CurrentConnectionType { get; set; } = ConnectionType.Uart;
}
