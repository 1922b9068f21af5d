using BMS.Desktop.Core;
using BMS.Desktop.Core.Parsing;
using BMS.Desktop.Core.Parsing.Models;
using BMS.Desktop.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Uart.ScriptedSerialService;

namespace BMS.Desktop.Tests.Uart;

/// <summary>The rules the UART jobs rest on: CRC, framing over chunks, timeout, transport gate.</summary>
public sealed class UartFramingTests : IDisposable
{
    private readonly ScriptedSerialService _bms = new();
    private readonly ServiceProvider _services;

    public UartFramingTests() => _services = UartServices.Build(_bms);

    private BmsClient Client => _services.GetRequiredService<BmsClient>();

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// A 0x32 RTC reply whose last payload byte is the seconds, the only part the tests vary.
    /// </summary>
    private static byte[] Rtc(byte seconds) => Frame(0x32, 1, 25, 3, 5, 14, 15, 9, seconds);

    [Fact]
    public void Crc8_is_poly_07_init_00_unreflected()
    {
        // The standard check value of CRC-8 (poly 0x07) over "123456789".
        Assert.Equal(0xF4, Crc8.ComputeCrc("123456789"u8));
    }

    [Fact]
    public async Task Frame_with_bad_crc_is_dropped()
    {
        var bad = Rtc(11);
        // Flipping the CRC byte spoils the first reply, so the result must come from the good
        // frame behind it.
        bad[^1] ^= 0xFF;
        _bms.On(0x32, _ => new[] { (byte[])[.. bad, .. Rtc(22)] });

        var rtc = await Client.GetRtcTimeAsync(1);

        Assert.Equal(22, rtc.Seconds);
    }

    [Theory]
    [InlineData(1)]    // every byte its own chunk
    [InlineData(4)]    // frames split across chunks
    [InlineData(100)]  // both frames in one chunk
    public void Frames_are_parsed_whatever_the_chunking(int chunkSize)
    {
        _ = Client; // joins the parser to the serial line
        var parsed = new List<IParsedFrame?>();
        _services.GetRequiredService<FrameParser>().FrameReceived += (_, f) => parsed.Add(f);
        // The RTC frame is 14 bytes and the status frame 5. With 4-byte chunks the boundary at
        // byte 14 falls inside the fourth chunk.
        byte[] stream = [.. Rtc(22), .. StatusFrame(0x31, 0)];

        foreach (var chunk in stream.Chunk(chunkSize))
            _bms.Receive(chunk);

        Assert.Collection(parsed,
            f => Assert.Equal(22, Assert.IsType<GetRtcResponse>(f).Seconds),
            f => Assert.True(Assert.IsType<SetRtcResponse>(f).IsSuccess));
    }

    [Fact]
    public void A_reply_that_fails_to_parse_comes_out_raw_and_later_replies_still_arrive()
    {
        _ = Client;
        var parsed = new List<IParsedFrame?>();
        _services.GetRequiredService<FrameParser>().FrameReceived += (_, f) => parsed.Add(f);

        // A snapshot and history info need more than 1 byte.
        _bms.Receive([.. Frame(0x20, 1), .. Frame(0x60, 1), .. Rtc(22)]);

        // The 0x20 reply is checked by its id and the 0x60 reply by its one-byte payload. The RTC
        // frame after them must still parse.
        Assert.Collection(parsed,
            f => Assert.Equal(0x20, Assert.IsType<RawFrame>(f).CommandId),
            f => Assert.Equal(new byte[] { 1 }, Assert.IsType<RawFrame>(f).Payload),
            f => Assert.Equal(22, Assert.IsType<GetRtcResponse>(f).Seconds));
    }

    [Fact]
    public async Task A_history_chunk_that_a_silent_device_never_sends_is_recorded_as_failed()
    {
        var file = await _services.GetRequiredService<HistoryChunkDownloader>().DownloadFileIndexAsync(1, 7, TimeSpan.FromMilliseconds(50));

        Assert.Equal([0], file.FailedChunks);
        Assert.Empty(file.Data);
    }

    [Fact]
    public async Task Request_without_reply_times_out()
    {
        // No handler is registered for this request, so only the 150 ms timeout can end the call.
        await Assert.ThrowsAsync<TimeoutException>(
            () => Client.GetHistoryDataAsync(1, 0, 0xFFFF, TimeSpan.FromMilliseconds(150)));
    }

    [Fact]
    public async Task Uart_call_is_refused_on_can_transport()
    {
        _services.GetRequiredService<BmsCommunicationConfig>().IsCanTransport = true;

        await Assert.ThrowsAsync<InvalidOperationException>(() => Client.GetRtcTimeAsync(1));
        // The call is refused before sending: nothing reached the serial line.
        Assert.Empty(_bms.Sent);
    }
}
