/*
 * Forwards live Historian tag changes to the broadcaster for the items clients subscribe to, using
 * the client cached by HistorianSourceProvider. SubscribeAsync connects lazily through
 * EnsureConnectedAsync, which wires the data callback, a close handler and a hub link.
 * _subscriptions records which connection IDs want each item, and the upstream subscription is
 * dropped only when the last of them leaves. If the connection closes while items are subscribed,
 * a single background loop evicts the cached client, reconnects with backoff and resubscribes
 * every recorded item. If nothing is subscribed, the next subscribe evicts and reconnects instead.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Explorer.Shared;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Source.Abstractions.Connection;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Historian.Client;
using Selravo.Historian.Shared;
using TVQ = Selravo.Explorer.Shared.TVQ;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Live Historian tag changes over the source's shared Historian connection. The <see cref="HistorianHubLink"/>
/// registers that connection with the source's live-connection tracker. Shutting down only stops forwarding
/// broadcasts from this service.
/// </summary>
internal sealed class HistorianRealtimeDataService : ICanSubscribeRealtime, IAsyncDisposable
{
    private readonly string _sourceId;
    private readonly HistorianSourceProvider _sourceProvider;
    private readonly IRealtimeDataBroadcaster _broadcaster;
    private readonly ILogger<HistorianRealtimeDataService> _logger;
    private readonly CancellationToken _appStoppingCt;
    /// <summary>
    /// Serialises connect attempts so concurrent first subscribers share one ConnectAsync instead
    /// of each building a client.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Serialises upstream Subscribe and Unsubscribe together with the map updates, so an item's
    /// last unsubscribe cannot interleave with a new subscribe for it.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionGate = new(1, 1);
    /// <summary>
    /// Maps each item to the set of connection IDs subscribed to it; only the keys of the inner
    /// dictionary matter. Entries survive a lost connection so the reconnect loop can resubscribe
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<ItemReference, ConcurrentDictionary<string, byte>> _subscriptions = new();
    private Client? _client;
    private HistorianHubLink? _hubLink;
    /// <summary>
    /// Non-null while a reconnect loop is running; it is checked so that a second loop does not
    /// start.
    /// </summary>
    private CancellationTokenSource? _reconnectLoop;
    private volatile bool _disposed;
    /// <summary>
    /// Set when a connection closes, so the next EnsureConnectedAsync evicts the provider's cached,
    /// closed client before asking for one.
    /// </summary>
    private volatile bool _evictBeforeConnect;

    public HistorianRealtimeDataService(
        string sourceId,
        HistorianSourceProvider sourceProvider,
        IRealtimeDataBroadcaster broadcaster,
        CancellationToken appStoppingCt,
        ILogger<HistorianRealtimeDataService> logger)
    {
        _sourceId = sourceId;
        _sourceProvider = sourceProvider;
        _broadcaster = broadcaster;
        _appStoppingCt = appStoppingCt;
        _logger = logger;
    }

    /// <summary>
    /// Registers the hub link for the client now live, retiring the link for the client it replaces. A
    /// reconnect hands over to a fresh connection, so the old link is detached and its now closed
    /// connection is never probed again.
    /// </summary>
    private void AttachHub(Client client)
    {
        var next = new HistorianHubLink(client);
        // The atomic swap means each replaced link is seen, and detached, by one caller only.
        var previous = Interlocked.Exchange(ref _hubLink, next);
        if (previous is not null)
        {
            _sourceProvider.Connection.Detach(previous);
        }

        _sourceProvider.Connection.Attach(next);
    }

    public async Task<Result> SubscribeAsync(string connectionId, ItemReference item, CancellationToken ct)
    {
        var client = await EnsureConnectedAsync(ct);
        if (client is null)
        {
            return Result.Failure(Error.EntityNotFound("Source", item.Id));
        }

        var binding = HistorianBindings.From(item);
        await _subscriptionGate.WaitAsync(ct);
        try
        {
            try
            {
                // The upstream subscribe happens before the connection is recorded. A failure
                // therefore leaves _subscriptions unchanged, and the exception reaches the caller.
                // A repeat subscribe from the same connection calls upstream again, but TryAdd
                // leaves the set as it was.
                await client.Subscribe(binding.Dataset, binding.Item, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to subscribe to {Dataset}/{Item}.", binding.Dataset, binding.Item);
                throw;
            }

            _subscriptions.GetOrAdd(item, _ => new ConcurrentDictionary<string, byte>()).TryAdd(connectionId, 0);
        }
        finally
        {
            _subscriptionGate.Release();
        }

        return Result.Success();
    }

    public async Task<Result> UnsubscribeAsync(string connectionId, ItemReference item, CancellationToken ct)
    {
        await _subscriptionGate.WaitAsync();
        try
        {
            // An unknown item or connection ID is not an error, and success is still returned.
            if (_subscriptions.TryGetValue(item, out var connectionIds))
            {
                connectionIds.TryRemove(connectionId, out _);
                // Only the last connection to leave an item removes it and unsubscribes upstream.
                // For example, with A and B on an item, A leaving only shrinks the set, and B
                // leaving ends the upstream subscription.
                if (connectionIds.IsEmpty)
                {
                    _subscriptions.TryRemove(item, out _);
                    // While disconnected there is no client to call, but removing the entry
                    // already keeps the reconnect loop from restoring it.
                    if (_client is { } client)
                    {
                        var binding = HistorianBindings.From(item);
                        try
                        {
                            await client.Unsubscribe(binding.Dataset, binding.Item, ct);
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged and not rethrown, because the local entry is
                            // already gone.
                            _logger.LogWarning(ex, "Failed to unsubscribe from {Dataset}/{Item}.", binding.Dataset, binding.Item);
                        }
                    }
                }
            }
        }
        finally
        {
            _subscriptionGate.Release();
        }

        return Result.Success();
    }

    public async Task UnsubscribeAllAsync(string connectionId, CancellationToken ct)
    {
        // Matching items are snapshotted first; the parallel UnsubscribeAsync calls then run one
        // at a time through _subscriptionGate.
        var items = _subscriptions
            .Where(kv => kv.Value.ContainsKey(connectionId))
            .Select(kv => kv.Key)
            .ToList();
        await Task.WhenAll(items.Select(item => UnsubscribeAsync(connectionId, item, ct)));
    }

    private async Task<Client?> EnsureConnectedAsync(CancellationToken ct)
    {
        var existing = _client;
        if (existing is not null)
        {
            return existing;
        }

        await _connectGate.WaitAsync(ct);
        try
        {
            // Re-checked under the gate, because another caller may have connected while this one
            // waited.
            var client = _client;
            if (client is not null)
            {
                return client;
            }

            if (_evictBeforeConnect)
            {
                // The cached client is closed; evict it so GetClient builds a fresh one.
                await _sourceProvider.EvictAsync();
            }

            var newClient = _sourceProvider.GetClient();
            try
            {
                // OnClientDataChanged is wired in at connect time, so every update from this
                // client goes to the broadcaster.
                await newClient.ConnectAsync(OnClientDataChanged, ct);
                _evictBeforeConnect = false;
                _logger.LogInformation("Historian realtime connected.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Historian realtime connect failed.");
                // On failure _client stays null and _evictBeforeConnect keeps its value, so the
                // next caller tries again.
                throw;
            }

            // The handler is added only after a successful connect and compares against this exact
            // client, so a late close from a replaced client cannot null out its successor.
            newClient.ConnectionClosed += _ =>
            {
                Interlocked.CompareExchange(ref _client, null, newClient);
                OnClientConnectionClosed();
            };
            // Published only after the connect, so fast-path readers never see a client that is
            // still connecting.
            _client = newClient;
            AttachHub(newClient);
            return newClient;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private void OnClientDataChanged(HubResponse response)
    {
        var item = new ItemReference(_sourceId, HistorianBindings.ToElement(new HistorianBinding(
            response.Dataset,
            response.Tagname)));
        // The value arrives boxed. The two as casts fill the numeric slot only for a double and
        // the text slot only for a string; any other type leaves both null.
        var tvq = new TVQ(
            response.TVQ.Timestamp,
            response.TVQ.Value as double?,
            response.TVQ.Value as string,
            null,
            null,
            null,
            response.TVQ.Quality);

        // The callback is synchronous, so the broadcast is not awaited. The continuation runs only
        // on a fault, and it logs the fault.
        _broadcaster.BroadcastAsync(item, tvq).ContinueWith(task =>
        {
            _logger.LogError(task.Exception, "Error broadcasting realtime data");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OnClientConnectionClosed()
    {
        // After DisposeAsync, a close event must not start a reconnect.
        if (_disposed)
        {
            return;
        }

        _evictBeforeConnect = true;

        // Retain subscriptions so they can be restored after reconnect. Only spawn one loop.
        if (Interlocked.CompareExchange(ref _reconnectLoop, null, null) is not null)
        {
            return;
        }

        // With nothing to restore, no loop starts; the flag set above makes the next subscribe
        // evict and reconnect instead.
        if (_subscriptions.IsEmpty)
        {
            return;
        }

        _logger.LogWarning("Historian connection lost; reconnecting.");
        _ = ReconnectAndResubscribeAsync();
    }

    private async Task ReconnectAndResubscribeAsync()
    {
        // Linked to application stopping, so shutdown, or DisposeAsync cancelling it, ends the
        // delay and any in-flight connect.
        var loop = CancellationTokenSource.CreateLinkedTokenSource(_appStoppingCt);
        var previous = Interlocked.Exchange(ref _reconnectLoop, loop);
        previous?.Cancel();
        previous?.Dispose();

        var attempt = 0;
        try
        {
            while (!loop.IsCancellationRequested)
            {
                // The backoff doubles from 2 seconds and caps at 30. Attempts 0 to 4 wait 2, 4, 8
                // and 16 seconds, then 30 (2^5 = 32, capped), and every later attempt waits 30.
                var delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, attempt + 1), 30));
                try
                {
                    await Task.Delay(delay, loop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    _logger.LogInformation("Rebuilding Historian connection (attempt {Attempt}).", attempt + 1);
                    // Evicts on every attempt, so GetClient never hands back the closed client or
                    // the one from a failed attempt.
                    await _sourceProvider.EvictAsync();
                    var client = _sourceProvider.GetClient();
                    await client.ConnectAsync(OnClientDataChanged, loop.Token);
                    _client = client;
                    client.ConnectionClosed += _ =>
                    {
                        Interlocked.CompareExchange(ref _client, null, client);
                        OnClientConnectionClosed();
                    };
                    AttachHub(client);

                    // The connection ID sets are left untouched, so existing subscribers keep
                    // receiving data without subscribing again.
                    var subscribed = _subscriptions.Keys.ToList();
                    await Task.WhenAll(subscribed.Select(item =>
                    {
                        var binding = HistorianBindings.From(item);
                        return client.Subscribe(binding.Dataset, binding.Item, loop.Token);
                    }));

                    _logger.LogInformation(
                        "Historian reconnected and resubscribed {Count} item(s).",
                        subscribed.Count);
                    return;
                }
                catch (Exception ex) when (!loop.Token.IsCancellationRequested)
                {
                    // The filter lets a failure after cancellation leave the method instead of
                    // counting as an attempt. Only failures while the loop is still running raise
                    // the backoff.
                    _logger.LogWarning(ex, "Historian reconnect attempt {Attempt} failed.", attempt + 1);
                    attempt++;
                }
            }
        }
        finally
        {
            // Clears the field only if it still holds this loop, so a newer loop stays registered.
            Interlocked.CompareExchange(ref _reconnectLoop, null, loop);
            loop.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Set first, so a close event raised during teardown does not start a reconnect.
        _disposed = true;

        var link = Interlocked.Exchange(ref _hubLink, null);
        if (link is not null)
        {
            _sourceProvider.Connection.Detach(link);
        }

        var loop = Interlocked.Exchange(ref _reconnectLoop, null);
        loop?.Cancel();
        loop?.Dispose();
        // The client is only dropped, not disposed; the provider keeps and disposes the shared
        // instance.
        _client = null;
        _subscriptions.Clear();
        _connectGate.Dispose();
        return ValueTask.CompletedTask;
    }
}
