/*
 * Tears down a connection's realtime subscriptions. It reads the source ids registered for the
 * connection, calls each capable source's UnsubscribeAllAsync concurrently, and then drops the
 * connection from the subscription registry.
 */
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins;
using Selravo.Explorer.Services;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Providers.Orchestrators;

internal sealed class SubscriptionOrchestrator
{
    private readonly PluginInstanceRegistry<SourceInstance> _instances;
    private readonly SubscriptionRegistry _subscriptions;
    private readonly ILogger<SubscriptionOrchestrator> _logger;

    public SubscriptionOrchestrator(
        PluginInstanceRegistry<SourceInstance> instances,
        SubscriptionRegistry subscriptions,
        ILogger<SubscriptionOrchestrator> logger)
    {
        _instances = instances;
        _subscriptions = subscriptions;
        _logger = logger;
    }

    public async Task UnsubscribeAllAsync(string connectionId, CancellationToken ct)
    {
        try
        {
            var sourceIds = _subscriptions.GetSourcesForConnection(connectionId);
            await Task.WhenAll(sourceIds.Select(async id =>
            {
                var hostResult = _instances.Resolve(id);
                ISourcePlugin? source = hostResult?.Instance;
                // A source that is not running or cannot subscribe in realtime is skipped without
                // logging.
                if (source is ICanSubscribeRealtime capable)
                {
                    try
                    {
                        // Any exception here, cancellation included, is logged and swallowed, so
                        // one failing source cannot stop the others from tearing down.
                        await capable.UnsubscribeAllAsync(connectionId, ct);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            ex,
                            "Failed to unsubscribe connection {ConnectionId} from source {SourceId} during teardown",
                            connectionId, id);
                    }
                }
            }));
        }
        finally
        {
            // Runs even if the lookup or a resolve throws, so the connection never stays
            // registered after teardown.
            _subscriptions.RemoveConnection(connectionId);
        }
    }
}
