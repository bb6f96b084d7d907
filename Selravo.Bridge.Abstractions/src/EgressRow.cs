namespace Selravo.Bridge.Abstractions;

/// <summary>
/// One decoded egress row: the instance it belongs to (type-based streams only), its source
/// watermark and anchor time (UTC, when carried), and one cell per column of its row set.
/// </summary>
public sealed record EgressRow(
    string? InstanceUri,
    DateTime? Watermark,
    DateTime? Anchor,
    IReadOnlyList<EgressCell> Cells)
{
    /// <summary>Finds the cell of a property; false when the row carries no such column.</summary>
    public bool TryGetCell(string propertyUri, out EgressCell cell)
    {
        foreach (var c in Cells)
        {
            if (string.Equals(c.PropertyUri, propertyUri, StringComparison.Ordinal))
            {
                cell = c;
                return true;
            }
        }
        cell = default;
        return false;
    }
}
