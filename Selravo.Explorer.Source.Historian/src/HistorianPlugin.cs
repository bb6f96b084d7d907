using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Exposes a Historian source through capability interfaces, forwarding each call to one of the
/// services that HistorianModule.Create built around one shared provider. The realtime service is
/// created only on the first subscribe, unsubscribe or unsubscribe-all call. Disposal releases that
/// service, if it exists, before the provider.
/// </summary>
public sealed class HistorianPlugin :
    ISourcePlugin,
    IConnectablePlugin,
    ICanBrowse,
    ICanReadHistorical,
    ICanReadStats,
    ICanReadRaw,
    ICanSubscribeRealtime
{
    private readonly string _sourceId;
    private readonly HistorianSourceProvider _provider;
    private readonly HistorianBrowsableDataService _browse;
    private readonly HistorianHistoricalDataService _historical;
    private readonly HistorianStatsDataService _stats;
    private readonly HistorianRawDataService _raw;
    /// <summary>
    /// Holds the realtime service until first use; its IsValueCreated flag tells DisposeAsync
    /// whether anything needs releasing.
    /// </summary>
    private readonly Lazy<HistorianRealtimeDataService> _realtime;

    internal HistorianPlugin(
        string sourceId,
        HistorianSourceProvider provider,
        HistorianBrowsableDataService browse,
        HistorianHistoricalDataService historical,
        HistorianStatsDataService stats,
        HistorianRawDataService raw,
        Func<HistorianRealtimeDataService> realtimeFactory)
    {
        _sourceId = sourceId;
        _provider = provider;
        _browse = browse;
        _historical = historical;
        _stats = stats;
        _raw = raw;
        // ExecutionAndPublication makes concurrent first callers run the factory only once, so a
        // single realtime service is ever created.
        _realtime = new Lazy<HistorianRealtimeDataService>(realtimeFactory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// No start-up work is done here; the returned task is already complete.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken ct)
        => _provider.ProbeConnectionAsync(ct);

    /// <summary>
    /// Checking IsValueCreated avoids building a realtime service only to dispose it. The realtime
    /// service goes first, then the provider that it was built with.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_realtime.IsValueCreated)
            await _realtime.Value.DisposeAsync();
        await _provider.DisposeAsync();
    }

    public Task<Selravo.Core.Domain.Abstractions.Result<IList<SourceNode>>> GetChildrenAsync(string? parentId, CancellationToken ct)
        => _browse.GetChildrenAsync(parentId, ct);

    public Task<Selravo.Core.Domain.Abstractions.Result<SearchResultPage<SourceNode>>> SearchAsync(SourceSearchRequest request, CancellationToken ct)
        => _browse.SearchAsync(request, ct);

    public Task<Selravo.Core.Domain.Abstractions.Result<IList<ItemReferenceTVQList>>> GetDataAsync(
        IList<ItemReference> references,
        DateTime start,
        DateTime end,
        int points,
        CancellationToken ct)
        => _historical.GetDataAsync(references, start, end, points, ct);

    public Task<Selravo.Core.Domain.Abstractions.Result<IList<ItemReferenceStats>>> GetStatsAsync(
        IReadOnlyList<ItemReference> references,
        DateTime start,
        DateTime end,
        CancellationToken ct)
        => _stats.GetStatsAsync(references, start, end, ct);

    /// <summary>
    /// Unlike the other reads this is synchronous and returns one raw stream per reference rather
    /// than a Result.
    /// </summary>
    public IReadOnlyList<ItemReferenceRawStream> ReadRaw(
        IReadOnlyList<ItemReference> references,
        DateTime start,
        DateTime end,
        CancellationToken ct)
        => _raw.ReadRaw(references, start, end, ct);

    public Task<Selravo.Core.Domain.Abstractions.Result> SubscribeAsync(string connectionId, ItemReference item, CancellationToken ct)
        => _realtime.Value.SubscribeAsync(connectionId, item, ct);

    public Task<Selravo.Core.Domain.Abstractions.Result> UnsubscribeAsync(string connectionId, ItemReference item, CancellationToken ct)
        => _realtime.Value.UnsubscribeAsync(connectionId, item, ct);

    /// <summary>
    /// Even for a connection that never subscribed, this call creates the realtime service if it
    /// does not exist yet.
    /// </summary>
    public Task UnsubscribeAllAsync(string connectionId, CancellationToken ct)
        => _realtime.Value.UnsubscribeAllAsync(connectionId, ct);
}
