namespace BMS.Desktop.Core
{
    /// <summary>
    /// A reply frame decoded by FrameParser; BmsClient matches it to its request by CommandId.
    /// </summary>
    public interface IParsedFrame
    {
        byte CommandId { get; }
    }
}
