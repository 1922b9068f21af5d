/*
 * Carries a decoded PBS frame's kind with the node and slave ids it addresses, where known.
 */
namespace BMS.Desktop.Core.Can.Pbs;

public readonly record struct PbsFrameInfo(
    PbsFrameKind Kind,
    byte? NodeId,
    byte? SlaveId)
{
    /// <summary>
    /// Relies on every aggregate kind being declared at or after AggregateSystemStatus in the enum.
    /// </summary>
    public bool IsAggregate => Kind >= PbsFrameKind.AggregateSystemStatus;

    public static readonly PbsFrameInfo Unknown = new(PbsFrameKind.Unknown, null, null);
}
