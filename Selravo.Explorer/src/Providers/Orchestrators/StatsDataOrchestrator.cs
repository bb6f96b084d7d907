/*
 * Collects item statistics by grouping the requested item references by source id, resolving each
 * source's running plugin instance, and querying all stats-capable sources concurrently before
 * flattening their answers into one list. A source with no running instance, one that lacks stats
 * support, or one that returns a failed result adds nothing and only logs a warning, so the caller
 * gets whatever the other sources produced. A read is recorded on the optional metrics tracker
 * only when a source returns at least one stat with a positive count.
 */
using Microsoft.Extensions.Logging;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Providers.Orchestrators;

internal sealed class StatsDataOrchestrator
{
    private readonly PluginInstanceRegistry<SourceInstance> _instances;
    private readonly SourceConfigService _configService;
    private readonly ILogger<StatsDataOrchestrator> _logger;
    private readonly SourceMetricsTracker? _metrics;

    public StatsDataOrchestrator(
        PluginInstanceRegistry<SourceInstance> instances,
        SourceConfigService configService,
        ILogger<StatsDataOrchestrator> logger,
        SourceMetricsTracker? metrics = null)
    {
        _instances = instances;
        _configService = configService;
        _logger = logger;
        _metrics = metrics;
    }

    public async Task<IList<ItemReferenceStats>> GetStatsAsync(
        GetStatsQueryRequest request,
        CancellationToken ct)
    {
        // One call goes to each distinct source id. For example, references with ids A, A and B
        // give two calls: A with two references and B with one.
        var streamGroups = request.ItemReferences
            .GroupBy(r => r.Id)
            .ToList();

        var tasks = streamGroups.Select(group =>
        {
            var hostResult = _instances.Resolve(group.Key);
            ISourcePlugin? source = hostResult?.Instance;
            // This single type test covers both a null instance and an instance without stats
            // support. Either way the group gives an empty list, and the two cases differ only in
            // the warning that is logged.
            if (source is not ICanReadStats statsCapable)
            {
                using var ids = LogIdentity.PushOneOff(_configService.BuildLogIdentity(group.Key));
                if (source is null)
                {
                    _logger.LogWarning(
                        "Item(s) dropped — no running instance for source '{Id}'.",
                        group.Key);
                }
                else
                {
                    _logger.LogWarning(
                        "Source '{Id}' does not implement ICanReadStats.",
                        group.Key);
                }
                return Task.FromResult((IList<ItemReferenceStats>)new List<ItemReferenceStats>());
            }

            // The method is static, so its dependencies are passed in explicitly. The group is
            // copied into a list once and then handed to the source.
            return GetFromSourceAsync(group.Key, statsCapable, group.ToList(), request, _configService, _logger, _metrics, ct);
        });

        // The sources are queried concurrently. The combined result follows the order of the
        // groups, not the order of the original references.
        var results = await Task.WhenAll(tasks);
        return results.SelectMany(r => r).ToList();
    }

    private static async Task<IList<ItemReferenceStats>> GetFromSourceAsync(
        string sourceId,
        ICanReadStats source,
        IReadOnlyList<ItemReference> references,
        GetStatsQueryRequest request,
        SourceConfigService configService,
        ILogger logger,
        SourceMetricsTracker? metrics,
        CancellationToken ct)
    {
        var result = await source.GetStatsAsync(references, request.Start, request.End, ct);
        if (!result.IsSuccess)
        {
            using var ids = LogIdentity.PushOneOff(configService.BuildLogIdentity(sourceId));
            logger.LogWarning(
                "GetStatsAsync failed for source '{Id}': {Error}",
                sourceId, result.Error);
            return new List<ItemReferenceStats>();
        }

        // A successful result that is empty, or in which every count is zero, records no read.
        if (result.Value!.Any(s => s.Count > 0))
        {
            metrics?.RecordRead(sourceId);
        }

        return result.Value;
    }
}
