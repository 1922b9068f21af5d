using System.Collections.Generic;

namespace BMS.Desktop.Core.Services;

/// <summary>
/// Walks the committed NOR history sectors of the BMS ring of 2048 file indices: from the newest,
/// WI - 1, back to the oldest, RI. WI == RI means no committed sector.
/// </summary>
public class HistoryIndexIterator
{
    public const int RingSize = 2048;

    private readonly ushort _wi;
    private readonly ushort _ri;

    public HistoryIndexIterator(ushort wi, ushort ri)
    {
        _wi = wi;
        _ri = ri;
    }

    public int GetTotalCount() => ((_wi - _ri) % RingSize + RingSize) % RingSize;

    public IEnumerable<ushort> GetIndices()
    {
        var index = _wi;
        for (var i = 0; i < GetTotalCount(); i++)
        {
            index = (ushort)((index - 1 + RingSize) % RingSize);
            yield return index;
        }
    }
}
