/*
 * Abstracts browse lookups: listing datasets, and reading one dataset's tags grouped under string
 * keys, with an optional filter.
 */
using Selravo.Historian.Shared;

namespace Selravo.Explorer.Source.Historian;

internal interface IHistorianBrowseClient
{
    Task<List<Dataset>> GetDatasetsAsync(CancellationToken ct);
    Task<Dictionary<string, List<Tag>>> GetTagsAsync(string dataset, string? contains, CancellationToken ct);
}
