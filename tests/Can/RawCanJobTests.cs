/*
 * Runs one test per raw-CAN job through the loopback bus. Each test injects frames with bus.Send,
 * or awaits the program's outgoing lines with bus.ExpectAsync, then checks the store or snapshot
 * the job fills. Outgoing frames come back as text: "CAN", the hex id, and sixteen hex data
 * digits. Tests that feed several frames wait with CanServices.Until on a value set by the last
 * frame sent, not on a fixed delay. The CellVoltages and Status helpers build payloads that the
 * error tests also use through a static import.
 */
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Can.Pbs.Models;
using BMS.Desktop.Core.Can.Pbs.Services;
using BMS.Desktop.Core.Can.Pbs.State;
using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BMS.Desktop.Tests.Can;

/// <summary>One test per raw-CAN job, the test playing the bus on the PCAN stand-in's loopback port.</summary>
[Collection(PcanStandInCollection.Name)]
public sealed class RawCanJobTests
{
    [Fact]
    public async Task TelemetryFramesDecodeIntoTheSnapshotHandedToTelemetryService()
    {
        await using var bus = LoopbackBus.Start();
        await using var app = await CanServices.ConnectAsync(bus);
        var telemetry = app.GetRequiredService<TelemetryService>();

        // 0x223D = 8765, hundredths of a percent. The snapshot keeps whole percent, 87.
        bus.Send(0x245, 0x22, 0x3D);                                     // SOC 87.65 %
        // 0x2634 = 9780, which the snapshot holds as 97.
        bus.Send(0x235, 0x26, 0x34);                                     // SOH 97.80 %
        bus.Send(0x220, 0x02, 0x04, 0, 0x10, 0, 0, 0, 0);                // state 2, error flag, NVRAM CRC error (no 0x240)
        bus.Send(0x250, CellVoltages(3300, 3310, 3320, 3330));           // mux 0, cells 1-4
        // 0xFB is -5 as a signed byte. Temperatures reach the snapshot scaled by 100, so 25
        // becomes 2500.
        bus.Send(0x260, 0x00, 0x3F, 25, 0xFB, 30, 0, 0, 0);              // 25, -5, 30 °C
        bus.Send(0x270, 0x00, 0x03, 40, 41, 0, 0, 0, 0);
        bus.Send(0x231, 0x01, 22, 23, 35, 45, 0, 0, 0);                  // env 22/23, PCB min 35 max 45
        // Big-endian: 0x0000C518 = 50456 and 0xFFFFD972 = -9870. The snapshot holds them in tens,
        // 5046 (rounded) and -987.
        bus.Send(0x233, 0x00, 0x00, 0xC5, 0x18, 0xFF, 0xFF, 0xD9, 0x72); // 50.456 V, -9.870 A

        // Waits on the pack voltage because it comes from the last frame sent.
        await CanServices.Until(() => telemetry.LatestSnapshot?.PackVoltage == 5046);
        var s = telemetry.LatestSnapshot!;
        Assert.Equal(-987, s.Current);
        Assert.Equal(87, s.Soc);
        Assert.Equal(97, s.Soh);
        Assert.Equal((byte)2, s.BmsState);
        // Both errors come from the single 0x220 frame, with the general error listed first.
        Assert.Equal(new[] { "ERR-001: General Error", "ERR-030: NVRAM CRC Error" }, s.ActiveErrors);
        Assert.Equal(new ushort[] { 3300, 3310, 3320, 3330 }, s.CellVoltages);
        Assert.Equal(new short[] { 2500, -500, 3000, 0, 0, 0 }, s.Temperatures);
        // 40 and 41 from the 0x270 frame, scaled by 100. The low two bits of its 0x03 line up with
        // the first two PcbTempConsidered entries being true.
        Assert.Equal(new short[] { 4000, 4100, 0, 0, 0, 0 }, s.PcbTemperatures);
        Assert.Equal(new[] { true, true, false, false, false, false }, s.PcbTempConsidered);
        Assert.Equal((short)2200, s.EnvTemperature0);
        Assert.Equal((short)4500, s.MaxPcbTemperature);
    }

