/*
 * Declares native entry points into PCAN-UDS.dll, along with the numeric codes and sequential
 * structs those calls exchange. It also provides helpers that turn a status into text, set the
 * request and response timeouts, and copy ISO-TP payload bytes between managed arrays and native
 * memory. Every call is synchronous and reports a 32-bit status word, which the helpers compare
 * with PUDS_STATUS_OK. The class carries an Obsolete attribute.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// P/Invoke wrapper for PCAN-UDS.dll
/// 
/// CRITICAL: The native P/Invoke layer is synchronous. All async wrappers MUST use Task.Run.
/// </summary>
/// <remarks>
/// <para><b>DEPRECATED:</b> This P/Invoke wrapper has been replaced by the official PEAK C# bindings
/// (<b>Peak.Can.Uds</b>, <b>Peak.Can.IsoTp</b>).</para>
/// </remarks>
[Obsolete("Replaced by PEAK official C# bindings (Peak.Can.Uds, Peak.Can.IsoTp)")]
public static class PcanUdsApi
{
    private const string DllName = "PCAN-UDS.dll";

    // Channel handles (PCAN_CHANNEL_HANDLE enum)
    public const ushort PCAN_USBBUS1 = 0x51;
    public const ushort PCAN_USBBUS2 = 0x52;
    public const ushort PCAN_USBBUS3 = 0x53;
    public const ushort PCAN_USBBUS4 = 0x54;

    // Baud rate codes (UDS_HW_USB_BAUDRATE enum)
    public const ushort PCANTP_BAUDRATE_1M = 0x0014;
    public const ushort PCANTP_BAUDRATE_500K = 0x001C;
    public const ushort PCANTP_BAUDRATE_250K = 0x011C;

    // Status codes (UDS_API_FUNCTION_STATUS enum)
    public const uint PUDS_STATUS_OK = 0x00000000;
    public const uint PUDS_STATUS_NOT_INITIALIZED = 0x00000001;
    public const uint PUDS_STATUS_NO_MESSAGE = 0x00000020;
    public const uint PUDS_STATUS_HANDLE_INVALID = 0x00002000;
    public const uint PUDS_STATUS_SERVICE_TIMEOUT_RESPONSE = 0x20040000;

    // Parameter IDs (UDS_API_PARAMETER enum)
    public const uint PUDS_PARAMETER_TIMEOUT_REQUEST = 0x0000020A;
    public const uint PUDS_PARAMETER_TIMEOUT_RESPONSE = 0x0000020B;

    // Addressing
    public const ushort PUDS_ISO_15765_4_ADDR_TEST_EQUIPMENT = 0x00F1;
    public const ushort PUDS_ISO_15765_4_ADDR_ECU_6 = 0x0006;

    // Protocol constants (UDS_MESSAGE_TYPE enum)
    public const byte PUDS_MSGPROTOCOL_ISO_15765_2_11B_NORMAL = 0x01;
    public const byte PUDS_MSGTYPE_USDT = 0x00;
    public const byte PCANTP_CAN_MSGTYPE_STANDARD = 0x00;
    public const byte PCANTP_ISOTP_ADDRESSING_PHYSICAL = 0x00;

    // ============================================================================
    // P/Invoke Declarations
    // ============================================================================

    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_Initialize_2013(
        ushort channel,
        ushort baudrate,
        byte hw_type = 0,
        uint io_port = 0,
        ushort interrupt = 0);

    /// <summary>
    /// Takes the same channel handle that was passed to UDS_Initialize_2013.
    /// </summary>
    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_Uninitialize_2013(ushort channel);

    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_Write_2013(ushort channel, ref uds_msg msg_buffer);

    /// <summary>
    /// msg_buffer is an out parameter: the native call fills the whole struct, including its inner
    /// pointers, from the configuration and the requested data length.
    /// </summary>
    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_MsgAlloc_2013(
        out uds_msg msg_buffer,
        uds_msgconfig msg_configuration,
        uint msg_data_length);

    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_MsgFree_2013(ref uds_msg msg_buffer);

    /// <summary>
    /// Blocks the calling thread until the exchange finishes or times out. The response and the
    /// request confirmation come back as separate structs.
    /// </summary>
    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_WaitForService_2013(
        ushort channel,
        ref uds_msg msg_request,
        out uds_msg out_msg_response,
        out uds_msg out_msg_request_confirmation);

    /// <summary>
    /// buffer must be raw unmanaged memory of buffer_size bytes, which is why SetTimeouts allocates
    /// from the HGlobal heap.
    /// </summary>
    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_SetValue_2013(
        ushort channel,
        uint parameter,
        IntPtr buffer,
        uint buffer_size);

    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint UDS_GetErrorText_2013(
        uint error_code,
        ushort language,
        StringBuilder buffer,
        uint buffer_size);

    /// <summary>
    /// I1 marshalling sends both the bool result and strict_mode as a single byte, not the default
    /// 4-byte Win32 BOOL.
    /// </summary>
    [DllImport("PCAN-UDS.dll", CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool UDS_StatusIsOk_2013(
        uint status,
        uint status_expected = 0,
        [MarshalAs(UnmanagedType.I1)] bool strict_mode = false);

    // ============================================================================
    // Helper Methods
    // ============================================================================

    public static string DescribeError(uint status)
    {
        // The capacity is also passed as buffer_size, which bounds how much the native side may
        // write.
        var builder = new StringBuilder(256);
        // The status of this call is not checked; whatever text is in the builder afterwards is
        // returned.
        UDS_GetErrorText_2013(status, 0x09, builder, (uint)builder.Capacity); // 0x09 = English
        return builder.ToString();
    }

    /// <summary>
    /// Sets the request timeout first and stops at the first non-OK status, returning it; in that
    /// case the response timeout is never set. It returns OK only when both calls succeed.
    /// </summary>
    public static uint SetTimeouts(ushort channel, uint requestTimeoutMs, uint responseTimeoutMs)
    {
        // Each value gets its own 4-byte unmanaged buffer, and the finally frees both on every
        // path, including an exception.
        var reqBuffer = Marshal.AllocHGlobal(4);
        var resBuffer = Marshal.AllocHGlobal(4);
        try
        {
            // Casting to int keeps the bit pattern, so a value such as 0xFFFFFFFF reaches native
            // code as the same 32-bit unsigned number.
            Marshal.WriteInt32(reqBuffer, (int)requestTimeoutMs);
            Marshal.WriteInt32(resBuffer, (int)responseTimeoutMs);
            var status = UDS_SetValue_2013(channel, PUDS_PARAMETER_TIMEOUT_REQUEST, reqBuffer, 4);
            if (status != PUDS_STATUS_OK) return status;
            return UDS_SetValue_2013(channel, PUDS_PARAMETER_TIMEOUT_RESPONSE, resBuffer, 4);
        }
        finally
        {
            Marshal.FreeHGlobal(reqBuffer);
            Marshal.FreeHGlobal(resBuffer);
        }
    }

    /// <summary>
    /// A zero pointer, zero length or zero data pointer gives an empty array. Otherwise, length
    /// bytes are copied into a new managed array, which stays independent of the native message.
    /// </summary>
    public static byte[] ReadIsoTpData(nint isotpPtr)
    {
        if (isotpPtr == nint.Zero)
        {
            return Array.Empty<byte>();
        }

        var isotp = Marshal.PtrToStructure<cantp_msg_isotp>(isotpPtr);
        if (isotp.length == 0 || isotp.data == nint.Zero)
        {
            return Array.Empty<byte>();
        }

        var buffer = new byte[(int)isotp.length];
        Marshal.Copy(isotp.data, buffer, 0, (int)isotp.length);
        return buffer;
    }

    /// <summary>
    /// A zero pointer or null or empty data does nothing. The bytes are copied into the native
    /// buffer that data already points to, so that buffer must hold at least data.Length bytes. The
    /// header is written back afterwards to store the new length.
    /// </summary>
    public static void WriteIsoTpData(nint isotpPtr, byte[] data)
    {
        if (isotpPtr == nint.Zero || data == null || data.Length == 0)
        {
            return;
        }

        var isotp = Marshal.PtrToStructure<cantp_msg_isotp>(isotpPtr);
        isotp.length = (uint)data.Length;
        if (isotp.data != nint.Zero)
        {
            Marshal.Copy(data, 0, isotp.data, data.Length);
        }
        // false skips freeing old contents, which fits a struct holding only a uint and a pointer.
        Marshal.StructureToPtr(isotp, isotpPtr, false);
    }

    // ============================================================================
    // Structures
    // ============================================================================

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct cantp_msg
    {
        /// <summary>
        /// Field order and Pack = 8 fix the offsets, so they must mirror the native declaration; on
        /// 64-bit the pointer sits at offset 8 after 7 padding bytes, and on 32-bit at offset 4.
        /// </summary>
        public byte type;
        public nint msgdata_isotp;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct cantp_msg_isotp
    {
        /// <summary>
        /// On 64-bit, length is at offset 0 and data at offset 8, with 4 padding bytes between
        /// them.
        /// </summary>
        public uint length;
        public nint data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct uds_msg
    {
        /// <summary>
        /// Both nested structs are laid out inline by value, not as pointers.
        /// </summary>
        public byte type;
        public uds_msgaccess links;
        public cantp_msg msg;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct uds_msgaccess
    {
        public nint service_id;
        public nint param;
        public nint nrc;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct uds_msgconfig
    {
        /// <summary>
        /// Worked layout: type is at 0; the nested uds_netaddrinfo is 2-byte aligned and occupies
        /// offsets 2 to 9; can_id is at 12; can_msgtype is at 16 and can_tx_dlc at 17, for a total
        /// size of 20.
        /// </summary>
        public byte type;
        public uds_netaddrinfo nai;
        public uint can_id;
        public byte can_msgtype;
        public byte can_tx_dlc;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct uds_netaddrinfo
    {
        /// <summary>
        /// The offsets are protocol 0, target_type 1, source_addr 2, target_addr 4 and
        /// extension_addr 6, and one trailing pad byte makes the size 8.
        /// </summary>
        public byte protocol;
        public byte target_type;
        public ushort source_addr;
        public ushort target_addr;
        public byte extension_addr;
    }
}
