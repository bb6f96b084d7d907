/*
 * Exposes one Atlas source through the plugin capability interfaces by forwarding each call to the
 * matching service built by the module. The plugin owns the provider and the realtime service for
 * disposal. The realtime service is created on the first subscribe, unsubscribe or unsubscribe-all
 * call, never at construction. Connection probing goes to the provider, and browse, historical,
 * stats and raw reads go to their own services unchanged.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Atlas;

public sealed class AtlasPlugin :
    ISourcePlugin,
    IConnectablePlugin,
    ICanBrowse,
    ICanReadHistorical,
    ICanReadStats,
    ICanReadRaw,
    ICanSubscribeRealtime
{
    private readonly string _sourceId;
    private readonly AtlasSourceProvider _provider;
    private readonly AtlasBrowsableDataService _browse;
    private readonly AtlasHistoricalDataService _historical;
    private readonly AtlasStatsDataService _stats;
    private readonly AtlasRawDataService _raw;
    private readonly Lazy<AtlasRealtimeDataService> _realtime;

    internal AtlasPlugin(
        string sourceId,
        AtlasSourceProvider provider,
        AtlasBrowsableDataService browse,
        AtlasHistoricalDataService historical,
        AtlasStatsDataService stats,
        AtlasRawDataService raw,
        Func<AtlasRealtimeDataService> realtimeFactory)
    {
        _sourceId = sourceId;
        _provider = provider;
        _browse = browse;
        _historical = historical;
        _stats = stats;
        _raw = raw;
        // ExecutionAndPublication runs the factory once even when several callers arrive together;
        // the others wait for that result. In this mode, a factory exception is cached and
        // rethrown on every later access.
        _realtime = new Lazy<AtlasRealtimeDataService>(
            realtimeFactory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Completes at once without doing any work.
    /// </summary>
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken ct) =>
        _provider.ProbeConnectionAsync(ct);

    public async ValueTask DisposeAsync()
    {
        // Checking IsValueCreated avoids building a realtime service only to dispose it. The
        // realtime service is disposed before the provider, because it was created with the
        // provider's value streams.
        if (_realtime.IsValueCreated)
            await _realtime.Value.DisposeAsync().ConfigureAwait(false);
        await _provider.DisposeAsync().ConfigureAwait(false);
    }

    public Task<Result<IList<SourceNode>>> GetChildrenAsync(
        string? parentId, CancellationToken ct) =>
        _browse.GetChildrenAsync(parentId, ct);

    public Task<Result<SearchResultPage<SourceNode>>> SearchAsync(
        SourceSearchRequest request, CancellationToken ct) =>
        _browse.SearchAsync(request, ct);

    public Task<Result<IList<ItemReferenceTVQList>>> GetDataAsync(
        IList<ItemReference> references, DateTime start, DateTime end, int points, CancellationToken ct) =>
        _historical.GetDataAsync(references, start, end, points, ct);

    public Task<Result<IList<ItemReferenceStats>>> GetStatsAsync(
        IReadOnlyList<ItemReference> references, DateTime start, DateTime end, CancellationToken ct) =>
        _stats.GetStatsAsync(references, start, end, ct);

    public IReadOnlyList<ItemReferenceRawStream> ReadRaw(
        IReadOnlyList<ItemReference> references, DateTime start, DateTime end, CancellationToken ct) =>
        _raw.ReadRaw(references, start, end, ct);

    /// <summary>
    /// Touching Value here creates the realtime service if needed. The same holds for the
    /// unsubscribe calls below, so even an unsubscribe on a fresh plugin constructs it.
    /// </summary>
    public Task<Result> SubscribeAsync(string connectionId, ItemReference item, CancellationToken ct) =>
        _realtime.Value.SubscribeAsync(connectionId, item, ct);

    public Task<Result> UnsubscribeAsync(string connectionId, ItemReference item, CancellationToken ct) =>
        _realtime.Value.UnsubscribeAsync(connectionId, item, ct);

    public Task UnsubscribeAllAsync(string connectionId, CancellationToken ct) =>
        _realtime.Value.UnsubscribeAllAsync(connectionId, ct);
}