    [Fact]
    public async Task ManufacturerInfoAndUuidExchangeFillsDeviceInfo()
    {
        await using var bus = LoopbackBus.Start();
        await using var app = await CanServices.ConnectAsync(bus);
        var info = app.GetRequiredService<CanDeviceInfoStore>();

        // On connect the program asks for manufacturer info on 0x713 without being prompted. The
        // test waits for that request before answering on 0x711.
        Assert.Equal("CAN 713 0500000000000000", await bus.ExpectAsync("CAN 713"));
        bus.Send(0x711, 0x00, 1, 2, 3, (byte)'B', (byte)'M', (byte)'S', 0); // FW 1.2, id "BMS"
        // Next is the UUID request on 0x705, answered by three 0x706 frames whose first byte is
        // the frame index.
        Assert.Equal("CAN 705 0100000000000000", await bus.ExpectAsync("CAN 705"));
        bus.Send(0x706, 0x00, 0x00, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15);
        bus.Send(0x706, 0x01, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C);
        // UUID bytes 0x10 to 0x1F span the three frames, 6 + 7 + 3 = 16. Frame 0's byte after the
        // index is not part of the UUID.
        bus.Send(0x706, 0x02, 0x1D, 0x1E, 0x1F, 0, 0, 0, 0);

        await CanServices.Until(() => info.DeviceUuid != "");
        Assert.Equal("1.2", info.FirmwareVersion);
        // Rendered in byte order as lowercase hex in 8-4-4-4-12 groups.
        Assert.Equal("10111213-1415-1617-1819-1a1b1c1d1e1f", info.DeviceUuid);
    }

    [Fact]
    public async Task BmsStateRequestGoesOutAs0x210WithItsBits()
    {
        await using var bus = LoopbackBus.Start();
        await using var app = await CanServices.ConnectAsync(bus);

        // Byte 0 traces as 2 | 0x08 | 0x10 = 0x1A, and the 20 mV threshold becomes 0x14 in byte 2.
        var sent = await app.GetRequiredService<ICanCommandService>().SendBmsStateRequestAsync(new BmsStateRequest(
            BmsMode.Charge, ActivateBalancing: true, SetBalancingThresholdMv: 20, PrechargeType.External,
            ResetPersistentFlags: false, ChargerConnected: true, DisableInsulationMonitoring: false));

        Assert.True(sent);
        // Byte 0: mode 2 in bits 1-0, precharge bit 3, charger bit 4; byte 1 bit 0 balancing; byte 2 threshold.
        Assert.Equal("CAN 210 1A01140000000000", await bus.ExpectAsync("CAN 210"));
    }

    [Fact]
    public async Task PbsFramesFillThePbsStoreAndIgnitionSends18F1FE00()
    {
        await using var bus = LoopbackBus.Start();
        await using var app = await CanServices.ConnectAsync(bus);
        // Enabled is set first so the PBS frames get decoded.
        app.GetRequiredService<PbsTelemetryService>().Enabled = true;
        var store = app.GetRequiredService<PbsStateStore>();

        // Node 5 is the id's low byte. 0x0D48 = 3400 with 7, 0x0CE4 = 3300 with 2, then 0x0064 =
        // 100, matching the summary asserted below.
        bus.Send(0x18F20005, 0x0D, 0x48, 7, 0x0C, 0xE4, 2, 0x00, 0x64); // node 5 cell-voltage summary
        await CanServices.Until(() => store.GetSnapshot().Packs.Count == 1);
        var pack = store.GetSnapshot().Packs[0];
        Assert.Equal(5, pack.NodeId);
        Assert.Equal(new PbsCellVoltageSummary(3400, 7, 3300, 2, 100), pack.CellVoltageSummary!.Value.Value);

        var ignition = app.GetRequiredService<PbsIgnitionService>();
        ignition.Mode = PbsIgnitionMode.Discharge;
        // SendOnce returns whether the frame went out. Discharge shows as data byte 0 = 01 on the
        // fixed id 0x18F1FE00.
        Assert.True(ignition.SendOnce());
        Assert.Equal("CAN 18F1FE00 0100000000000000", await bus.ExpectAsync("CAN 18F1FE00"));
    }

