using BMS.Desktop.Core.Can.Pbs.Models;

namespace BMS.Desktop.Core.Can.Pbs.State;

/// <summary>
/// Frozen view of everything rendered by the PBS dashboard. Swapped wholesale per
/// refresh so the UI never sees a half-applied frame.
/// </summary>
public sealed record PbsSystemSnapshot(
    DateTimeOffset TakenAt,
    PbsAggregateSnapshot? Aggregate,
    IReadOnlyList<PbsPackSnapshot> Packs,
    IReadOnlyDictionary<ulong, DateTimeOffset> UnaddressedPacks,
    long FramesProcessed,
    long UnknownFrames,
    long MalformedFrames);
