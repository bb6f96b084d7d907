/*
 * Flattens compound values into column-oriented row sets for hub messages. Project and
 * ProjectMulti both feed ProjectCore. ProjectMulti concatenates every instance's rows and builds a
 * parallel array holding one instance URI per row. ProjectCore walks the descriptor's leaves,
 * naming each column as the property URI plus the dotted leaf path, and builds a date-time column
 * for the time-axis leaf and value columns for the rest. ProjectInstanceAligned builds columns
 * from per-group values over a shared anchor list, which also serves as the timestamps.
 */
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

internal static class RangeRowSetBuilder
{
    public static ValueRowSetDto Project(
        string propertyUri,
        IReadOnlyList<CompoundValue> rows,
        CompoundTypeDescriptor descriptor,
        string timeAxisField,
        long emitTicks)
    {
        ArgumentNullException.ThrowIfNull(propertyUri);
        ArgumentNullException.ThrowIfNull(rows);

        return ProjectCore(propertyUri, rows, null, descriptor, timeAxisField, emitTicks);
    }

    public static ValueRowSetDto ProjectMulti(
        string propertyUri,
        IReadOnlyList<(string InstanceUri, IReadOnlyList<CompoundValue> Rows)> perInstance,
        CompoundTypeDescriptor descriptor,
        string timeAxisField,
        long emitTicks)
    {
        ArgumentNullException.ThrowIfNull(propertyUri);
        ArgumentNullException.ThrowIfNull(perInstance);

        // Totals the rows first so the list and the URI array are sized exactly. For example,
        // instance a with 3 rows and b with 2 gives total 5 and URIs a,a,a,b,b, aligned index by
        // index with the flattened rows.
        int total = 0;
        for (int i = 0; i < perInstance.Count; i++)
        {
            total += perInstance[i].Rows.Count;
        }

        var flatRows = new List<CompoundValue>(total);
        var flatUris = new string[total];
        int next = 0;

        foreach (var (instanceUri, rows) in perInstance)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                flatRows.Add(rows[i]);
                flatUris[next++] = instanceUri;
            }
        }

        return ProjectCore(propertyUri, flatRows, flatUris, descriptor, timeAxisField, emitTicks);
    }

    internal static ValueRowSetDto ProjectInstanceAligned(
        IReadOnlyList<InstanceColumnGroup> groups,
        IReadOnlyList<long> anchors,
        string[] instanceUris,
        long emitTicks)
    {
        // The row count comes from the anchors, so each group's Values needs at least n entries or
        // the indexing below throws.
        int n = anchors.Count;
        var columns = new List<Column>();

        foreach (var group in groups)
        {
            // A group with no descriptor is treated as primitive: its values are copied as they
            // are into one column keyed by KeyUri.
            if (group.Descriptor is null)
            {
                var cells = new object[n];
                for (int r = 0; r < n; r++)
                {
                    cells[r] = group.Values[r];
                }

                columns.Add(RowSetWriter.MultiRowFromValues(group.KeyUri, cells, group.TypeUri));
                continue;
            }

            foreach (var (leafPath, field) in group.Descriptor.EnumerateLeaves())
            {
                // Key "k" with leaf path [pos, x] becomes "k.pos.x".
                var keyUri = group.KeyUri + "." + string.Join('.', leafPath);
                var cells = new object[n];
                for (int r = 0; r < n; r++)
                {
                    // A value that is not compound yields a null cell instead of an exception,
                    // unlike the shape check in ProjectCore.
                    cells[r] = group.Values[r] is CompoundValue compound ? ReadLeaf(compound, leafPath) : null;
                }

                columns.Add(RowSetWriter.MultiRowFromValues(keyUri, cells, field.TypeUri));
            }
        }

        // The array is reused when anchors is already a long[]. The same array is passed as both
        // source and emitted timestamps.
        var sourceTimestamps = anchors as long[] ?? anchors.ToArray();

        return new ValueRowSetDto(
            instanceUris,
            new CompoundRowSet(n, columns.ToArray()),
            sourceTimestamps,
            emitTicks,
            sourceTimestamps);
    }

    private static ValueRowSetDto ProjectCore(
        string propertyUri,
        IReadOnlyList<CompoundValue> rows,
        string[] instanceUris,
        CompoundTypeDescriptor descriptor,
        string timeAxisField,
        long emitTicks)
    {
        int n = rows.Count;
        // An explicit descriptor wins; otherwise the first row's schema is used. With no rows and
        // no descriptor, the result has zero columns and null timestamps.
        var resolvedDescriptor = descriptor ?? (n > 0 ? rows[0].Schema : null);

        if (resolvedDescriptor is null)
        {
            return new ValueRowSetDto(
                instanceUris,
                new CompoundRowSet(n, []),
                null,
                emitTicks,
                null);
        }

        var columns = new List<Column>(resolvedDescriptor.Fields.Length);

        foreach (var (leafPath, field) in resolvedDescriptor.EnumerateLeaves())
        {
            var path = string.Join('.', leafPath);
            var columnName = propertyUri + "." + path;

            // The time-axis leaf is found by comparing its dotted path string, so timeAxisField
            // must be given in the same dotted form.
            if (path == timeAxisField)
            {
                columns.Add(AxisColumn(columnName, rows, timeAxisField));
                continue;
            }

            var cells = new object[n];
            for (int r = 0; r < n; r++)
            {
                var leaf = ReadLeaf(rows[r], leafPath);
                // A leaf that resolves to a compound means the row's shape disagrees with the
                // descriptor, and the whole projection fails.
                if (leaf is CompoundValue)
                {
                    throw LeafShapeMismatch(propertyUri, path);
                }

                cells[r] = leaf;
            }

            columns.Add(RowSetWriter.MultiRowFromValues(columnName, cells, field.TypeUri));
        }

        long[] sourceTimestamps = null;
        long[] emittedTimestamps = null;
        // A row without a readable axis timestamp falls back to emitTicks. With emitTicks 1000,
        // such a row gets 1000 here, while its cell in the axis column is null.
        if (timeAxisField is not null)
        {
            var axisTicks = new long[n];
            for (int r = 0; r < n; r++)
            {
                axisTicks[r] = RangeRetrievalResult.TryGetTimestampTicks(rows[r], timeAxisField, out var t)
                    ? t
                    : emitTicks;
            }

            sourceTimestamps = axisTicks;
            emittedTimestamps = axisTicks;
        }

        return new ValueRowSetDto(
            instanceUris,
            new CompoundRowSet(n, columns.ToArray()),
            sourceTimestamps,
            emitTicks,
            emittedTimestamps);
    }

    private static DateTimeColumn AxisColumn(
        string name,
        IReadOnlyList<CompoundValue> rows,
        string timeAxisField)
    {
        int n = rows.Count;
        var axisTicks = new long[n];
        // Allocated only when a row first lacks a timestamp, so the array stays null when every
        // row has one. Null slots keep tick 0.
        bool[] nulls = null;
        for (int r = 0; r < n; r++)
        {
            if (RangeRetrievalResult.TryGetTimestampTicks(rows[r], timeAxisField, out var t))
            {
                axisTicks[r] = t;
            }
            else
            {
                nulls ??= new bool[n];
                nulls[r] = true;
            }
        }

        return new DateTimeColumn(name, nulls, axisTicks);
    }

    /// <summary>
    /// Descends one field per path segment and returns null as soon as an intermediate value is not
    /// compound. An empty path returns the root itself.
    /// </summary>
    private static object ReadLeaf(CompoundValue root, IReadOnlyList<string> path)
    {
        object current = root;
        for (int i = 0; i < path.Count; i++)
        {
            if (current is not CompoundValue compound)
            {
                return null;
            }

            current = compound.GetField(path[i]);
        }

        return current;
    }

    private static HubException LeafShapeMismatch(string propertyUri, string leafPath)
    {
        return new HubException(
            $"Range projection of '{propertyUri}' leaf '{leafPath}' resolved to a compound value, " +
            "but the type declares it as a primitive leaf; the connector emitted a shape that does not match the compound type.");
    }

    internal readonly record struct InstanceColumnGroup(
        string KeyUri,
        CompoundTypeDescriptor Descriptor,
        string TypeUri,
        IReadOnlyList<object> Values);
}
