namespace BMS.Desktop.Core
{
    /// <summary>
    /// Layout FrameParser uses for a 0x54 debug info reply.
    /// </summary>
    public enum DebugInfoProtocol
    {
        V51,
        EV
    }
}
