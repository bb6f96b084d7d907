using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.DataStore;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// Applies a <c>fact.sources[...].transforms</c> dictionary to a fetched
/// <see cref="CompoundRowSet"/>. Each entry maps a source-column name to a .NET regex
/// pattern; rows whose column value does not match the pattern are dropped, and the
/// pattern's named-capture groups become synthetic columns of kind <c>String</c>
/// (<see cref="StringColumn"/>) merged alongside the projected source columns.
/// </summary>
internal static class TransformsEngine
{
    /// <summary>
    /// Applies the transforms dictionary to <paramref name="rows"/> and returns a new
    /// <see cref="CompoundRowSet"/> whose row count may be smaller than the input (non-matching
    /// rows are dropped). When <paramref name="transforms"/> is empty the input rows are
    /// returned unchanged.
    /// </summary>
    /// <param name="rows">The fetched source rowset.</param>
    /// <param name="transforms">Compiled transforms: source-column name → compiled regex.</param>
    /// <param name="sourceName">
    /// The <c>fact.sources[...]</c> key. Used only for diagnostics
    /// (<c>transforms.{Source}.{Column} dropped N of M rows</c>).
    /// </param>
    /// <param name="log">Logger sink for the drop-count diagnostic.</param>
    /// <returns>
    /// A new rowset whose columns are the source columns + one <see cref="StringColumn"/> per
    /// named capture group across all transforms.
    /// </returns>
    public static CompoundRowSet Apply(
        CompoundRowSet rows,
        IReadOnlyDictionary<string, Regex> transforms,
        string sourceName,
        ILogger log)
    {
        // An empty rowset or empty transforms dictionary returns the same instance, so callers may
        // see reference equality with the input.
        if (rows.RowCount == 0 || transforms.Count == 0)
            return rows;

        // Pass 1 — for each transform, find the source column by name (case-sensitive per
        // ADR-039 §6.6.1: the regex authors the shape and the column reference verbatim) and
        // record (a) the kept-row bitmap and (b) the per-row MatchCaptures for every kept row.
        // Pass 1 computes both across the full set of transforms so the kept-row bitmap is the
        // intersection — a row survives iff every transform's regex matches it. Match captures
        // are stored per (transform, original row index) so pass 2 can fan them out to the
        // compacted output without re-running the regex.
        var keepBits = new bool[rows.RowCount];
        // Rows start as kept; each transform can only clear bits, so the final bitmap is the
        // intersection of all regex matches.
        Array.Fill(keepBits, true);
        var matchesByTransform = new List<(string ColumnName, List<(int OriginalRow, Match Match)> Matches)>(transforms.Count);

        foreach (var (columnName, regex) in transforms)
        {
            var column = FindColumn(rows.Columns, columnName);
            if (column is null)
            {
                // Validator (I-B11) should have caught a missing transform column at config-load
                // time. Defence-in-depth: surface a programmer error rather than silently passing
                // through every row.
                throw new InvalidOperationException(
                    $"Transform target column '{columnName}' not present in rowset. " +
                    "This is a programmer error — semantic validation (I-B11) should have rejected " +
                    "this configuration.");
            }

            var beforeCount = CountTrue(keepBits);
            var matches = new List<(int OriginalRow, Match Match)>(beforeCount);
            var dropped = 0;

            for (var i = 0; i < rows.RowCount; i++)
            {
                // A row dropped by an earlier transform is never matched again, so later drop
                // counts are relative to the survivors, not the full rowset.
                if (!keepBits[i]) continue;
                // A null cell is matched as an empty string, so a pattern that accepts empty text
                // keeps rows with null values.
                var cellText = CompoundRowSetHelpers.ReadCellAsString(column, i) ?? string.Empty;
                var m = regex.Match(cellText);
                if (m.Success)
                {
                    matches.Add((i, m));
                }
                else
                {
                    keepBits[i] = false;
                    dropped++;
                }
            }

            // The logged total is the surviving count before this transform, e.g. 100 rows, 40
            // already dropped, 15 mismatches gives "15 of 60".
            if (dropped > 0)
            {
                log.LogInformation(
                    "transforms.{Source}.{Column} dropped {Dropped} of {Total} rows on regex mismatch",
                    sourceName, columnName, dropped, beforeCount);
            }

            matchesByTransform.Add((columnName, matches));
        }

        // Pass 2 — compact the kept rows into a new CompoundRowSet. Build the projected base
        // columns first (one new column per source column, indices filtered to kept rows), then
        // append one StringColumn per named capture group across all transforms. Insertion order:
        // source columns first, then transform-derived columns in declaration order of
        // the transforms dictionary, then capture-group order within each regex.
        var keptCount = CountTrue(keepBits);
        var keptIndices = new int[keptCount];
        // Maps original row index to output position; with kept rows 0, 2 and 5 it holds 0→0, 2→1,
        // 5→2.
        var compactIndexByOriginal = new Dictionary<int, int>(keptCount);
        {
            var w = 0;
            for (var i = 0; i < rows.RowCount; i++)
            {
                if (keepBits[i])
                {
                    keptIndices[w] = i;
                    compactIndexByOriginal[i] = w;
                    w++;
                }
            }
        }

        var projected = new List<Column>(rows.Columns.Length + transforms.Count);
        foreach (var column in rows.Columns)
            projected.Add(CompoundRowSetHelpers.ProjectColumn(column, keptIndices));

        foreach (var (columnName, matches) in matchesByTransform)
        {
            var regex = transforms[columnName];

            // Build a lookup from ORIGINAL row index → Match so the capture-group fan-out below is
            // O(1) per (row, group) instead of O(rows) per (group). Only rows that survived every
            // transform are kept in this map.
            var matchByOriginal = new Dictionary<int, Match>(matches.Count);
            foreach (var (origIdx, m) in matches)
            {
                // Matches recorded by earlier transforms may belong to rows a later transform
                // dropped; those are excluded here.
                if (compactIndexByOriginal.ContainsKey(origIdx))
                    matchByOriginal[origIdx] = m;
            }

            // Insertion order is named-group enumeration order from the compiled regex.
            foreach (var groupName in RegexCaptures.EnumerateNamed(regex))
            {
                var groupValues = new string[keptCount];
                bool[]? groupIsNull = null;

                for (var i = 0; i < rows.RowCount; i++)
                {
                    if (!keepBits[i]) continue;
                    var compactIdx = compactIndexByOriginal[i];
                    // Every kept row has a match from every transform, so this lookup cannot miss
                    // for a row whose keep bit is still set.
                    var m = matchByOriginal[i];
                    var group = m.Groups[groupName];

                    // ADR-039 §6.6.4: a named group that didn't participate in the match
                    // (optional group absent) materialises as a null cell, not an empty string.
                    if (!group.Success)
                    {
                        // The null mask is allocated only when some group fails to participate, so
                        // it stays null when every row captured a value.
                        groupIsNull ??= new bool[keptCount];
                        groupIsNull[compactIdx] = true;
                        // Null cells still hold an empty string so the values array has no null
                        // entries alongside the mask.
                        groupValues[compactIdx] = string.Empty;
                    }
                    else
                    {
                        groupValues[compactIdx] = group.Value;
                    }
                }

                // Each named group becomes its own column, so two transforms sharing a group name
                // add two columns with the same name.
                projected.Add(new StringColumn(groupName, groupIsNull, groupValues));
            }
        }

        return new CompoundRowSet(keptCount, projected.ToArray());
    }

    private static Column? FindColumn(Column[] columns, string name)
    {
        foreach (var c in columns)
            if (string.Equals(CompoundRowSetHelpers.GetColumnName(c), name, StringComparison.Ordinal))
                return c;
        return null;
    }

    private static int CountTrue(bool[] bits)
    {
        var n = 0;
        foreach (var b in bits) if (b) n++;
        return n;
    }
}
