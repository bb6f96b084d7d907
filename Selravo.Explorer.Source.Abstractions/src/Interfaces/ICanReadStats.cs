/*
 * Lets a source report stats for a batch of item references between two times.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

public interface ICanReadStats
{
  Task<Result<IList<ItemReferenceStats>>> GetStatsAsync(IReadOnlyList<ItemReference> references, DateTime start, DateTime end, CancellationToken ct);
}
