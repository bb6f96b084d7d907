/*
 * Forwards dataset and tag browse requests to the Historian client, asking the source provider for
 * that client on every call rather than keeping one.
 */
using Selravo.Historian.Shared;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Wraps the Historian server's browse calls.
/// </summary>
internal sealed class HistorianBrowseClient : IHistorianBrowseClient
{
    private HistorianSourceProvider _sourceProvider;
    public HistorianBrowseClient(
        HistorianSourceProvider sourceProvider)
    {
        _sourceProvider = sourceProvider;
    }

    /// <inheritdoc />
    public async Task<List<Dataset>> GetDatasetsAsync(CancellationToken ct)
    {
        // The server's dataset list is returned unchanged, with no filtering or mapping.
        var result = await _sourceProvider.GetClient().GetDatasetsAsync(ct);
        return result;
    }

    /// <inheritdoc />
    public Task<Dictionary<string, List<Tag>>> GetTagsAsync(string dataset, string? contains, CancellationToken ct)
        => _sourceProvider.GetClient().GetTagsAsync(dataset, contains, ct);
}
