/*
 * Keeps forward edge ids in CSR row order with a reverse map from edge id to row; SetForward
 * replaces both, so lookups reflect its latest call.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Edge index container: CSR (Compressed Sparse Row) adjacency + edgeId → CSR row map.
/// </summary>
public sealed class CsrEdgeIndex
{
    private int[] _forwardEdgeIds = Array.Empty<int>();
    private readonly Dictionary<int, int> _forwardEdgeIdToRow = new();

    /// <summary>
    /// Only the first rowCount ids are mapped; a repeated edge id keeps its last row.
    /// </summary>
    public void SetForward(int rowCount, int[] edgeIds)
    {
        _forwardEdgeIds = edgeIds;
        _forwardEdgeIdToRow.Clear();
        for (int i = 0; i < rowCount; i++)
            _forwardEdgeIdToRow[edgeIds[i]] = i;
    }

    public int GetForwardEdgeId(int csrRow) => _forwardEdgeIds[csrRow];

    public bool TryGetForwardCsrRow(int edgeId, out int csrRow) =>
        _forwardEdgeIdToRow.TryGetValue(edgeId, out csrRow);

    /// <summary>
    /// Spans the whole array, which may hold more than rowCount entries.
    /// </summary>
    public ReadOnlySpan<int> ForwardEdgeIds => _forwardEdgeIds;
}
