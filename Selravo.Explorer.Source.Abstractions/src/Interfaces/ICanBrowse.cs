/*
 * Declares browsing for a source: listing child nodes under an optional parent id, and searching
 * with paged results.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

public interface ICanBrowse
{
    Task<Result<IList<SourceNode>>> GetChildrenAsync(string? parentId, CancellationToken ct);
    Task<Result<SearchResultPage<SourceNode>>> SearchAsync(SourceSearchRequest request, CancellationToken ct);
}
