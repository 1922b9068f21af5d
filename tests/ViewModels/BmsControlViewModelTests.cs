/*
 * Drives BmsControlViewModel over raw CAN with the test acting as the bus. ConnectCanAsync starts
 * CAN telemetry, accepts the app's connection on a loopback bus, switches ConnectionContext to CAN
 * and reports a connected state to the view model. The tests then set its controls and read the
 * 0x210 frames that reach the bus.
 */
using BMS.Desktop.Core;
using BMS.Desktop.Core.Can;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Tests.Can;
using BMS.Desktop.Tests.Uart;
using BMS.Desktop.UI;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BMS.Desktop.Tests.ViewModels;

/// <summary>BMS Control over raw CAN, the test playing the bus on the PCAN stand-in's loopback port.</summary>
[Collection(PcanStandInCollection.Name)]
public sealed class BmsControlViewModelTests
{
    private static async Task<(ServiceProvider App, BmsControlViewModel Vm)> ConnectCanAsync(LoopbackBus bus)
    {
        var app = AppViewModels.Build(new ScriptedSerialService());
        await app.GetRequiredService<ICanTelemetryService>().StartAsync();
        await bus.AcceptAsync();
        app.GetRequiredService<ConnectionContext>().CurrentConnectionType = ConnectionType.Can;
        var vm = app.GetRequiredService<BmsControlViewModel>();
        // The connected state is handed to the view model directly.
        vm.OnConnectionStateChanged(AppConnectionState.Connected(BmsConnectionTransport.Can));
        return (app, vm);
    }

    [Fact]
    public async Task Check_boxes_go_out_as_the_0x210_state_request_once_until_they_change()
    {
        await using var bus = LoopbackBus.Start();
        var (app, vm) = await ConnectCanAsync(bus);
        await using var _ = app;

        vm.Mode = BmsMode.Charge;
        vm.ActivateBalancing = true;
        vm.BalancingThresholdInt = 20;
        vm.PrechargeType = PrechargeType.External;
        vm.ChargerConnected = true;
        vm.SendCommand.Execute(null);

        // The 20 mV threshold goes out as 0x14 in byte 2, after the mode and flag bytes.
        Assert.Equal("CAN 210 1A01140000000000", await bus.ExpectAsync("CAN 210"));
        Assert.Equal("Command sent", vm.StatusMessage);
        // An unchanged state cannot be sent again until a field changes.
        Assert.False(vm.SendCommand.CanExecute(null));
        vm.BalancingThresholdInt = 300; // saturates at 255 mV
        Assert.True(vm.SendCommand.CanExecute(null));
        vm.SendCommand.Execute(null);
        // 0xFF in byte 2 shows that the 300 mV setting was clamped to 255.
        Assert.Equal("CAN 210 1A01FF0000000000", await bus.ExpectAsync("CAN 210"));
    }

    [Fact]
    public async Task A_request_that_resets_persistent_flags_is_not_sent_without_a_window_to_confirm_it()
    {
        await using var bus = LoopbackBus.Start();
        var (app, vm) = await ConnectCanAsync(bus);
        await using var _ = app;

        vm.ResetPersistentFlags = true;
        vm.SendCommand.Execute(null);
        vm.ResetPersistentFlags = false;
        vm.SendCommand.Execute(null);

        // Only the second, harmless request reaches the bus.
        Assert.Equal("CAN 210 0000000000000000", await bus.ExpectAsync("CAN 210"));
        // No 0x210 frame with 0x04 as its first data byte was seen.
        Assert.DoesNotContain(bus.Received, l => l.StartsWith("CAN 210 04"));
    }
}
