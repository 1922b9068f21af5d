using System.Text;
using System.Text.Json;
using BMS.Desktop.Core.Connection;
using BMS.Desktop.Tests.Services;
using BMS.Desktop.Tests.Uart;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Services.LoopbackHttpServer;
using static BMS.Desktop.Tests.Uart.ScriptedSerialService;
using static BMS.Desktop.Tests.ViewModels.AppViewModels;

namespace BMS.Desktop.Tests.ViewModels;

/// <summary>The UUID-provisioning tool against a loopback internal API and a scripted board.</summary>
[Collection(HttpServerCollection.Name)]
public sealed class UuidProvisioningViewModelTests : IDisposable
{
    private const string Uuid = "10111213-1415-1617-1819-1A1B1C1D1E1F";

    private readonly ScriptedSerialService _bms = new();
    private readonly LoopbackHttpServer _server;
    private readonly ServiceProvider _services;
    // The board's production record (0x50 payload): pack, then UUID, endpoint, device id, key, each length-prefixed.
    private byte[] _stored = [1, 16, .. new byte[16], 0, 0, 0];

    public UuidProvisioningViewModelTests()
    {
        _server = new LoopbackHttpServer((request, _) => request switch
        {
            "GET /api/internal/product-types" => Json(200, """["BMS-LFP-16S"]"""),
            "POST /api/internal/uuids" => Json(200, $$"""{"uuid":"{{Uuid}}"}"""),
            "POST /api/internal/devices" => Json(200, """{"deviceId":"BMS-03-0042","endpoint":"mqtt://127.0.0.1","accessKey":"key"}"""),
            _ => Json(404, "{}")
        });
        _bms.On(0x51, _ => new[] { Frame(0x51, [_stored[0], 0, .. _stored[1..]]) });
        _bms.On(0x50, req => { _stored = PayloadOf(req); return new[] { StatusFrame(0x50, 0) }; });
        _bms.On(0x27, Frame(0x27, [1, .. Ascii16("SampleMfr"), .. Ascii16("Energy"),
            3, 1, 1, 2, 3, 0, .. Ascii16("Pack A"), .. Ascii16("PS-0001"), 0x00, 0x02]));
        _bms.On(0x31, StatusFrame(0x31, 0));
        _services = AppViewModels.Build(_bms, _server.BaseUrl);
    }

    public void Dispose()
    {
        _services.Dispose();
        _server.Dispose();
    }

    private static byte[] Ascii16(string text) => Encoding.ASCII.GetBytes(text.PadRight(16));

    [Fact]
    public async Task A_new_uuid_is_fetched_registered_and_written_to_the_board()
    {
        var vm = _services.GetRequiredService<UuidProvisioningViewModel>();
        vm.OnConnectionStateChanged(AppConnectionState.Connected(BmsConnectionTransport.Serial));
        await Until(() => vm.ProductTypes.Count == 1 && vm.FirmwareVersion == "1.2.3");
        Assert.False(vm.IsAlreadyRegistered);
        Assert.False(vm.RegisterCommand.CanExecute(null));

        vm.IsCoinCellInstalled = true;
        vm.SyncRtcCommand.Execute(null);
        await Until(() => vm.IsRtcSynced);
        vm.GetUuidCommand.Execute(null);
        await Until(() => vm.HasGeneratedUuid);
        vm.SelectedProductType = "BMS-LFP-16S";
        vm.LicenseTypeIndex = 2;
        vm.OrderId = "ORD-1";
        vm.CustomerName = "Acme";
        vm.RegisterCommand.Execute(null);
        await Until(() => vm.IsRegistrationComplete && vm.IsAlreadyRegistered);

        Assert.Equal(Uuid, vm.GeneratedUuid);
        var registration = JsonDocument.Parse(_server.Requests.Single(r => r.Request == "POST /api/internal/devices").Body).RootElement;
        Assert.Equal((Uuid, "BMS-LFP-16S", "3.1", "1.2.3", 2, "ORD-1", "Acme"),
            (registration.GetProperty("uuid").GetString(), registration.GetProperty("sku").GetString(),
             registration.GetProperty("hardwareRevision").GetString(), registration.GetProperty("firmwareVersion").GetString(),
             registration.GetProperty("licenseType").GetInt32(), registration.GetProperty("orderId").GetString(),
             registration.GetProperty("customerName").GetString()));
        Assert.Equal((Uuid, "BMS-03-0042"), (vm.ExistingUuid, vm.ExistingDeviceId));
        Assert.Contains("BMS-03-0042", vm.RegistrationResult);
        Assert.True(vm.ShowQrLabelCommand.CanExecute(null));

        vm.OnConnectionStateChanged(AppConnectionState.Disconnected);
        Assert.False(vm.HasGeneratedUuid); // the next board does not get this UUID
    }
}
