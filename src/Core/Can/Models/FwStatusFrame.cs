namespace BMS.Desktop.Core.Can.Models;

/// <summary>
/// Decoded CAN firmware-upgrade status frame.
/// Byte layout (little-endian):
///   [0:3]  Current_Sequence u32
///   [4]    Status_Code      FwStatusCode
///   [5]    Progress_Percent u8
///   [6]    Error_Code       FwErrorCode
///   [7]    Flash_Verify_Result FwVerifyResult
/// </summary>
internal readonly struct FwStatusFrame
{
    public readonly uint CurrentSequence;
    public readonly FwStatusCode StatusCode;
    public readonly byte ProgressPercent;
    public readonly FwErrorCode ErrorCode;
    public readonly FwVerifyResult FlashVerifyResult;

    public FwStatusFrame(
        uint currentSequence,
        FwStatusCode statusCode,
        byte progressPercent,
        FwErrorCode errorCode,
        FwVerifyResult flashVerifyResult)
    {
        CurrentSequence     = currentSequence;
        StatusCode          = statusCode;
        ProgressPercent     = progressPercent;
        ErrorCode           = errorCode;
        FlashVerifyResult   = flashVerifyResult;
    }

    /// <summary>
    /// Try to decode a raw 8-byte CAN status frame.
    /// Returns null if the payload is too short.
    /// </summary>
    public static FwStatusFrame? TryDecode(byte[] data)
    {
        // Bytes past the eighth are ignored. A shorter payload yields null rather than a partial
        // frame.
        if (data == null || data.Length < 8) return null;
        // The sequence is little-endian: bytes 01 02 00 00 give 0x0201 = 513. The enum casts keep
        // any byte value, including values the enums do not name.
        return new FwStatusFrame(
            currentSequence:    (uint)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)),
            statusCode:         (FwStatusCode)data[4],
            progressPercent:    data[5],
            errorCode:          (FwErrorCode)data[6],
            flashVerifyResult:  (FwVerifyResult)data[7]);
    }
}
