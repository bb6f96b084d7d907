/*
 * Stores directed, typed edges that each take effect at a ValidFrom time, and answers which edge
 * of a type leaves a source entity at a given time or over a time window. All edges are collected
 * with Add, then Build sorts them and records each source's span. The three queries scan only that
 * span and throw until Build has run.
 */
namespace Selravo.Atlas.Shared.Model;

public readonly struct TemporalEdge
{
    public int SourceId { get; init; }
    public int TargetId { get; init; }
    public int TypeId { get; init; }
    public long ValidFrom { get; init; }
    public long TxTime { get; init; }
}

public class TemporalEdgeStore
{
    private readonly List<TemporalEdge> _edges = new();
    /// <summary>
    /// After Build, entries i and i+1 bound the edges of source i; this stays null until then.
    /// </summary>
    private int[]? _entityOffsets;
    private int _entityCount;

    public void Add(TemporalEdge edge)
    {
        _edges.Add(edge);
    }

    /// <summary>
    /// Sorting by SourceId and then ValidFrom puts each source's edges together in time order,
    /// which lets the queries stop early. Edges added after Build lie outside every span.
    /// </summary>
    public void Build(int entityCount)
    {
        _entityCount = entityCount;
        _edges.Sort((a, b) =>
        {
            int cmp = a.SourceId.CompareTo(b.SourceId);
            return cmp != 0 ? cmp : a.ValidFrom.CompareTo(b.ValidFrom);
        });

        // The extra last slot lets every source i read its span as offsets[i] to offsets[i+1].
        _entityOffsets = new int[entityCount + 1];
        int pos = 0;
        for (int i = 0; i < entityCount; i++)
        {
            _entityOffsets[i] = pos;
            while (pos < _edges.Count && _edges[pos].SourceId == i) pos++;
        }
        _entityOffsets[entityCount] = pos;
    }

    public TemporalEdge? GetActive(int sourceId, int typeId, long atTimestampMs)
    {
        if (_entityOffsets == null) throw new InvalidOperationException("Call Build() before querying.");
        if (sourceId >= _entityCount) return null;

        int start = _entityOffsets[sourceId];
        int end = _entityOffsets[sourceId + 1];

        TemporalEdge? best = null;
        for (int i = start; i < end; i++)
        {
            var e = _edges[i];
            if (e.TypeId != typeId) continue;
            // The last edge of the type not starting after the timestamp is the one in effect: for
            // starts 100, 200 and 300 queried at 250, the 200 edge is returned.
            if (e.ValidFrom > atTimestampMs) break;
            best = e;
        }
        return best;
    }

    /// <summary>
    /// Yields edges of the type starting in [from, to) in time order, then the latest edge starting
    /// before from, which is still in effect at from: starts 100, 200, 300 over 150..300 yield 200,
    /// then 100.
    /// </summary>
    public IEnumerable<TemporalEdge> GetRange(int sourceId, int typeId, long from, long to)
    {
        if (_entityOffsets == null) throw new InvalidOperationException("Call Build() before querying.");
        if (sourceId >= _entityCount) yield break;

        int start = _entityOffsets[sourceId];
        int end = _entityOffsets[sourceId + 1];

        TemporalEdge? preRange = null;
        for (int i = start; i < end; i++)
        {
            var e = _edges[i];
            if (e.TypeId != typeId) continue;
            if (e.ValidFrom >= to) break;

            if (e.ValidFrom < from)
                preRange = e;
            else
                yield return e;
        }
        if (preRange is not null)
            yield return preRange.Value;
    }

    public IEnumerable<TemporalEdge> GetAll(int sourceId, int typeId)
    {
        if (_entityOffsets == null) throw new InvalidOperationException("Call Build() before querying.");
        if (sourceId >= _entityCount) yield break;

        int start = _entityOffsets[sourceId];
        int end = _entityOffsets[sourceId + 1];

        for (int i = start; i < end; i++)
            if (_edges[i].TypeId == typeId)
                yield return _edges[i];
    }

    public int EdgeCount => _edges.Count;
}
