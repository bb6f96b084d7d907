/*
 * Reads a time range of values for each requested reference and reduces each reference's samples
 * to a requested number of points. GetDataAsync starts one ReadOneAsync per reference, and they
 * share a single semaphore that limits how many reads run at once. It then awaits all of them and
 * returns the lists in the same order as the references.
 */
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Historical reads over an Atlas instance, dispatched through the ValueStream read
/// (<c>IAtlasValueStreams.GetRangeInstancePropertyAsync</c>) and bucketed locally. One wire read
/// per requested reference; its samples are bucketed into the requested number of points.
///
/// The per-reference read fan-out is capped at <see cref="MaxConcurrency"/> concurrent reads.
/// </summary>
internal sealed class AtlasHistoricalDataService : Selravo.Explorer.Source.Abstractions.Interfaces.ICanReadHistorical
{
    private string sourceId;
    private IAtlasValueStreams valueStreams;
    private ILogger<AtlasHistoricalDataService> logger;
    private const int MaxConcurrency = 8;

    public AtlasHistoricalDataService(
        string sourceId,
        IAtlasValueStreams valueStreams,
        ILogger<AtlasHistoricalDataService> logger)
    {
        this.sourceId = sourceId;
        this.valueStreams = valueStreams;
        this.logger = logger;
    }

    public async Task<Result<IList<ItemReferenceTVQList>>> GetDataAsync(
        IList<ItemReference> references,
        DateTime start,
        DateTime end,
        int points,
        CancellationToken ct)
    {
        // The wire read takes UTC ticks, but the bucketing step is given the original start and
        // end values unchanged.
        var fromTicks = start.ToUniversalTime().Ticks;
        var toTicks = end.ToUniversalTime().Ticks;

        // The using scope ends only after Task.WhenAll returns, so the semaphore is not disposed
        // while any read still holds or awaits it.
        using var gate = new SemaphoreSlim(MaxConcurrency);

        var tasks = new Task<ItemReferenceTVQList>[references.Count];
        for (int i = 0; i < references.Count; i++)
        {
            var reference = references[i];
            tasks[i] = ReadOneAsync(reference, fromTicks, toTicks, start, end, points, gate, ct);
        }

        // Each read catches its own errors except cancellation, so WhenAll throws only when the
        // operation is cancelled. An empty reference list gives an empty success.
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        return Result.Success<IList<ItemReferenceTVQList>>(results.ToList());
    }

    private async Task<ItemReferenceTVQList> ReadOneAsync(
        ItemReference reference,
        long fromTicks,
        long toTicks,
        DateTime start,
        DateTime end,
        int points,
        SemaphoreSlim gate,
        CancellationToken ct)
    {
        // The wait sits outside the try, so Release in the finally runs only after the slot was
        // actually taken. If cancellation happens while waiting, it propagates without a release.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var binding = AtlasBindings.From(reference);

            var samples = new List<Selravo.Atlas.Client.AtlasSample>();
            // The whole row stream is collected before bucketing, so memory grows with the number
            // of samples in the range.
            await foreach (var row in valueStreams.GetRangeInstancePropertyAsync(
                               binding.Branch, binding.Domain, binding.InstanceElementId, binding.PropertyUri,
                               fromTicks, toTicks, ct).ConfigureAwait(false))
                samples.AddRange(Selravo.Atlas.Client.AtlasValueRows.Read(row, binding.PropertyUri));

            var pts = AtlasSampleAggregator.Bucket(samples, start, end, points);

            return new ItemReferenceTVQList(reference, pts.ToList());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex,
                "AtlasHistoricalDataService: failed to read historical data for source '{SourceId}', reference '{ReferenceId}'.",
                this.sourceId,
                reference.Id);
            // A failed reference still returns an entry, with no points, so it keeps its position
            // in the result list.
            return new ItemReferenceTVQList(reference, []);
        }
        finally
        {
            gate.Release();
        }
    }
}
