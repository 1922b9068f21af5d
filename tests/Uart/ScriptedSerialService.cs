using BMS.Desktop.Core;
using BMS.Desktop.Core.Parsing;

namespace BMS.Desktop.Tests.Uart;

/// <summary>
/// The BMS end of the serial line, for tests: it records each frame the program sends and answers
/// it with the reply chunks that the handler registered for the frame's command id returns (no
/// handler = silence). Replies are raised on DataReceived inside SendDataAsync, one chunk at a
/// time. Frame/StatusFrame build reply frames as the BMS sends them.
/// <code>
/// serial.On(0x32, req => new[] { ScriptedSerialService.Frame(0x32, 1, 25, 3, 5, 14, 15, 9, 26) });
/// </code>
/// </summary>
public sealed class ScriptedSerialService : ISerialService
{
    private readonly Dictionary<byte, Func<byte[], IEnumerable<byte[]>>> _handlers = new();

    public List<byte[]> Sent { get; } = new();
    public bool IsConnected { get; set; } = true;

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler<string>? ErrorOccurred;

    /// <summary>Answers every request with command id <paramref name="commandId"/>.</summary>
    public void On(byte commandId, Func<byte[], IEnumerable<byte[]>> reply) => _handlers[commandId] = reply;

    /// <summary>Answers with one fixed reply frame.</summary>
    public void On(byte commandId, byte[] replyFrame) => On(commandId, _ => new[] { replyFrame });

    /// <summary>Raises DataReceived with one chunk, as if the BMS had sent it unasked.</summary>
    public void Receive(byte[] chunk) => DataReceived?.Invoke(this, chunk);

    /// <summary>The payload of a sent frame (bytes between the length and B5).</summary>
    public static byte[] PayloadOf(byte[] frame) => frame[4..^2];

    /// <summary>A5 cmd lenHi lenLo payload B5 crc.</summary>
    public static byte[] Frame(byte commandId, params byte[] payload)
    {
        var frame = new List<byte> { 0xA5, commandId, (byte)(payload.Length >> 8), (byte)payload.Length };
        frame.AddRange(payload);
        frame.Add(0xB5);
        frame.Add(Crc8.ComputeCrc(frame.ToArray()));
        return frame.ToArray();
    }

    /// <summary>A5 cmd status B5 crc.</summary>
    public static byte[] StatusFrame(byte commandId, byte status)
    {
        var frame = new byte[] { 0xA5, commandId, status, 0xB5, 0 };
        frame[4] = Crc8.ComputeCrc(frame.AsSpan(0, 4));
        return frame;
    }

    public Task SendDataAsync(byte[] data)
    {
        lock (Sent) Sent.Add(data);
        if (data.Length > 1 && _handlers.TryGetValue(data[1], out var reply))
        {
            foreach (var chunk in reply(data))
                Receive(chunk);
        }
        return Task.CompletedTask;
    }

    public Task ConnectAsync(string port, int baud)
    {
        IsConnected = true;
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        IsConnected = false;
        return Task.CompletedTask;
    }

    public IEnumerable<string> GetAvailablePorts() => new[] { "/dev/ttyUSB0" };
}
