// Stand-in for PEAK's managed PCAN-Basic binding (Peak.Can.Basic), which is not served here.
// Written from BMS.Desktop's PcanChannelDiscovery calls alone. The adapter is the PCAN stand-in
// bus at TCP 127.0.0.1:PCAN_STANDIN_PORT (default 47110): one channel, PCAN_USBBUS1, listed as
// available only while that port accepts a connection (as with a plugged/unplugged adapter).
using System.Net.Sockets;

namespace Peak.Can.Basic;

public enum TPCANStatus : uint
{
    PCAN_ERROR_OK = 0x00000,
}

public enum TPCANParameter : byte
{
    AttachedChannelsCount = 0x2A,
    AttachedChannels = 0x2B,
}

public struct TPCANChannelInformation
{
    public ushort channel_handle;
    public uint channel_condition;
    public string device_name;
}

public static class PCANBasic
{
    public const ushort PCAN_NONEBUS = 0x00;
    public const uint PCAN_CHANNEL_UNAVAILABLE = 0x00;
    public const uint PCAN_CHANNEL_AVAILABLE = 0x01;
    public const uint PCAN_CHANNEL_OCCUPIED = 0x02;
    public const uint PCAN_CHANNEL_PCANVIEW = 0x03;

    public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, out uint buffer, uint bufferLength)
    {
        buffer = 1;
        return TPCANStatus.PCAN_ERROR_OK;
    }

    public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, TPCANChannelInformation[] buffer)
    {
        buffer[0] = new TPCANChannelInformation
        {
            channel_handle = 0x51,
            channel_condition = BusAccepts() ? PCAN_CHANNEL_AVAILABLE : PCAN_CHANNEL_UNAVAILABLE,
            device_name = "PCAN-USB",
        };
        return TPCANStatus.PCAN_ERROR_OK;
    }

    private static bool BusAccepts()
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("PCAN_STANDIN_PORT"), out var p) ? p : 47110;
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync("127.0.0.1", port).Wait(1000);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
