/*
 * Reads raw Historian data for a set of item references and reduces each tag's samples to min,
 * max, median and sample count within a time window. References are grouped by the dataset in
 * their binding, so each dataset gets one data request, and these requests run concurrently. A
 * failing request is logged and rethrown, which fails the whole call rather than producing a
 * failed Result. Each returned tag is rebuilt into an ItemReference for this source before its
 * statistics are computed.
 */
using Microsoft.Extensions.Logging;

using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Historian.Client;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Historian implementation of <see cref="ICanReadStats" />.
/// </summary>
internal sealed class HistorianStatsDataService : ICanReadStats
{
    private string _sourceId;
    private HistorianSourceProvider _sourceProvider;
    private ILogger<HistorianStatsDataService> _logger;
    public HistorianStatsDataService(
        string sourceId,
        HistorianSourceProvider sourceProvider,
        ILogger<HistorianStatsDataService> logger)
    {
        _sourceId = sourceId;
        _sourceProvider = sourceProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<IList<ItemReferenceStats>>> GetStatsAsync(
        IReadOnlyList<ItemReference> references,
        DateTime start,
        DateTime end,
        CancellationToken ct)
    {
        var client = _sourceProvider.GetClient();
        // ToList forces the grouping here, so a binding that can't be parsed throws before any
        // request is made.
        var tasks = references
            .GroupBy(r => HistorianBindings.From(r).Dataset)
            .ToList()
            .Select(async group =>
            {
                var dataset = group.Key;
                var items = group.ToList();
                try
                {
                    return (
                        dataset,
                        vqs: await client.GetDataAsync(dataset, items.Select(i => HistorianBindings.From(i).Item).ToList(),
                            start, end, cancellationToken: ct));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read stats data for dataset '{Dataset}'.", dataset);
                    throw;
                }
            });

        // If any dataset request throws, the exception surfaces here and no stats are returned.
        var results = await Task.WhenAll(tasks);

        var allStats = new List<ItemReferenceStats>();
        foreach (var (dataset, response) in results)
        {
            foreach (var tag in response.Tags)
            {
                // Result references are rebuilt from the response's dataset and tag name and carry
                // this service's source ID. They match the inputs by binding content, not by
                // instance.
                var itemRef = new ItemReference(_sourceId,
                    HistorianBindings.ToElement(new HistorianBinding(dataset, tag.TagInfo.Name)));
                allStats.Add(ComputeStats(itemRef, tag.Data!, start, end));
            }
        }

        return Result.Success<IList<ItemReferenceStats>>(allStats);
    }

    private static ItemReferenceStats ComputeStats(
        ItemReference itemRef,
        List<Selravo.Historian.Shared.TVQ> rawData,
        DateTime start,
        DateTime end)
    {
        // The as-cast turns any value that isn't a double into null before the statistics are
        // computed.
        var (min, max, median, numSamples) = RangeStatistics.Compute(rawData
            .Select(tvq => (tvq.Timestamp, tvq.Value as double?)), start, end);
        return new ItemReferenceStats(itemRef, min, max, median, numSamples);
    }
}
