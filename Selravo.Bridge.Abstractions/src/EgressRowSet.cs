namespace Selravo.Bridge.Abstractions;

/// <summary>The decoded rows of one read, all sharing the same columns.</summary>
public sealed record EgressRowSet(IReadOnlyList<EgressColumn> Columns, IReadOnlyList<EgressRow> Rows)
{
    public int RowCount => Rows.Count;
}
