using System;
using System.Collections.Generic;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Balancing status bitmap (0x4034).
/// Local telemetry helper — telemetry-only DID.
/// </summary>
public sealed class UdsBalancingStatus
{
    public bool GlobalEnabled { get; init; }
    public byte[] Bitmap { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Defaults are empty so a missing status yields no bitmap and no active cells instead of null.
    /// </summary>
    public List<int> ActiveCells { get; init; } = new();
}
