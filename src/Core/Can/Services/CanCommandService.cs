/*
 * Builds outbound CAN frames for BMS commands and writes them to the configured PCAN channel. A
 * BmsStateRequest is packed field by field into an 8-byte Motorola-order payload, using the
 * start-bit and length constants below, and then sent under its configured CAN ID. SendFrameAsync
 * is the common write path: it pads the data to 8 bytes, sets the real length and standard or
 * extended ID type, performs a synchronous write, and reports success as a completed Task of bool.
 * Its optional firmware-upgrade log argument only chooses which log line follows a successful
 * write.
 */
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Services;

/// <summary>
/// Builds and transmits outbound CAN frames for BMS commands described in the DBC.
///
/// <para>
/// <c>f_BmsStateRequest</c> is sent on the bus with ID <c>0x210</c>.
/// </para>
/// </summary>
public sealed class CanCommandService : ICanCommandService
{
    /// <summary>
    /// Supplies the channel handle passed to every CAN_Write call.
    /// </summary>
    private readonly PcanConnectionSettings _pcan;
    // f_BmsStateRequest (8 bytes, Motorola)
    private const int Bit_RequestBmsMode               = 1;  // 2 bits  (0–3)
    private const int Len_RequestBmsMode               = 2;
    private const int Bit_ResetPersistentFlags         = 2;  // 1 bit
    private const int Len_ResetPersistentFlags         = 1;
    private const int Bit_IndicatePrechargeType        = 3;  // 1 bit
    private const int Len_IndicatePrechargeType        = 1;
    private const int Bit_ChargerConnected             = 4;  // 1 bit   (0=No,1=Yes)
    private const int Len_ChargerConnected             = 1;
    private const int Bit_DisableInsulationMonitoring  = 5;  // 1 bit   (0=enable,1=disable)
    private const int Len_DisableInsulationMonitoring  = 1;
    private const int Bit_ActivateBalancing            = 8;  // 1 bit   (0=deactivate,1=activate)
    private const int Len_ActivateBalancing            = 1;
    /// <summary>
    /// An 8-bit field, so the threshold value it carries spans 0–255.
    /// </summary>
    private const int Bit_SetBalancingThreshold        = 23; // 8 bits  (mV)
    private const int Len_SetBalancingThreshold        = 8;

    private readonly ILogger<CanCommandService> _logger;

    public CanCommandService(PcanConnectionSettings pcan, ILogger<CanCommandService> logger)
    {
        _pcan   = pcan   ?? throw new ArgumentNullException(nameof(pcan));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<bool> SendBmsStateRequestAsync(BmsStateRequest request)
    {
        // Encoding happens before logging so that the logged request matches the exact frame about
        // to be written.
        var data = EncodeBmsStateRequest(request);

        _logger.LogDebug(
            "CanCommandService: f_BmsStateRequest mode={Mode} balancing={Bal} thresholdMv={Th} precharge={Pre} resetFlags={Rf} charger={Ch} disableInsulation={Di}",
            request.Mode, request.ActivateBalancing, request.SetBalancingThresholdMv,
            request.PrechargeType, request.ResetPersistentFlags, request.ChargerConnected,
            request.DisableInsulationMonitoring);

        // Passing null for fwTxLog selects the generic debug TX log line in SendFrameAsync.
        return SendFrameAsync(CanConfig.CanIds.BmsStateRequest, data, fwTxLog: null);
    }

    /// <summary>Encodes <see cref="BmsStateRequest"/> into the 8-byte <c>f_BmsStateRequest</c> payload.</summary>
    internal static byte[] EncodeBmsStateRequest(BmsStateRequest request)
    {
        // A fresh zeroed buffer, so any bit not written by a SetBits call goes out as 0.
        var data = new byte[8];
        // The enum casts pass each value's underlying number, and booleans become 1 or 0, before
        // packing into the field widths above.
        DbcMotorolaBitPacking.SetBits(data, Bit_RequestBmsMode, Len_RequestBmsMode, (byte)request.Mode);
        DbcMotorolaBitPacking.SetBits(data, Bit_ResetPersistentFlags, Len_ResetPersistentFlags, request.ResetPersistentFlags ? 1 : 0);
        DbcMotorolaBitPacking.SetBits(data, Bit_IndicatePrechargeType, Len_IndicatePrechargeType, (byte)request.PrechargeType);
        DbcMotorolaBitPacking.SetBits(data, Bit_ChargerConnected, Len_ChargerConnected, request.ChargerConnected ? 1 : 0);
        DbcMotorolaBitPacking.SetBits(data, Bit_DisableInsulationMonitoring, Len_DisableInsulationMonitoring, request.DisableInsulationMonitoring ? 1 : 0);
        DbcMotorolaBitPacking.SetBits(data, Bit_ActivateBalancing, Len_ActivateBalancing, request.ActivateBalancing ? 1 : 0);
        DbcMotorolaBitPacking.SetBits(data, Bit_SetBalancingThreshold, Len_SetBalancingThreshold, request.SetBalancingThresholdMv);
        return data;
    }

    public Task<bool> SendFrameAsync(uint id, byte[] data, FwUpgradeTxLog? fwTxLog = null, bool extended = false)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        // Classic CAN carries at most 8 data bytes. Shorter arrays, including empty ones, are
        // accepted.
        if (data.Length > 8) throw new ArgumentException("CAN data must be 8 bytes or fewer.", nameof(data));

        // DATA is always an 8-byte buffer and LEN carries the real length. For example, 3 input
        // bytes give LEN 3, with bytes 3–7 left as zero.
        var padded = new byte[8];
        Array.Copy(data, padded, data.Length);

        var msg = new PcanApi.TPCANMsg
        {
            ID      = id,
            MSGTYPE = extended ? PcanApi.PCAN_MESSAGE_EXTENDED : PcanApi.PCAN_MESSAGE_STANDARD,
            LEN     = (byte)data.Length,
            DATA    = padded,
        };

        // The write is synchronous, and the Task returned is already completed.
        var result = PcanApi.CAN_Write(_pcan.Channel, ref msg);
        if (result != PcanApi.PCAN_ERROR_OK)
        {
            _logger.LogWarning("CanCommandService: CAN_Write failed 0x{Error:X8} for ID 0x{Id:X3} – {Desc}",
                result, id, PcanApi.DescribeError(result));
            // A failed write is reported as false rather than thrown, and the PCAN error code and
            // its description go to the log.
            return Task.FromResult(false);
        }

        if (fwTxLog is { } log)
        {
            // Trigger frames log at Information with the total packet count, while data frames log
            // at Debug with their sequence number, which keeps per-packet traffic out of normal
            // logs.
            if (log.Kind == FwUpgradeTxKind.Trigger)
                _logger.LogInformation("[FW][TX][TRIGGER] id=0x{Id:X3} packets={TotalPackets}", id, log.TotalPackets);
            else
                _logger.LogDebug("[FW][TX][DATA] id=0x{Id:X3} seq={Seq}", id, log.Seq);
        }
        else
        {
            _logger.LogDebug("CanCommandService: TX id=0x{Id:X3} dlc={Len}", id, data.Length);
        }

        return Task.FromResult(true);
    }
}
