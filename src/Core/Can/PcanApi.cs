/*
 * Declares raw PCAN-Basic entry points and constants for 11-bit CAN: a caller initializes a
 * channel handle with a baud code, then writes and reads TPCANMsg frames, and uninitializes the
 * channel when done. Every declared function returns a uint status, which DescribeError turns into
 * text. The status constants are bit flags, so one returned value can combine several of them.
 */
using System.Runtime.InteropServices;

namespace BMS.Desktop.Core.Can;

/// <summary>
/// P/Invoke bindings for PCAN-Basic API. Only the subset needed for standard 11-bit CAN message exchange.
/// </summary>
public static class PcanApi
{
    public const ushort PCAN_USBBUS1 = 0x51;
    public const ushort PCAN_USBBUS2 = 0x52;
    public const ushort PCAN_USBBUS3 = 0x53;
    public const ushort PCAN_USBBUS4 = 0x54;

    public const ushort PCAN_BAUD_1M = 0x0014;
    public const ushort PCAN_BAUD_800K = 0x0016;
    public const ushort PCAN_BAUD_500K = 0x001C;
    public const ushort PCAN_BAUD_250K = 0x011C;
    public const ushort PCAN_BAUD_125K = 0x031C;

    public const byte PCAN_TYPE_ISA = 0x01;

    public const uint PCAN_ERROR_OK = 0x00000;
    public const uint PCAN_ERROR_XMTFULL = 0x00001;
    public const uint PCAN_ERROR_OVERRUN = 0x00002;
    public const uint PCAN_ERROR_BUSLIGHT = 0x00004;
    public const uint PCAN_ERROR_BUSHEAVY = 0x00008;
    /// <summary>
    /// Shares its value with PCAN_ERROR_BUSHEAVY, so the two cannot be told apart in a status.
    /// </summary>
    public const uint PCAN_ERROR_BUSWARNING = 0x00008;
    /// <summary>
    /// Same value as PCAN_ERROR_INITIALIZE; DescribeError's text for it covers both meanings.
    /// </summary>
    public const uint PCAN_ERROR_BUSPASSIVE = 0x40000;
    public const uint PCAN_ERROR_BUSOFF = 0x00010;
    /// <summary>
    /// Union of the bus flags, 0x4 | 0x8 | 0x10 | 0x40000 = 0x4001C, for testing a status with a
    /// bitwise AND.
    /// </summary>
    public const uint PCAN_ERROR_ANYBUSERR = 0x4001C;
    public const uint PCAN_ERROR_QRCVEMPTY = 0x00020;
    public const uint PCAN_ERROR_QOVERRUN = 0x00040;
    public const uint PCAN_ERROR_QXMTFULL = 0x00080;
    public const uint PCAN_ERROR_REGTEST = 0x00100;
    public const uint PCAN_ERROR_NODRIVER = 0x00200;
    public const uint PCAN_ERROR_HWINUSE = 0x00400;
    public const uint PCAN_ERROR_NETINUSE = 0x00800;
    public const uint PCAN_ERROR_ILLHW = 0x01400;
    public const uint PCAN_ERROR_ILLNET = 0x01800;
    public const uint PCAN_ERROR_ILLCLIENT = 0x01C00;
    /// <summary>
    /// Same value as PCAN_ERROR_ILLCLIENT, just as PCAN_ERROR_ILLOPERATION shares its value with
    /// PCAN_ERROR_ILLMODE.
    /// </summary>
    public const uint PCAN_ERROR_ILLHANDLE = 0x01C00;
    public const uint PCAN_ERROR_RESOURCE = 0x02000;
    public const uint PCAN_ERROR_ILLPARAMTYPE = 0x04000;
    public const uint PCAN_ERROR_ILLPARAMVAL = 0x08000;
    public const uint PCAN_ERROR_UNKNOWN = 0x10000;
    public const uint PCAN_ERROR_ILLDATA = 0x20000;
    public const uint PCAN_ERROR_ILLMODE = 0x80000;
    public const uint PCAN_ERROR_INITIALIZE = 0x40000;
    public const uint PCAN_ERROR_ILLOPERATION = 0x80000;

    public const byte PCAN_MESSAGE_STANDARD = 0x00;
    public const byte PCAN_MESSAGE_RTR = 0x01;
    public const byte PCAN_MESSAGE_EXTENDED = 0x02;
    public const byte PCAN_MESSAGE_FD = 0x04;
    public const byte PCAN_MESSAGE_BRS = 0x08;
    public const byte PCAN_MESSAGE_ESI = 0x10;
    public const byte PCAN_MESSAGE_ECHO = 0x20;
    public const byte PCAN_MESSAGE_ERRFRAME = 0x40;
    public const byte PCAN_MESSAGE_STATUS = 0x80;

    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Initialize")]
    public static extern uint CAN_Initialize(ushort Channel, ushort Btr0Btr1, byte HwType = 0, uint IOPort = 0x0, ushort Interrupt = 0x0);

    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Uninitialize")]
    public static extern uint CAN_Uninitialize(ushort Channel);

    /// <summary>
    /// Reads one queued frame per call and returns PCAN_ERROR_QRCVEMPTY when none is waiting, so
    /// callers loop until they get that status.
    /// </summary>
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Read")]
    public static extern uint CAN_Read(ushort Channel, out TPCANMsg MessageBuffer, out TPCANTimestamp TimestampBuffer);

    [DllImport("PCANBasic.dll", EntryPoint = "CAN_GetStatus")]
    public static extern uint CAN_GetStatus(ushort Channel);

    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Reset")]
    public static extern uint CAN_Reset(ushort Channel);

    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Write")]
    public static extern uint CAN_Write(ushort Channel, ref TPCANMsg MessageBuffer);

    /// <summary>
    /// Field order and sequential layout must match the native struct; DATA is marshaled inline as
    /// exactly 8 bytes, and LEN says how many of them are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TPCANMsg
    {
        public uint ID;
        public byte MSGTYPE;
        public byte LEN;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] DATA;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TPCANTimestamp
    {
        public uint millis;
        public ushort millis_overflow;
        public ushort micros;
    }

    /// <summary>
    /// Matches only exact values: a combined status such as bus warning plus bus off (0x18) matches
    /// no case and prints as 0x00000018.
    /// </summary>
    public static string DescribeError(uint errorCode) => errorCode switch
    {
        PCAN_ERROR_OK => "OK",
        PCAN_ERROR_QRCVEMPTY => "Receive queue empty",
        PCAN_ERROR_NODRIVER => "No PCAN driver installed",
        PCAN_ERROR_BUSOFF => "Bus OFF – check CAN wiring",
        PCAN_ERROR_BUSPASSIVE => "Bus passive / channel not initialised",
        PCAN_ERROR_BUSWARNING => "Bus warning",
        PCAN_ERROR_HWINUSE => "Hardware already in use",
        _ => $"0x{errorCode:X8}"
    };
}
