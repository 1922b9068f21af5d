using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.State;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Can.RawCanJobTests;

namespace BMS.Desktop.Tests.Can;

/// <summary>Raw-CAN error paths: frames nobody handles, an adapter that is not there, an aborted upgrade.</summary>
[Collection(PcanStandInCollection.Name)]
public sealed class RawCanErrorTests
{
    [Fact]
    public async Task UnknownIdsAreIgnoredAndReadingGoesOn()
    {
        await using var bus = LoopbackBus.Start();
        await using var app = await CanServices.ConnectAsync(bus);
        app.GetRequiredService<PbsTelemetryService>().Enabled = true;

        // Each unknown frame is filled with 0xFF so that any decoder taking it by mistake would
        // leave visible values behind.
        bus.Send(0x123, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF); // no telemetry id
        bus.Send(0x18F10305, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF); // PBS family, no such function
        bus.Send(0x1FFFFFFF, 1, 2, 3);                                    // foreign 29-bit id
        bus.Send(0x6A1, 0, 2, 3, 1, 1, 2, 1, 4);                          // then a known frame

        var debug = app.GetRequiredService<DebugStateStore>();
        // Waits on the one known frame, the 0x6A1 debug frame (mux 0, pack 2), which is sent last.
        // The unknown frames leave no state that the test could wait for.
        await CanServices.Until(() => debug.GetSnapshot().PackNum == 2);
        var state = app.GetRequiredService<BmsStateStore>();
        // Unset timestamps show that no unknown frame was taken as pack, state or cell-voltage
        // telemetry.
        Assert.Equal(default, state.LastUpdated_PackValues);
        Assert.Equal(default, state.LastUpdated_State);
        Assert.Equal(default, state.LastUpdated_CellVoltages);
        var pbs = app.GetRequiredService<PbsStateStore>().GetSnapshot();
        Assert.Empty(pbs.Packs);
        // Only one of the three unknown frames is counted here, matching the single frame in the
        // PBS id family. None of them counts as processed.
        Assert.Equal(1, pbs.UnknownFrames);
        Assert.Equal(0, pbs.FramesProcessed);
    }

    [Fact]
    public async Task AdapterNotThereIsListedUnavailableAndFailsInitialize()
    {
        LoopbackBus.PointAt(LoopbackBus.FreePort());
        await using var app = CanServices.Build();

        // Discovery still lists exactly one channel, marked unavailable rather than left out.
        var channel = Assert.Single(app.GetRequiredService<PcanChannelDiscovery>().Discover());
        Assert.False(channel.IsAvailable);
        Assert.EndsWith("(unavailable)", channel.DisplayName);

        var telemetry = app.GetRequiredService<ICanTelemetryService>();
        // StartAsync must throw, not report a quiet failure, and the message names the failed
        // initialization.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(telemetry.StartAsync);
        Assert.StartsWith("CAN_Initialize failed", ex.Message);
        Assert.False(telemetry.IsConnected);
        // With no connection, SendFrameAsync answers false instead of throwing.
        Assert.False(await app.GetRequiredService<ICanCommandService>().SendFrameAsync(0x210, new byte[8]));
    }

    [Fact]
    public async Task AbortedUpgradeTellsTheDeviceAndEndsAborted()
    {
        await using var bus = LoopbackBus.Start();
        // Plays the device. The trigger gets a Triggered status. Each data packet whose first
        // sequence byte has seq % 32 == 31 (the end of a 32-packet window) gets a Triggered status
        // for that sequence. Any 0x700 command starting 02 gets Aborted. Every other line gets no
        // reply.
        bus.Responder = line => line switch
        {
            "CAN 700 0101000000800000" => new[] { (0x702u, Status(0, FwStatusCode.Triggered)) },
            _ when line.StartsWith("CAN 701 ") && Convert.ToByte(line[8..10], 16) % 32 == 31 =>
                new[] { (0x702u, Status(Convert.ToByte(line[8..10], 16), FwStatusCode.Triggered)) },
            _ when line.StartsWith("CAN 700 02") => new[] { (0x702u, Status(0, FwStatusCode.Aborted)) },
            _ => [],
        };
        await using var app = await CanServices.ConnectAsync(bus);
        var upgrade = app.GetRequiredService<IFirmwareUpgradeService>();
        var outcomes = new List<FwUpgradeOutcome>();
        // Completed by the first progress event, so the abort is sent while the upgrade is under
        // way and not before it starts.
        var firstWindow = new TaskCompletionSource();
        // The handler may run on another thread than the test, hence the lock around the list here
        // and at the final check.
        upgrade.UpgradeProgressChanged += p => { lock (outcomes) outcomes.Add(p.Outcome); firstWindow.TrySetResult(); };
        var file = Path.GetTempFileName();
        // 512 bytes at 4 per packet give 128 packets, which is the 0x80 in the trigger line. The
        // window acknowledgements fall on sequences 31, 63, 95 and 127.
        File.WriteAllBytes(file, new byte[512]); // 128 packets, four windows of 32

        // Runs on the thread pool so the test can abort while StartUpgradeAsync is still awaiting
        // the device.
        var run = Task.Run(() => upgrade.StartUpgradeAsync(file));
        await firstWindow.Task.WaitAsync(TimeSpan.FromSeconds(3));
        await upgrade.AbortUpgradeAsync();

        // An aborted run returns false. The 3 s limit turns a hang into a failure instead of a
        // blocked test.
        Assert.False(await run.WaitAsync(TimeSpan.FromSeconds(3)));
        Assert.False(upgrade.IsUpgrading);
        lock (outcomes) Assert.Equal(FwUpgradeOutcome.Aborted, outcomes[^1]);
        var sent = bus.Received;
        Assert.Contains("CAN 700 0201000000000000", sent);
        // 0x7F is sequence 127, the last packet. Its absence shows that data stopped before the
        // final window.
        Assert.DoesNotContain(sent, l => l.StartsWith("CAN 701 7F000000"));
        File.Delete(file);
    }
}