    [Fact]
    public async Task FirmwareUpgradeSendsTriggerAndDataAndEndsOnTheDeviceStatus()
    {
        await using var bus = LoopbackBus.Start();
        await using var app = await CanServices.ConnectAsync(bus);
        var upgrade = app.GetRequiredService<IFirmwareUpgradeService>();
        var outcomes = new List<FwUpgradeOutcome>();
        upgrade.UpgradeProgressChanged += p => outcomes.Add(p.Outcome);
        var file = Path.GetTempFileName();
        // 10 bytes at 4 per packet give 3 packets. The last packet is padded with 0xFF, as the
        // third data line shows.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }); // 3 packets of 4 bytes

        var run = Task.Run(() => upgrade.StartUpgradeAsync(file));
        // Byte 5 of the trigger holds the packet count, 3.
        Assert.Equal("CAN 700 0101000000030000", await bus.ExpectAsync("CAN 700"));
        bus.Send(0x702, Status(0, FwStatusCode.Triggered));
        // Each data line is a 4-byte little-endian sequence number followed by 4 image bytes.
        Assert.Equal("CAN 701 0000000001020304", await bus.ExpectAsync("CAN 701"));
        Assert.Equal("CAN 701 0100000005060708", await bus.ExpectAsync("CAN 701"));
        Assert.Equal("CAN 701 02000000090AFFFF", await bus.ExpectAsync("CAN 701"));
        // Sequence 2 is the last packet.
        bus.Send(0x702, Status(2, FwStatusCode.Verifying));
        // Complete is resent every 50 ms until the reset line appears or the run ends, so one
        // status arriving too early cannot stall the test.
        while (!run.IsCompleted && !bus.Received.Contains("CAN 700 0301000000000000"))
        {
            bus.Send(0x702, Status(2, FwStatusCode.Complete));
            await Task.Delay(50);
        }

        Assert.True(await run.WaitAsync(TimeSpan.FromSeconds(3)));
        Assert.Contains("CAN 700 0301000000000000", bus.Received); // reset to application
        Assert.Equal(FwUpgradeOutcome.Complete, outcomes[^1]);
        File.Delete(file);
    }

    [Fact]
    public async Task DebugMuxFillsDebugStateStore()
    {
        await using var bus = LoopbackBus.Start();
        await using var app = await CanServices.ConnectAsync(bus);
        var store = app.GetRequiredService<DebugStateStore>();

        bus.Send(0x6A1, 0, 2, 3, 1, 1, 2, 1, 4);                 // mux 0: pack 2, 3 tasks, …
        // Mux 18: byte 1 is the contactor state, bytes 2-3 are 0x1234 little-endian, and bytes 4-5
        // and 6-7 are 5 and 6 in the same order.
        bus.Send(0x6A1, 18, 1, 0x34, 0x12, 5, 0, 6, 0);          // mux 18: contactor, XBB, charger, discharge

        // Waits on the mux 18 value because that frame is sent last.
        await CanServices.Until(() => store.GetSnapshot().XbbReqCnt != 0);
        var s = store.GetSnapshot();
        Assert.Equal(2, s.PackNum);
        Assert.Equal(3, s.NoTasks);
        Assert.Equal(1, s.ContactorState);
        Assert.Equal(0x1234, s.XbbReqCnt);
        Assert.Equal(5, s.ChargerTrigCnt);
        Assert.Equal(6, s.DischargeTrigCnt);
    }

    /// <summary>f_CellVoltages mux 0: 13-bit voltages at Motorola start bits 11, 30, 33, 52, considered flags bits 12-15.</summary>
    internal static byte[] CellVoltages(params int[] mv)
    {
        // Builds the mux 0 payload for four cells. The mux byte 0 is left as the array's default
        // zero.
        var data = new byte[8];
        // 0xF0 sets bits 12-15, the four considered flags.
        data[1] = 0xF0;
        int[] starts = { 11, 30, 33, 52 };
        for (int c = 0; c < 4; c++)
        {
            int bit = starts[c];
            // Writes the 13 bits of each voltage from most significant down, moving through the
            // Motorola bit order.
            for (int i = 12; i >= 0; i--)
            {
                if (((mv[c] >> i) & 1) != 0) data[bit / 8] |= (byte)(1 << (bit % 8));
                // Steps down within a byte. From bit 0 of a byte it jumps to bit 7 of the next
                // byte, that is bit + 15. Cell 1 from bit 11 fills 11..8, then 23..16, then 31: 4
                // + 8 + 1 = 13 bits.
                bit = bit % 8 == 0 ? bit + 15 : bit - 1;
            }
        }
        return data;
    }

    /// <summary>0x702 status frame: sequence (LE), status, progress, error code, verify result.</summary>
    internal static byte[] Status(uint seq, FwStatusCode status, FwErrorCode error = FwErrorCode.None) =>
        new[] { (byte)seq, (byte)(seq >> 8), (byte)(seq >> 16), (byte)(seq >> 24), (byte)status, (byte)0, (byte)error, (byte)FwVerifyResult.Pass };
}
