/*
 * Stands up an in-process ECU for the UDS tests: a TCP listener on a free loopback port, whose
 * port is published through PCAN_STANDIN_PORT for the CAN layer under test to connect to. Each
 * accepted connection is served on its own task, which reads "UDS <hex>" lines, logs each request
 * as uppercase hex and writes back whatever the replaceable Respond delegate returns.
 * DefaultResponse keeps state across requests (the DID store, an upload queue, the downloaded
 * bytes and the unlock flag), so tests can preload DIDs and later inspect what was written.
 * UdsServices puts the UDS services into one container for the tests to resolve.
 */
using System.Net;
using System.Net.Sockets;
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Uds;
using Microsoft.Extensions.DependencyInjection;

namespace BMS.Desktop.Tests.Uds;

/// <summary>
/// The BMS answering UDS on the PCAN stand-in's loopback line protocol ("UDS &lt;hex&gt;" each way).
/// Sets PCAN_STANDIN_PORT to its own port. Respond maps a request to a response; null = silence.
/// </summary>
internal sealed class FakeEcu : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick any free port; the port it chose is read back from LocalEndpoint
    /// after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Has its own lock because every connection's Serve runs on a separate task; the Requests
    /// getter hands out a copy for the same reason.
    /// </summary>
    private readonly List<string> _requests = new();
    private readonly Dictionary<ushort, byte[]> _dids = new();
    /// <summary>
    /// The same seed is returned for every seed request, and the key check recomputes the expected
    /// key from it with UdsClient.ComputeSecurityKey.
    /// </summary>
    private readonly byte[] _seed = { 0x12, 0x34, 0x56, 0x78 };
    /// <summary>
    /// A request-upload (0x35) fills this with the file cut into 128-byte blocks, and each upload
    /// transfer takes one block; once it is empty, transfers answer with no data.
    /// </summary>
    private readonly Queue<byte[]> _uploadBlocks = new();

    /// <summary>
    /// Tests replace this to inject negative replies or silence, usually passing every other
    /// request on to DefaultResponse.
    /// </summary>
    public Func<byte[], byte[]?> Respond { get; set; }
    /// <summary>
    /// Keyed by the big-endian value in bytes 3–4 of the 0x35 request: 35 00 22 FF FF FF FF looks
    /// up 0xFFFF.
    /// </summary>
    public Dictionary<ushort, byte[]> UploadFiles { get; } = new();
    /// <summary>
    /// The payload of each data-carrying transfer request, appended in arrival order.
    /// </summary>
    public List<byte> Downloaded { get; } = new();
    /// <summary>
    /// Each key attempt overwrites this, so a wrong key after a right one leaves it false.
    /// </summary>
    public bool Unlocked { get; private set; }

    /// <summary>Requests seen, as hex ("2701").</summary>
    public List<string> Requests { get { lock (_requests) return _requests.ToList(); } }

    /// <summary>
    /// Gives direct access to the store that reads (0x22) and writes (0x2E) use; reading a DID that
    /// was never set throws KeyNotFoundException.
    /// </summary>
    public byte[] this[ushort did]
    {
        get { lock (_dids) return _dids[did]; }
        set { lock (_dids) _dids[did] = value; }
    }

    public FakeEcu()
    {
        Respond = DefaultResponse;
        _listener.Start();
        // The port is published before anything connects, so a test has to create its FakeEcu
        // before its client connects.
        Environment.SetEnvironmentVariable("PCAN_STANDIN_PORT", ((IPEndPoint)_listener.LocalEndpoint).Port.ToString());
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                // Throws once Dispose stops the listener, and the catch below then ends the loop.
                var tcp = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(tcp));
            }
        }
        catch (Exception) { /* listener stopped */ }
    }

    private void Serve(TcpClient tcp)
    {
        using (tcp)
        {
            try
            {
                var reader = new StreamReader(tcp.GetStream());
                // AutoFlush sends each reply at once; without it the reply could stay buffered
                // while the client waits for it.
                var writer = new StreamWriter(tcp.GetStream()) { NewLine = "\n", AutoFlush = true };
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!line.StartsWith("UDS ")) continue;
                    // Spaces are removed first, so "UDS 2701" and "UDS 27 01" both parse to {0x27,
                    // 0x01}.
                    var request = Convert.FromHexString(line[4..].Replace(" ", ""));
                    // Recorded before Respond runs, so a request that gets no answer still shows
                    // up in Requests.
                    lock (_requests) _requests.Add(Convert.ToHexString(request));
                    var response = Respond(request);
                    // For null nothing is written, and the client has to time out.
                    if (response != null) writer.WriteLine("UDS " + Convert.ToHexString(response));
                }
            }
            catch (IOException) { /* client closed */ }
        }
    }

    /// <summary>
    /// Replies follow ISO 14229: a positive reply is the service ID plus 0x40 followed by data, and
    /// a negative one is 7F, the service ID and an NRC. Example: reading DID 0x4001 that holds
    /// {181} answers 62 40 01 B5.
    /// </summary>
    public byte[]? DefaultResponse(byte[] q)
    {
        byte sid = q[0];
        byte[] Positive(params byte[] rest) => new[] { (byte)(sid + 0x40) }.Concat(rest).ToArray();
        byte[] Negative(byte nrc) => new byte[] { 0x7F, sid, nrc };
        // Reads two request bytes as a big-endian value: q[1]=0x40 and q[2]=0x01 give 0x4001.
        ushort Did(int at) => (ushort)((q[at] << 8) | q[at + 1]);

        switch (sid)
        {
            case 0x10: return Positive(q[1], 0x01);
            case 0x11: return Positive(q[1]);
            // An odd security-access sub-function asks for a seed, so the reply echoes the level
            // and then the four seed bytes.
            case 0x27 when q[1] % 2 == 1: return Positive(new[] { q[1] }.Concat(_seed).ToArray());
            case 0x27:
                // An even sub-function sends a key, which must equal the key computed for this
                // seed and level; a mismatch answers NRC 0x35 (invalid key).
                Unlocked = q.Skip(2).SequenceEqual(UdsClient.ComputeSecurityKey(_seed, q[1]));
                return Unlocked ? Positive(q[1]) : Negative(0x35);
            case 0x22:
                var body = new List<byte>();
                // Walks the DIDs two bytes at a time and ignores a trailing odd byte. Each DID
                // found is echoed before its value, so 22 4001 4002 answers 62 4001 <value> 4002
                // <value>.
                for (int i = 1; i + 1 < q.Length; i += 2)
                {
                    lock (_dids)
                    {
                        // One unknown DID fails the whole read with NRC 0x31 (request out of
                        // range), and everything gathered so far is dropped.
                        if (!_dids.TryGetValue(Did(i), out var value)) return Negative(0x31);
                        body.AddRange(q.Skip(i).Take(2).Concat(value));
                    }
                }
                return Positive(body.ToArray());
            case 0x2E:
                // Every byte after the two DID bytes becomes the stored value.
                this[Did(1)] = q[3..];
                return Positive(q[1], q[2]);
            case 0x31: return Positive(q[1], q[2], q[3]);
            // Length format 0x20 means a two-byte block length follows, here 0x0080, so transfer
            // blocks are 128 bytes.
            case 0x34: return Positive(0x20, 0x00, 0x80);
            case 0x35:
                var file = UploadFiles[Did(3)];
                // Example: a 400-byte file queues blocks of 128, 128, 128 and 16 bytes.
                for (int at = 0; at < file.Length; at += 128) _uploadBlocks.Enqueue(file[at..Math.Min(at + 128, file.Length)]);
                return Positive(0x20, 0x00, 0x80);
            // A transfer holding only the SID and block counter is an upload read; one that
            // carries a payload is a download write.
            case 0x36 when q.Length == 2:
                return Positive(new[] { q[1] }.Concat(_uploadBlocks.Count > 0 ? _uploadBlocks.Dequeue() : Array.Empty<byte>()).ToArray());
            case 0x36:
                Downloaded.AddRange(q[2..]);
                return Positive(q[1]);
            case 0x37: return Positive();
            // Any other service is refused with NRC 0x11 (service not supported).
            default: return Negative(0x11);
        }
    }

    /// <summary>
    /// Stopping the listener makes the pending accept throw, which ends AcceptLoopAsync.
    /// </summary>
    public void Dispose() => _listener.Stop();
}

/// <summary>The UDS services joined as App.axaml.cs registers them.</summary>
internal static class UdsServices
{
    /// <summary>
    /// Everything is registered as a singleton, so all the services a test resolves share one
    /// UdsClient; config carries the timeouts, such as the short ones the error tests pass.
    /// </summary>
    public static ServiceProvider Build(UdsConfig config)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<PcanConnectionSettings>();
        services.AddSingleton<BmsCommunicationConfig>();
        services.AddSingleton(config);
        services.AddSingleton<UdsClient>();
        services.AddSingleton<CanUdsTelemetryService>();
        services.AddSingleton<UdsParameterService>();
        services.AddSingleton<UdsBmsControlService>();
        services.AddSingleton<CanUdsFirmwareUpgradeService>();
        services.AddSingleton<UdsSystemService>();
        services.AddSingleton<UdsCalibrationService>();
        services.AddSingleton<UdsHistoryService>();
        return services.BuildServiceProvider();
    }
}
