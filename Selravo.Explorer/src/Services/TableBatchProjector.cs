using System.Diagnostics;
using Selravo.Core.Analytics.Abstractions.Data;
using Selravo.Core.Analytics.Normalization;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Services;

/// <summary>
/// Projects the gathered per-reference raw streams into a <see cref="TableRowBatch"/>
/// stream. The raw readings are transposed onto one shared timestamp axis, with one column per
/// ordered reference. Rows are collected into batches that are flushed when they reach the
/// requested row count or when the batch interval has elapsed.
/// </summary>
internal static class TableBatchProjector
{
    /// <summary>Rows per batch when the caller passes no preference.</summary>
    public const int DefaultBatchRows = 64;

    /// <summary>Longest a partially filled batch waits before it is flushed smaller.</summary>
    public const int DefaultMaxBatchIntervalMs = 33;

    public static IAsyncEnumerable<TableRowBatch> Project(
        IReadOnlyList<ItemReference> orderedReferences,
        IReadOnlyList<ItemReferenceRawStream> gathered,
        int batchRows,
        DateTime periodStart,
        CancellationToken ct) =>
        Project(orderedReferences, gathered, batchRows, periodStart,
            TimeSpan.FromMilliseconds(DefaultMaxBatchIntervalMs), ct);

    /// <summary>
    /// With batchRows of 1 or less every row is sent as its own batch; with 64 rows and 33 ms, a
    /// fast stream sends 64-row batches and a slow one sends whatever arrived within 33 ms.
    /// </summary>
    public static async IAsyncEnumerable<TableRowBatch> Project(
        IReadOnlyList<ItemReference> orderedReferences,
        IReadOnlyList<ItemReferenceRawStream> gathered,
        int batchRows,
        DateTime periodStart,
        TimeSpan maxBatchInterval,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // TryAdd keeps the first stream gathered for a reference, so later duplicates in gathered
        // are ignored.
        Dictionary<ItemReference, IAsyncEnumerable<TVQBase>> streams = new();
        foreach (ItemReferenceRawStream entry in gathered)
            streams.TryAdd(entry.Reference, entry.Points);

        // one source stream per distinct reference: a repeated reference maps its
        // column onto the existing source, so its raw stream is opened only once
        List<IAsyncEnumerable<IDataPoint>> sources = new(orderedReferences.Count);
        Dictionary<ItemReference, int> sourceIndex = new();
        int[] columnMap = new int[orderedReferences.Count];
        for (int column = 0; column < orderedReferences.Count; column++)
        {
            ItemReference reference = orderedReferences[column];
            if (sourceIndex.TryGetValue(reference, out int existing))
            {
                columnMap[column] = existing;
                continue;
            }

            // Every distinct ordered reference must have a gathered stream; a missing one fails
            // the whole projection before any row is read.
            if (!streams.TryGetValue(reference, out var points))
                throw new InvalidOperationException($"No raw stream gathered for reference '{reference.Id}' — cannot project the table.");

            columnMap[column] = sources.Count;
            sourceIndex[reference] = sources.Count;
            sources.Add(ToDataPoints(points, ct));
        }

        List<long> timestamps = new(Math.Max(batchRows, 1));
        List<Cell[]> rows = new(Math.Max(batchRows, 1));
        Stopwatch interval = Stopwatch.StartNew();

        await foreach (TranslationRow row in Translations<IDataPoint>.TransposeStreaming(sources, periodStart, ct).ConfigureAwait(false))
        {
            timestamps.Add(ToUnixMs(row.Timestamp));
            rows.Add(ToCells(row, columnMap));

            // A batch closes on whichever limit is hit first; the interval is only checked when a
            // row arrives, so a slow source can hold a partial batch longer than maxBatchInterval.
            if (timestamps.Count < batchRows && interval.Elapsed < maxBatchInterval)
                continue;

            // The arrays are copied out before the lists are cleared, so a yielded batch is not
            // changed by later rows.
            yield return new TableRowBatch(timestamps.ToArray(), rows.ToArray());
            timestamps.Clear();
            rows.Clear();
            interval.Restart();
        }

        // Flushes the trailing partial batch; an empty source yields no batch at all.
        if (timestamps.Count > 0)
            yield return new TableRowBatch(timestamps.ToArray(), rows.ToArray());
    }

    private static long ToUnixMs(DateTime timestamp)
    {
        // The timestamp's kind is overwritten, not converted, so a Local or Unspecified value is
        // read as if it were already UTC.
        DateTime utc = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
        return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
    }

    private static Cell[] ToCells(TranslationRow row, int[] columnMap)
    {
        Cell[] cells = new Cell[columnMap.Length];
        for (int column = 0; column < columnMap.Length; column++)
        {
            // Duplicate columns read the same source point, so their cells come out identical.
            var point = row.Points[columnMap[column]];
            // A reading with neither a non-null string nor a non-null number yields a null cell
            // rather than an empty Cell.
            cells[column] = point switch
            {
                // a string reading carries text and leaves the numeric side empty
                IStringTranslationPoint { Value: not null } text =>
                    new Cell(null, text.Value, point.Quality, point.Carried),
                IDoubleTranslationPoint { Value: { } number } =>
                    new Cell(number, null, point.Quality, point.Carried),
                _ => null,
            };
        }
        return cells;
    }

    /// <summary>
    /// Wraps each raw reading as a data point: a reading with a string value becomes a
    /// <see cref="StringDataPoint"/>, any other a <see cref="DoubleDataPoint"/>.
    /// </summary>
    private static async IAsyncEnumerable<IDataPoint> ToDataPoints(
        IAsyncEnumerable<TVQBase> points,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (TVQBase point in points.WithCancellation(ct).ConfigureAwait(false))
        {
            // A string value takes precedence, so a reading carrying both is treated as text.
            if (point.StringValue is { } text)
                yield return new StringDataPoint(point.Timestamp, text, point.Quality, point.Boundary);
            else
                yield return new DoubleDataPoint(point.Timestamp, point.Value, point.Quality, point.Boundary);
        }
    }
}
