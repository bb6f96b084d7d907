/*
 * Declares two read capabilities: historical data fetched for a time range and point count, and
 * raw points streamed per reference.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

public interface ICanReadHistorical
{
    Task<Result<IList<ItemReferenceTVQList>>> GetDataAsync(IList<ItemReference> references, DateTime start, DateTime end, int points, CancellationToken ct);
}

public sealed record ItemReferenceRawStream(ItemReference Reference, IAsyncEnumerable<TVQBase> Points);

public interface ICanReadRaw
{
    /// <summary>
    /// Returns its list without awaiting; the points themselves come from asynchronously
    /// enumerating each reference's stream.
    /// </summary>
    IReadOnlyList<ItemReferenceRawStream> ReadRaw(IReadOnlyList<ItemReference> references, DateTime start, DateTime end, CancellationToken ct);
}
