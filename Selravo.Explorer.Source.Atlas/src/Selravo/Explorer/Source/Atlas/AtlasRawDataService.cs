using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Client;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Raw-sample reads for the export view. Each reference streams its bound ValueStream
/// property's samples individually, without bucketing, read through
/// <c>IAtlasValueStreams.GetRangeInstancePropertyAsync</c> and decoded per value row.
/// </summary>
internal sealed class AtlasRawDataService : ICanReadRaw
{
    private string sourceId;
    private IAtlasValueStreams valueStreams;
    private ILogger<AtlasRawDataService> logger;

    public AtlasRawDataService(
        string sourceId,
        IAtlasValueStreams valueStreams,
        ILogger<AtlasRawDataService> logger)
    {
        this.sourceId = sourceId;
        this.valueStreams = valueStreams;
        this.logger = logger;
    }

    public IReadOnlyList<ItemReferenceRawStream> ReadRaw(
        IReadOnlyList<ItemReference> references,
        DateTime start,
        DateTime end,
        CancellationToken ct)
    {
        // No read starts here. Each stream is lazy, so this returns at once with one entry per
        // reference, in input order.
        return references
            .Select(reference => new ItemReferenceRawStream(reference, StreamPointsAsync(reference, start, end, ct)))
            .ToList();
    }

    /// <summary>
    /// Streams one reference's processed samples. The wire read is started only when the returned
    /// sequence is first enumerated, so a caller that never enumerates a stream issues no read.
    /// </summary>
    private async IAsyncEnumerable<TVQBase> StreamPointsAsync(
        ItemReference reference,
        DateTime start,
        DateTime end,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // This stays null when the read fails, so a failed reference ends as an empty stream and
        // not a fault.
        IReadOnlyList<Selravo.Atlas.Client.AtlasSample>? samples = null;

        // Every sample is collected before the first one is yielded, because C# does not allow
        // yield return inside a try that has a catch.
        try
        {
            var binding = AtlasBindings.From(reference);
            var collected = new List<Selravo.Atlas.Client.AtlasSample>();
            await foreach (var row in valueStreams.GetRangeInstancePropertyAsync(
                               binding.Branch, binding.Domain, binding.InstanceElementId, binding.PropertyUri,
                               start.ToUniversalTime().Ticks, end.ToUniversalTime().Ticks, ct).ConfigureAwait(false))
                collected.AddRange(Selravo.Atlas.Client.AtlasValueRows.Read(row, binding.PropertyUri));
            samples = collected;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex,
                "AtlasRawDataService: ReadRaw failed for source '{SourceId}', reference '{ReferenceId}'.",
                this.sourceId,
                reference.Id);
        }

        if (samples is null)
            yield break;

        foreach (var point in AtlasSampleAggregator.Raw(samples, start, end))
        {
            // The token is checked again per point, because filtering the collected samples makes
            // no cancellable call.
            ct.ThrowIfCancellationRequested();
            yield return point;
        }
    }
}
