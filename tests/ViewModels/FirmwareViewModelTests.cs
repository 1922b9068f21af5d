using BMS.Desktop.Core.Connection;
using BMS.Desktop.Tests.Uart;
using BMS.Desktop.UI;
using BMS.Desktop.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BMS.Desktop.Tests.Uart.ScriptedSerialService;
using static BMS.Desktop.Tests.ViewModels.AppViewModels;

namespace BMS.Desktop.Tests.ViewModels;

/// <summary>The Firmware tab flashing a file over UART, as MainViewModel sets it up.</summary>
public sealed class FirmwareViewModelTests : IDisposable
{
    private readonly ScriptedSerialService _bms = new();
    private readonly ServiceProvider _services;
    private readonly FirmwareViewModel _firmware;
    private readonly string _file = Path.GetTempFileName();

    public FirmwareViewModelTests()
    {
        File.WriteAllBytes(_file, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
        foreach (byte command in new byte[] { 0x11, 0x12, 0x13, 0x15 })
            _bms.On(command, StatusFrame(command, 0));
        _services = AppViewModels.Build(_bms);
        _firmware = _services.GetRequiredService<FirmwareViewModel>();
        _firmware.SetConnectionType(ConnectionType.Uart);
        _firmware.OnConnectionStateChanged(AppConnectionState.Connected(BmsConnectionTransport.Uart));
        _firmware.SelectedFilePath = _file;
    }

    public void Dispose()
    {
        _services.Dispose();
        File.Delete(_file);
    }

    private byte[] SentCommands() { lock (_bms.Sent) return _bms.Sent.Select(f => f[1]).ToArray(); }

    [Fact]
    public async Task Flash_sends_the_file_over_uart_to_completion()
    {
        Assert.True(_firmware.FlashFirmwareCommand.CanExecute(null));

        _firmware.FlashFirmwareCommand.Execute(null);
        await Until(() => !_firmware.IsFlashing);

        Assert.Equal(new byte[] { 0x11, 0x12, 0x12, 0x12, 0x13, 0x15 }, SentCommands());
        Assert.Equal(100, _firmware.Progress);
        Assert.Equal("Firmware update complete - device rebooting", _firmware.StatusMessage);
    }

    [Fact]
    public async Task Abort_stops_the_flash_before_the_next_block()
    {
        _bms.On(0x12, _ => Array.Empty<byte[]>()); // the device answers block 0 only when the test says so

        _firmware.FlashFirmwareCommand.Execute(null);
        await Until(() => SentCommands().Contains((byte)0x12));
        Assert.True(_firmware.CanAbort);
        _firmware.AbortCommand.Execute(null);
        _bms.Receive(StatusFrame(0x12, 0));
        await Until(() => !_firmware.IsFlashing);

        Assert.Equal(new byte[] { 0x11, 0x12 }, SentCommands());
        Assert.Equal("Firmware update aborted", _firmware.StatusMessage);
    }
}
