using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Historian.Shared;
using TVQ = Selravo.Historian.Shared.TVQ;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Historian implementation of <see cref="ICanReadRaw"/>: serves unaggregated TVQs for arbitrary
/// (dataset, item) pairs, one stream per requested reference.
/// </summary>
/// <remarks>
/// <para>
/// Datasets are not enumerated up front; they are taken from each reference's binding.
/// This service is TVQ-generic: no bool/double/string switch.
/// </para>
/// <para>
/// Fetch strategy per distinct dataset: one preceding-boundary probe (start − 10 ms .. start)
/// for all of that dataset's items plus one [start, end) range read for the same items.
/// The boundary probe is awaited before the range read. Values are type-faithful
/// (double? / string?).
/// </para>
/// </remarks>
internal sealed class HistorianRawDataService : ICanReadRaw
{
    /// <summary>
    /// How far before <c>start</c> the preceding-boundary probe reaches.
    /// </summary>
    private static readonly TimeSpan BoundaryProbe = TimeSpan.FromMilliseconds(10);

    /// <inheritdoc/>
    public IReadOnlyList<ItemReferenceRawStream> ReadRaw(
        IReadOnlyList<ItemReference> references,
        DateTime start,
        DateTime end,
        CancellationToken ct)
    {
        // Nothing is fetched until the dictionary below is built. Each dataset's fetch starts
        // then, before any stream is enumerated.
        var client = _sourceProvider.GetClient();

        // Decode each reference's (Dataset, Item) binding once; group by dataset.
        var bindings = references
            .Select(r => (Reference: r, Binding: HistorianBindings.From(r)))
            .ToList();

        // Start a single fetch per distinct dataset: one boundary probe + one range read,
        // both covering that dataset's full item set. This avoids a probe+read pair per reference.
        var datasetFetch = bindings
            .GroupBy(b => b.Binding.Dataset, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => FetchDatasetAsync(
                    client,
                    g.Key,
                    [.. g.Select(b => b.Binding.Item).Distinct(StringComparer.Ordinal)],
                    start,
                    end,
                    ct),
                StringComparer.Ordinal);

        // One stream per reference; points for the reference's Item are extracted lazily from its
        // dataset's shared fetch.
        return [.. bindings.Select(b => new ItemReferenceRawStream(
            b.Reference,
            StreamPointsAsync(datasetFetch[b.Binding.Dataset], b.Binding.Item, start, ct)))];
    }

    /// <summary>
    /// Probe the preceding boundary and read the range for a dataset and all its items.
    /// </summary>
    private async Task<DatasetData> FetchDatasetAsync(
        Selravo.Historian.Client.Client client,
        string dataset,
        List<string> items,
        DateTime start,
        DateTime end,
        CancellationToken ct)
    {
        // The probe and range read run one after the other, not in parallel. A failure in the
        // probe means the range is never read.
        try
        {
            // Boundary probe first: a preceding point lets a step chart begin with a visible
            // left edge at the query start.
            var boundary = await client
                .GetDataAsync(dataset, items, start - BoundaryProbe, start, cancellationToken: ct)
                .ConfigureAwait(false);

            // [start, end) range.
            var inRange = await client
                .GetDataAsync(dataset, items, start, end, cancellationToken: ct)
                .ConfigureAwait(false);

            // Both responses hold data for every item in the dataset. Each stream filters out its
            // own item by tag name, using ordinal string equality.
            return new DatasetData(Boundary: boundary, InRange: inRange);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to read raw data for dataset '{Dataset}'.",
                dataset);
            // The exception is rethrown so it reaches every stream awaiting this dataset's task.
            // The log records it only once per dataset.
            throw;
        }
    }

    /// <summary>
    /// Shared artifact for one dataset: its boundary probe and range read.
    /// </summary>
    private sealed record DatasetData(TVQsResponse Boundary, TVQsResponse InRange);

    /// <summary>
    /// Lazily stream one item from its dataset's shared fetch: first the nearest point at or
    /// before start from the boundary probe and range read, then the range after start.
    /// </summary>
    private static async IAsyncEnumerable<TVQBase> StreamPointsAsync(
        Task<DatasetData> datasetFetch,
        string item,
        DateTime start,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Every stream of the same dataset awaits this one shared task, so the historian is
        // queried once per dataset however many references share it. A failed fetch faults every
        // stream of that dataset.
        var data = await datasetFetch.ConfigureAwait(false);

        // Boundary candidates: the probe's and the range read's points for this item at or before
        // start. The range read is [start, end) and leads with the value in force at start, which
        // is the sample at start when there is one.
        var preceding = data.Boundary.Tags.Concat(data.InRange.Tags)
            .Where(e => e.TagInfo.Name == item)
            .SelectMany(e => e.Data)
            .Where(tvq => tvq.Timestamp <= start)
            .OrderBy(tvq => tvq.Timestamp)
            .ToList();

        // The latest of them is emitted first at timestamp == start; it is a boundary point
        // unless it already lies exactly at start.
        if (preceding.Count > 0)
        {
            // The latest point may precede start. For example, a point at start − 3 ms is emitted
            // at start and flagged as a boundary point.
            var last = preceding[^1];
            var exactAtStart = last.Timestamp == start;
            // The timestamp is moved to start, so the first point never falls before the requested
            // range.
            yield return ToBaseAt(last, start, boundary: !exactAtStart);
        }

        // Stream the range after start.
        foreach (var tagData in data.InRange.Tags.Where(e => e.TagInfo.Name == item))
        {
            foreach (var tvq in tagData.Data)
            {
                // Cancellation is checked per point because the shared fetch has already finished
                // and the loop does no other awaits.
                ct.ThrowIfCancellationRequested();
                // Points at or before start are skipped here because the boundary step already
                // emitted the latest of them at start.
                if (tvq.Timestamp <= start)
                {
                    continue; // already emitted as boundary
                }

                yield return ToBase(tvq);
            }
        }
    }

    /// <summary>
    /// Values that are neither double nor string come out with both Value and Str null, while
    /// keeping their timestamp and quality.
    /// </summary>
    private static TVQBase ToBase(TVQ tvq, bool boundary = false) => new(
        tvq.Timestamp,
        Value: tvq.Value is double d ? d : null,
        StringValue: tvq.Value is string s ? s : null,
        Quality: tvq.Quality,
        Boundary: boundary);

    /// <summary>
    /// Build a point whose timestamp is overridden to <paramref name="timestamp"/> rather than
    /// echoed from the probe.
    /// </summary>
    private static TVQBase ToBaseAt(TVQ tvq, DateTime timestamp, bool boundary) => new(
        timestamp,
        Value: tvq.Value is double d ? d : null,
        StringValue: tvq.Value is string s ? s : null,
        Quality: tvq.Quality,
        Boundary: boundary);

    private readonly HistorianSourceProvider _sourceProvider;
    private readonly ILogger<HistorianRawDataService> _logger;

    public HistorianRawDataService(HistorianSourceProvider sourceProvider, ILogger<HistorianRawDataService> logger)
    {
        _sourceProvider = sourceProvider;
        _logger = logger;
    }
}
