/*
 * Reads last, min, max and sample count for each item reference over a time range from Atlas value
 * rows. GetStatsAsync starts one read per reference at once and awaits them all. Each read gets
 * the reference's binding, streams the value rows for the range, flattens them into samples and
 * passes them to the aggregator. A failed reference becomes a zero-count stat, so the request as a
 * whole still succeeds; only cancellation escapes.
 */
using Microsoft.Extensions.Logging;

using Selravo.Atlas.Client;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Reads per-channel statistics for a set of <see cref="ItemReference"/>s from Atlas's value rows.
/// </summary>
internal sealed class AtlasStatsDataService(
    string sourceId,
    IAtlasValueStreams valueStreams,
    ILogger<AtlasStatsDataService> logger) : ICanReadStats
{
    private readonly string _sourceId = sourceId;
    private readonly IAtlasValueStreams _valueStreams = valueStreams;
    private readonly ILogger<AtlasStatsDataService> _logger = logger;

    /// <inheritdoc />
    public async Task<Result<IList<ItemReferenceStats>>> GetStatsAsync(
        IReadOnlyList<ItemReference> references,
        DateTime start,
        DateTime end,
        CancellationToken ct)
    {
        // Reads run in parallel; a failed reference yields an empty stat instead of failing the whole request.
        IList<ItemReferenceStats> stats = (await Task.WhenAll(references.Select(reference => this.ReadOneAsync(reference, start, end, ct)))
            .ConfigureAwait(false)).ToList();

        // Task.WhenAll keeps input order, so the stats line up with references one-for-one.
        return Result.Success(stats);
    }

    /// <summary>Reads one reference's samples over the range and aggregates them, turning failures into an empty (sample-count-0) stat.</summary>
    private async Task<ItemReferenceStats> ReadOneAsync(ItemReference reference, DateTime start, DateTime end, CancellationToken ct)
    {
        try
        {
            AtlasBinding binding = AtlasBindings.From(reference);

            List<AtlasSample> samples = [];
            // Bounds are sent as UTC ticks; ToUniversalTime treats an Unspecified DateTime as
            // local time.
            await foreach (ValueRowSetDto rowSet in _valueStreams.GetRangeInstancePropertyAsync(
                               binding.Branch, binding.Domain,
                               binding.InstanceElementId, binding.PropertyUri,
                               start.ToUniversalTime().Ticks, end.ToUniversalTime().Ticks,
                               ct).ConfigureAwait(false))
            {
                samples.AddRange(AtlasValueRows.Read(rowSet, binding.PropertyUri));
            }

            (double? last, double? min, double? max, long sampleCount) = AtlasSampleAggregator.Stats(samples, start, end);
            return new ItemReferenceStats(reference, last, min, max, sampleCount);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter so it reaches the caller. Any other error,
            // including a reference with no readable binding, lands here.
            this._logger.LogWarning(ex,
                "AtlasStatsDataService: failed to read stats for source '{SourceId}', reference '{ReferenceId}'.",
                this._sourceId, reference.Id);

            return new ItemReferenceStats(reference, null, null, null, 0L);
        }
    }
}
