namespace BMS.Desktop.Core.Can.Services;

/// <summary>Uploads CAN telemetry to the cloud while a CAN connection is open.</summary>
public interface ICanCloudUploadService
{
    Task StartAsync();
    Task StopAsync();
}
