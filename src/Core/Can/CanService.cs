namespace BMS.Desktop.Core.Can;

/// <summary>
/// The CAN connection as registered by the application. The work itself is done by
/// CanReceiver, CanTelemetryService, CanCommandService and FirmwareUpgradeService.
/// </summary>
public sealed class CanService : ICanService
{
}
