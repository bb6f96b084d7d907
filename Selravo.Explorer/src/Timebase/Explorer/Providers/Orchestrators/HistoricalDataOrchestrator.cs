/*
 * Reads historical values for a batch of item references by grouping them by their Id, one group
 * per source, and querying each group's running instance concurrently. GetDataAsync resolves each
 * group's plugin from the instance registry and hands capable ones to GetFromSourceAsync. That
 * method runs the read under a stall watch and reports the outcome to the shared health tracker on
 * the historical surface. Groups whose source cannot be read add nothing, and all per-source lists
 * are joined into one result.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Microsoft.Extensions.Logging;

namespace Selravo.Explorer.Providers.Orchestrators;

internal sealed class HistoricalDataOrchestrator
{
    /// <summary>
    /// A historical read that has not returned in this long is reported as a stall
    /// while it is still running.
    /// </summary>
    private static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(60);

    private PluginInstanceRegistry<SourceInstance> _instances;
    private SourceConfigService _configService;
    private SourceHealthTracker _health;
    private ILogger<HistoricalDataOrchestrator> _logger;
    private SourceMetricsTracker? _metrics;

    public HistoricalDataOrchestrator(
        PluginInstanceRegistry<SourceInstance> instances,
        SourceConfigService configService,
        SourceHealthTracker health,
        ILogger<HistoricalDataOrchestrator> logger,
        SourceMetricsTracker? metrics = null)
    {
        _instances = instances;
        _configService = configService;
        _health = health;
        _logger = logger;
        _metrics = metrics;
    }

    public async Task<IList<ItemReferenceTVQList>> GetDataAsync(
        GetDataQueryRequest request,
        CancellationToken ct)
    {
        // Grouping keeps first-appearance order. References with Ids A, B, A make two groups, A
        // with two references and B with one, and A's lists come back first.
        var groupedReferences = request.ItemReferences.GroupBy(reference => reference.Id).ToList();

        var tasks = groupedReferences.Select(g =>
        {
            var sourceId    = g.Key;

            var plugin = _instances.Resolve(sourceId)?.Instance;
            // A missing instance and an instance without ICanReadHistorical both yield an empty
            // list, so those references are absent from the result and only the warning records
            // the drop.
            if (plugin is not ICanReadHistorical historical)
            {
                using var _ = LogIdentity.PushOneOff(_configService.BuildLogIdentity(sourceId));
                if (plugin is null)
                    _logger.LogWarning("Item(s) dropped — no running instance for source '{Id}'.", sourceId);
                else
                    _logger.LogWarning("Source '{Id}' does not implement ICanReadHistorical.", sourceId);
                return Task.FromResult<IList<ItemReferenceTVQList>>(new List<ItemReferenceTVQList>());
            }

            var references  = g.ToList();

            return GetFromSourceAsync(sourceId, historical, references, request,
                _configService, _health, _logger, _metrics, ct);
        });

        // Flatten the per-source lists into one.
        var results = await Task.WhenAll(tasks);
        // Task.WhenAll keeps task order, so the flattened list follows the group order.
        return results.SelectMany(r => r).ToList();
    }

    private static async Task<IList<ItemReferenceTVQList>> GetFromSourceAsync(
        string sourceId,
        ICanReadHistorical source,
        IList<ItemReference> references,
        GetDataQueryRequest request,
        SourceConfigService configService,
        SourceHealthTracker health,
        ILogger logger,
        SourceMetricsTracker? metrics,
        CancellationToken ct)
    {
        Result<IList<ItemReferenceTVQList>> result;

        // The stall watch spans the read itself and is disposed the moment it settles.
        var report = new SurfaceReporter(health, sourceId, "historical");
        // The watch reports through the same health tracker on the historical surface if the read
        // has not returned after StallThreshold, which is 60 seconds.
        await using (PluginStallWatch.Start(report, StallThreshold, () =>
            $"A historical read has not returned after {StallThreshold.TotalSeconds:0}s.", ct))
        {
            try
            {
                result = await source.GetDataAsync(
                    references,
                    request.Start,
                    request.End,
                    request.Points,
                    ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's token is rethrown untouched. Any other
                // OperationCanceledException reaches the general catch and marks the source
                // unhealthy first.
                throw;
            }
            catch (Exception ex)
            {
                health.ReportUnhealthy(sourceId, "historical", PluginFailure.Describe(ex));
                throw;
            }
        }

        if (!result.IsSuccess)
        {
            using (LogIdentity.PushOneOff(configService.BuildLogIdentity(sourceId)))
            {
                logger.LogWarning("GetDataAsync failed for source '{Id}': {Error}",
                    sourceId, result.Error);
            }
            // A failed result with an empty or missing error text gets a fixed reason instead of a
            // blank one.
            health.ReportUnhealthy(sourceId, "historical",
                result.Error?.ToString() is { Length: > 0 } described
                    ? PluginFailure.Clean(described)
                    : "The source returned a failure with no reason.");
            // Returning an empty list rather than throwing lets the other sources' data still
            // reach the caller.
            return new List<ItemReferenceTVQList>();
        }

        // Any successful read marks the source healthy, even one that returned no values.
        health.ReportHealthy(sourceId, "historical");

        // Only a read that returned data counts towards the source's read metrics.
        if (result.Value.Any(list => list.Values.Count > 0))
            metrics?.RecordRead(sourceId);

        return result.Value;
    }
}
