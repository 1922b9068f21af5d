/*
 * Immutable record pairing two integer indices with an array of boolean flags.
 */
namespace BMS.Desktop.Core.Can.Models;

/// <summary>
/// Record equality compares Bits by array reference, not by content.
/// </summary>
public sealed record BalancingStatusChunk(int MuxIndex, int BaseIndex, bool[] Bits);
