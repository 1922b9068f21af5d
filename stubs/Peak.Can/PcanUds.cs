// Stand-in for PEAK's managed PCAN-ISO-TP (Peak.Can.IsoTp) and PCAN-UDS (Peak.Can.Uds) bindings and
// their native libraries, which are not served here. Written from BMS.Desktop's UdsClient calls alone.
// A channel is a TCP connection to 127.0.0.1:PCAN_STANDIN_PORT (default 47110). Each request goes out
// unsegmented as one line "UDS <request hex>"; the response is the next "UDS <response hex>" line that
// answers that service (positive SID+0x40, or 7F SID NRC). Other lines (CAN frames) are ignored.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Peak.Can.IsoTp;

namespace Peak.Can.IsoTp
{
    public enum cantp_handle : uint { }
    public enum cantp_baudrate : uint { }
    public enum cantp_isotp_addressing : uint { PCANTP_ISOTP_ADDRESSING_PHYSICAL = 1 }
    public enum cantp_can_msgtype : uint { PCANTP_CAN_MSGTYPE_STANDARD = 0 }

    [StructLayout(LayoutKind.Sequential)]
    public struct cantp_msgdata_isotp
    {
        public uint length;
        public IntPtr data;
    }

    public struct cantp_msg
    {
        /// <summary>Unmanaged cantp_msgdata_isotp header, followed by the data it points at.</summary>
        public IntPtr Msgdata;
        public cantp_msgdata_isotp Msgdata_isotp_Copy => Marshal.PtrToStructure<cantp_msgdata_isotp>(Msgdata);
    }
}

namespace Peak.Can.Uds
{
    public enum uds_status : uint
    {
        PUDS_STATUS_OK = 0,
        PUDS_STATUS_NOT_INITIALIZED = 1,
        PUDS_STATUS_SERVICE_TIMEOUT_RESPONSE = 0x20040000,
    }

    public enum uds_parameter : uint
    {
        PUDS_PARAMETER_TIMEOUT_REQUEST = 0x20A,
        PUDS_PARAMETER_TIMEOUT_RESPONSE = 0x20B,
        PUDS_PARAMETER_BLOCK_SIZE = 0x10C,
        PUDS_PARAMETER_SEPARATION_TIME = 0x10E,
    }

    public enum uds_msgtype : uint { PUDS_MSGTYPE_USDT = 0 }
    public enum uds_msgprotocol : uint { PUDS_MSGPROTOCOL_ISO_15765_2_11B_NORMAL = 1 }

    public struct uds_netaddrinfo
    {
        public uds_msgprotocol protocol;
        public cantp_isotp_addressing target_type;
        public ushort source_addr;
        public ushort target_addr;
        public byte extension_addr;
    }

    public struct uds_msgconfig
    {
        public uds_msgtype type;
        public uds_netaddrinfo nai;
        public cantp_can_msgtype can_msgtype;
        public byte can_tx_dlc;
    }

    public struct uds_msg
    {
        public cantp_msg msg;
    }

    public static class UDSApi
    {
        public enum uds_svc_param_dsc : byte { }
        public enum uds_svc_param_di : ushort { }

        private sealed class Bus
        {
            public TcpClient Tcp = null!;
            public StreamWriter Writer = null!;
            public readonly BlockingCollection<byte[]> Responses = new();
            public int ResponseTimeoutMs = 1000;
        }

        private static readonly ConcurrentDictionary<cantp_handle, Bus> Buses = new();

        public static uds_status Initialize_2013(cantp_handle channel, cantp_baudrate baudrate)
        {
            Uninitialize_2013(channel);
            var port = int.TryParse(Environment.GetEnvironmentVariable("PCAN_STANDIN_PORT"), out var p) ? p : 47110;
            var bus = new Bus();
            try
            {
                bus.Tcp = new TcpClient();
                bus.Tcp.Connect("127.0.0.1", port);
            }
            catch (SocketException)
            {
                bus.Tcp.Dispose();
                return uds_status.PUDS_STATUS_NOT_INITIALIZED;
            }

            var stream = bus.Tcp.GetStream();
            bus.Writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            var reader = new StreamReader(stream);
            new Thread(() =>
            {
                try
                {
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("UDS ", StringComparison.Ordinal))
                            bus.Responses.Add(Convert.FromHexString(line.Substring(4).Replace(" ", "")));
                    }
                }
                catch (Exception) { /* connection closed */ }
            }) { IsBackground = true }.Start();

