using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Explorer.Services;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Providers.Orchestrators;

/// <summary>
/// Server-side orchestration for the realtime push path. Subscriptions are
/// forwarded to the source's runtime instance and tracked in the
/// <see cref="SubscriptionRegistry"/>.
/// </summary>
internal sealed class RealtimeDataOrchestrator
{
    private readonly PluginInstanceRegistry<SourceInstance> _instances;
    private readonly SubscriptionRegistry _subscriptions;
    private readonly SourceConfigService _configService;
    private readonly ILogger<RealtimeDataOrchestrator> _logger;

    public RealtimeDataOrchestrator(
        PluginInstanceRegistry<SourceInstance> instances,
        SubscriptionRegistry subscriptions,
        SourceConfigService configService,
        ILogger<RealtimeDataOrchestrator> logger)
    {
        _instances = instances;
        _subscriptions = subscriptions;
        _configService = configService;
        _logger = logger;
    }

    /// <summary>
    /// Subscribes to a single item on the source's runtime instance. Returns
    /// <see cref="Error.EntityNotFound(string, string)"/> when no realtime-capable
    /// instance is found or no running instance is resolved.
    /// </summary>
    public async Task<Result> SubscribeAsync(
        string connectionId,
        ItemReference item,
        CancellationToken ct)
    {
        var instance = _instances.Resolve(item.Id)?.Instance;
        // Covers both an unresolved source and an instance without realtime support; both give the
        // same not-found error.
        if (instance is not ICanSubscribeRealtime subscriber)
        {
            using var sourceLog = LogIdentity.PushOneOff(_configService.BuildLogIdentity(item.Id));
            _logger.LogWarning(
                "No realtime-capable instance for source id '{Id}'", item.Id);
            return Result.Failure(Error.EntityNotFound("RealtimeSource", item.Id));
        }

        var result = await subscriber.SubscribeAsync(connectionId, item, ct);
        if (result.IsSuccess)
        {
            _subscriptions.Add(connectionId, item);
        }
        else
        {
            using var sourceLog = LogIdentity.PushOneOff(_configService.BuildLogIdentity(item.Id));
            _logger.LogWarning(
                "SubscribeAsync failed for source '{Id}': {Error}", item.Id, result.Error);
        }
        return result;
    }

    /// <summary>
    /// Unsubscribes a single item. Always removes the registry entry first, then
    /// propagates to the runtime instance.
    /// </summary>
    public async Task UnsubscribeAsync(
        string connectionId,
        ItemReference item,
        CancellationToken ct)
    {
        // Removed before the instance lookup so the registry entry goes even when the source has
        // stopped or the instance call fails; those cases are only logged, never returned.
        _subscriptions.Remove(connectionId, item);

        var instance = _instances.Resolve(item.Id)?.Instance;
        if (instance is not ICanSubscribeRealtime subscriber)
        {
            using var sourceLog = LogIdentity.PushOneOff(_configService.BuildLogIdentity(item.Id));
            _logger.LogWarning(
                "No realtime-capable instance for source id '{Id}'", item.Id);
            return;
        }

        // Failure is swallowed after logging because the local entry is already gone and there is
        // nothing to roll back.
        var result = await subscriber.UnsubscribeAsync(connectionId, item, ct);
        if (!result.IsSuccess)
        {
            using var sourceLog = LogIdentity.PushOneOff(_configService.BuildLogIdentity(item.Id));
            _logger.LogWarning(
                "UnsubscribeAsync failed for source '{Id}': {Error}", item.Id, result.Error);
        }
    }
}
