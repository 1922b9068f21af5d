using BMS.Desktop.Core.Can.State;
using BMS.Desktop.Core.Parsing.Models;

namespace BMS.Desktop.Core.Can;

/// <summary>Raw CAN telemetry: decoded dashboard snapshots and debug frames.</summary>
public interface ICanTelemetryService
{
    event Action<DashboardSnapshotResponse>? OnDashboardUpdated;
    event Action<DebugStateSnapshot>? OnDebugUpdated;

    bool IsConnected { get; }

    Task StartAsync();
    Task StopAsync();
    void Pause();
    void Resume();
}