            Buses[channel] = bus;
            return uds_status.PUDS_STATUS_OK;
        }

        public static uds_status Uninitialize_2013(cantp_handle channel)
        {
            if (!Buses.TryRemove(channel, out var bus)) return uds_status.PUDS_STATUS_NOT_INITIALIZED;
            bus.Tcp.Dispose();
            return uds_status.PUDS_STATUS_OK;
        }

        public static uds_status SetValue_2013(cantp_handle channel, uds_parameter parameter, IntPtr buffer, uint buffer_size)
        {
            if (!Buses.TryGetValue(channel, out var bus)) return uds_status.PUDS_STATUS_NOT_INITIALIZED;
            if (parameter == uds_parameter.PUDS_PARAMETER_TIMEOUT_RESPONSE) bus.ResponseTimeoutMs = Marshal.ReadInt32(buffer);
            return uds_status.PUDS_STATUS_OK;
        }

        public static uds_status GetErrorText_2013(uds_status error_code, ushort language, StringBuilder buffer, uint buffer_size)
        {
            buffer.Append(error_code switch
            {
                uds_status.PUDS_STATUS_OK => "No error",
                uds_status.PUDS_STATUS_NOT_INITIALIZED => "Channel not initialized (no PCAN stand-in bus reachable)",
                uds_status.PUDS_STATUS_SERVICE_TIMEOUT_RESPONSE => "Service response timeout",
                _ => $"Unknown status 0x{(uint)error_code:X8}",
            });
            return uds_status.PUDS_STATUS_OK;
        }

        public static bool StatusIsOk_2013(uds_status status, uds_status status_expected) => status == status_expected;

        public static uds_status MsgAlloc_2013(out uds_msg msg_buffer, uds_msgconfig msg_configuration, uint msg_data_length)
        {
            msg_buffer = Alloc(new byte[msg_data_length]);
            return uds_status.PUDS_STATUS_OK;
        }

        public static uds_status MsgFree_2013(ref uds_msg msg_buffer)
        {
            if (msg_buffer.msg.Msgdata != IntPtr.Zero) Marshal.FreeHGlobal(msg_buffer.msg.Msgdata);
            msg_buffer = default;
            return uds_status.PUDS_STATUS_OK;
        }

        public static uds_status Write_2013(cantp_handle channel, ref uds_msg msg_buffer) => Send(channel, Data(msg_buffer));

        public static uds_status SvcDiagnosticSessionControl_2013(cantp_handle channel, uds_msgconfig request_config, out uds_msg out_msg_request, uds_svc_param_dsc session_type)
            => Send(channel, new byte[] { 0x10, (byte)session_type }, out out_msg_request);

        public static uds_status SvcSecurityAccess_2013(cantp_handle channel, uds_msgconfig request_config, out uds_msg out_msg_request, byte security_access_type, byte[]? security_access_data = null, uint security_access_data_size = 0)
            => Send(channel, new byte[] { 0x27, security_access_type }.Concat((security_access_data ?? Array.Empty<byte>()).Take((int)security_access_data_size)).ToArray(), out out_msg_request);

        public static uds_status SvcReadDataByIdentifier_2013(cantp_handle channel, uds_msgconfig request_config, out uds_msg out_msg_request, uds_svc_param_di[] data_identifier, uint data_identifier_length)
            => Send(channel, new byte[] { 0x22 }.Concat(data_identifier.Take((int)data_identifier_length).SelectMany(d => new[] { (byte)((ushort)d >> 8), (byte)d })).ToArray(), out out_msg_request);

        public static uds_status SvcWriteDataByIdentifier_2013(cantp_handle channel, uds_msgconfig request_config, out uds_msg out_msg_request, uds_svc_param_di data_identifier, byte[] data_record, uint data_record_size)
            => Send(channel, new byte[] { 0x2E, (byte)((ushort)data_identifier >> 8), (byte)data_identifier }.Concat(data_record.Take((int)data_record_size)).ToArray(), out out_msg_request);

        /// <summary>Waits for the response to the request's service; the confirmation is a copy of the request.</summary>
        public static uds_status WaitForService_2013(cantp_handle channel, ref uds_msg msg_request, out uds_msg out_msg_response, out uds_msg out_msg_request_confirmation)
        {
            var request = Data(msg_request);
            out_msg_response = default;
            out_msg_request_confirmation = Alloc(request);
            if (!Buses.TryGetValue(channel, out var bus)) return uds_status.PUDS_STATUS_NOT_INITIALIZED;

            var deadline = Environment.TickCount64 + bus.ResponseTimeoutMs;
            while (bus.Responses.TryTake(out var response, (int)Math.Max(0, deadline - Environment.TickCount64)))
            {
                if (response.Length > 0 && (response[0] == request[0] + 0x40 || (response.Length >= 2 && response[0] == 0x7F && response[1] == request[0])))
                {
                    out_msg_response = Alloc(response);
                    return uds_status.PUDS_STATUS_OK;
                }
            }
            return uds_status.PUDS_STATUS_SERVICE_TIMEOUT_RESPONSE;
        }

        private static uds_status Send(cantp_handle channel, byte[] request, out uds_msg out_msg_request)
        {
            out_msg_request = Alloc(request);
            return Send(channel, request);
        }

        private static uds_status Send(cantp_handle channel, byte[] request)
        {
            if (!Buses.TryGetValue(channel, out var bus)) return uds_status.PUDS_STATUS_NOT_INITIALIZED;
            while (bus.Responses.TryTake(out _)) { } // drop answers that came too late for an earlier request
            try
            {
                lock (bus) bus.Writer.WriteLine("UDS " + Convert.ToHexString(request));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                return uds_status.PUDS_STATUS_NOT_INITIALIZED;
            }
            return uds_status.PUDS_STATUS_OK;
        }

        private static uds_msg Alloc(byte[] data)
        {
            var headerSize = Marshal.SizeOf<cantp_msgdata_isotp>();
            var block = Marshal.AllocHGlobal(headerSize + data.Length);
            Marshal.StructureToPtr(new cantp_msgdata_isotp { length = (uint)data.Length, data = block + headerSize }, block, false);
            Marshal.Copy(data, 0, block + headerSize, data.Length);
            return new uds_msg { msg = new cantp_msg { Msgdata = block } };
        }

        private static byte[] Data(uds_msg message)
        {
            if (message.msg.Msgdata == IntPtr.Zero) return Array.Empty<byte>();
            var isotp = message.msg.Msgdata_isotp_Copy;
            var data = new byte[isotp.length];
            Marshal.Copy(isotp.data, data, 0, data.Length);
            return data;
        }
    }
}
