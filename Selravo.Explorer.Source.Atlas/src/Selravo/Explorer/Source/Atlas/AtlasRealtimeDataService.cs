namespace Selravo.Explorer.Source.Atlas;

using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using Selravo.Atlas.Client;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>
/// Realtime subscription service for a single Atlas source.
/// </summary>
internal sealed class AtlasRealtimeDataService(IAtlasValueStreams valueStreams, IRealtimeDataBroadcaster broadcaster,
    CancellationToken appStoppingCt, ILogger<AtlasRealtimeDataService> logger) : ICanSubscribeRealtime, IAsyncDisposable
{
    // Subscriptions are opened without watermarks.
    private const bool IncludeWatermarks = false;

    /// <summary>Initial delay before re-arming a value-row subscription that ended unexpectedly.</summary>
    private static readonly TimeSpan InitialReArmDelay = TimeSpan.FromSeconds(1);

    /// <summary>Cap on the re-arm delay after repeated empty subscriptions.</summary>
    private static readonly TimeSpan MaxReArmDelay = TimeSpan.FromSeconds(30);

    /// <summary>After this many consecutive instantly-empty subscriptions, re-arming stops until the next explicit re-subscribe.</summary>
    private const int MaxConsecutiveImmediateEnds = 8;

    /// <summary>
    /// Holds the per-(client, reference) subscription: the binding whose value rows the loop streams to the
    /// broadcaster, and the token source that ends that loop.
    /// </summary>
    private sealed record Subscription(AtlasBinding Binding, CancellationTokenSource Cts);

    private volatile bool _disposed;
    private readonly IAtlasValueStreams _valueStreams = valueStreams;
    private readonly IRealtimeDataBroadcaster _broadcaster = broadcaster;
    private readonly CancellationToken _appStoppingCt = appStoppingCt;
    private readonly ILogger<AtlasRealtimeDataService> _logger = logger;

    private readonly ConcurrentDictionary<(string ConnectionId, ItemReference Item), Subscription>
        _subscriptions = new();

    /// <inheritdoc/>
    public Task<Result> SubscribeAsync(string connectionId, ItemReference item, CancellationToken ct)
    {
        // Subscribing after disposal throws, so no loop starts that DisposeAsync would never
        // cancel.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A reference that carries no readable binding cannot be subscribed.
        AtlasBinding binding;
        try
        {
            binding = AtlasBindings.From(item);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "AtlasRealtimeDataService: failed to read binding for item '{ItemId}'.",
                item.Id);
            // A reference whose binding cannot be read is reported as not found rather than
            // thrown, so one bad reference does not fault the caller.
            return Task.FromResult(Result.Failure(Error.EntityNotFound("Source", item.Id)));
        }

        var key = (connectionId, item);
        // The subscription's token is linked only to application shutdown, not to the caller's
        // token, so the loop outlives this call and ends on unsubscribe, replacement, disposal or
        // shutdown.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(_appStoppingCt);
        var subscription = new Subscription(binding, linked);

        // A re-subscribe for the same key REPLACES the stored subscription;
        // cancel the displaced one so its detached loop stops rather than streaming (and leaking) underneath.
        Subscription? displaced = null;
        // The update delegate can run more than once under contention; only the value from its
        // final run is stored, so displaced ends up as the subscription that was actually
        // replaced.
        _ = _subscriptions.AddOrUpdate(key, subscription,
            (_, old) => { displaced = old; return subscription; });

        if (displaced is not null)
        {
            displaced.Cts.Cancel();
            displaced.Cts.Dispose();
        }

        // Started without being awaited: the call returns success as soon as the loop is started,
        // and the loop reports its own failures through logging.
        _ = RunSubscriptionLoopAsync(connectionId, item, subscription);

        return Task.FromResult(Result.Success());
    }

    /// <inheritdoc/>
    public Task<Result> UnsubscribeAsync(string connectionId, ItemReference item, CancellationToken ct)
    {
        // Removing first and then cancelling means the loop's identity check finds no entry and
        // stops even if it is between attempts.
        if (_subscriptions.TryRemove((connectionId, item), out var subscription))
        {
            subscription.Cts.Cancel();
            subscription.Cts.Dispose();
        }

        return Task.FromResult(Result.Success());
    }

    /// <inheritdoc/>
    public Task UnsubscribeAllAsync(string connectionId, CancellationToken ct)
    {
        // The keys are copied with ToList before removal, so entries are not removed while the
        // dictionary is being enumerated.
        foreach (var key in _subscriptions.Keys.Where(k => k.ConnectionId == connectionId).ToList())
        {
            if (_subscriptions.TryRemove(key, out var subscription))
            {
                subscription.Cts.Cancel();
                subscription.Cts.Dispose();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps one (client, reference) value-row subscription alive for the lifetime of the entry: runs the
    /// streaming loop and, if it ends on its own, waits briefly and re-subscribes — until the entry is
    /// unsubscribed/cancelled, disposed, or replaced by a newer subscription (so only one loop ever runs per
    /// (client, reference)).
    /// </summary>
    private async Task RunSubscriptionLoopAsync(string connectionId, ItemReference item, Subscription subscription)
    {
        var key = (connectionId, item);
        var binding = subscription.Binding;
        var ct = subscription.Cts.Token;
        var reArmDelay = InitialReArmDelay;
        var consecutiveImmediateEnds = 0;

        // State per attempt: reArmDelay starts at 1 s and doubles after each empty end (1, 2, 4,
        // 8, 16, then capped at 30 s), and the eighth consecutive empty end stops the loop.
        while (!ct.IsCancellationRequested)
        {
            var yieldedAnyRow = false;

            try
            {
                // Every value row received is converted to samples and forwarded to the broadcaster.
                await foreach (var rowSet in _valueStreams.SubscribeToInstancePropertyAsync(
                                   binding.Branch, binding.Domain, binding.InstanceElementId, binding.PropertyUri,
                                   IncludeWatermarks, ct).ConfigureAwait(false))
                {
                    yieldedAnyRow = true;

                    foreach (var sample in AtlasValueRows.Read(rowSet, binding.PropertyUri))
                    {
                        // A sample without its own timestamp takes the row set's T, and quality is
                        // clamped into 0..255 so the byte cast cannot wrap; for example, 300
                        // becomes 255 and -1 becomes 0.
                        var tvq = new TVQ(
                            new DateTime(sample.TimestampTicks ?? rowSet.T, DateTimeKind.Utc),
                            sample.Value,
                            sample.StringValue,
                            null,
                            null,
                            null,
                            (byte)Math.Clamp(sample.Quality, 0, byte.MaxValue));

                        try
                        {
                            // A failed broadcast is logged and skipped so that one bad send does
                            // not end the stream for the remaining samples.
                            await _broadcaster.BroadcastAsync(item, tvq, ct).ConfigureAwait(false);
                        }
                        catch (Exception broadcastEx)
                        {
                            this._logger.LogError(broadcastEx,
                                "AtlasRealtimeDataService: error broadcasting realtime data for item '{ItemId}'.",
                                item.Id);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this subscription's own token ends the loop; any other
                // cancellation falls through to the re-arm path.
                break;
            }
            catch (Exception ex) when (yieldedAnyRow || consecutiveImmediateEnds == 0)
            {
                // A stream that had delivered rows, or the first failed attempt, is logged as a warning;
                // repeated immediately-empty failures are logged at Debug in the next arm.
                this._logger.LogWarning(ex,
                    "AtlasRealtimeDataService: subscription stream for item '{ItemId}' ended unexpectedly; re-arming.",
                    item.Id);
            }
            catch (Exception ex)
            {
                this._logger.LogDebug(ex,
                    "AtlasRealtimeDataService: subscription stream for item '{ItemId}' ended immediately again; re-arming with backoff.",
                    item.Id);
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            // Stop if this entry was unsubscribed or replaced by a newer subscription.
            if (!_subscriptions.TryGetValue(key, out var current) || !ReferenceEquals(current, subscription))
            {
                break;
            }

            if (yieldedAnyRow)
            {
                // Healthy delivery — reset the back-off.
                reArmDelay = InitialReArmDelay;
                consecutiveImmediateEnds = 0;
            }
            else
            {
                consecutiveImmediateEnds++;

                // Too many consecutive streams ended without a value row: give up until the next explicit
                // re-subscribe instead of re-arming forever.
                if (consecutiveImmediateEnds >= MaxConsecutiveImmediateEnds)
                {
                    this._logger.LogWarning(
                        "AtlasRealtimeDataService: subscription stream for item '{ItemId}' ended immediately {Count} times in a row; giving up re-arming until the next explicit re-subscribe.",
                        item.Id, consecutiveImmediateEnds);

                    // Removes the entry only if it still maps to this subscription, so a newer
                    // subscription stored concurrently is not removed.
                    _ = _subscriptions.TryRemove(new KeyValuePair<(string ConnectionId, ItemReference Item), Subscription>(key, subscription));
                    subscription.Cts.Dispose();
                    break;
                }
            }

            try
            {
                // Waits only between attempts; cancellation during the wait ends the loop without
                // starting another attempt.
                await Task.Delay(reArmDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Exponential back-off on empty completions, up to the cap.
            if (!yieldedAnyRow)
            {
                // Doubling happens after the wait, so the first retry after rows stop uses the 1 s
                // delay that was just reset.
                var next = TimeSpan.FromTicks(reArmDelay.Ticks * 2);
                reArmDelay = next > MaxReArmDelay ? MaxReArmDelay : next;
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        this._disposed = true;

        // Cancels every live loop; a loop that is blocked in a broadcast or in the stream sees the
        // cancellation through its token.
        foreach (var subscription in this._subscriptions.Values)
        {
            subscription.Cts.Cancel();
            subscription.Cts.Dispose();
        }

        this._subscriptions.Clear();

        return ValueTask.CompletedTask;
    }
}
