namespace BMS.Desktop.Core.Can;

/// <summary>Outbound raw CAN frames.</summary>
public interface ICanCommandService
{
    Task<bool> SendBmsStateRequestAsync(BmsStateRequest request);

    /// <summary><paramref name="extended"/> sends a 29-bit identifier.</summary>
    Task<bool> SendFrameAsync(uint id, byte[] data, FwUpgradeTxLog? fwTxLog = null, bool extended = false);
}
