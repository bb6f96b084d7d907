namespace Selravo.Portal.Client;

/// <summary>
/// Lets a component that detects new information the Portal needs ask
/// for an announce sooner than its timer. A service asks for one the
/// moment it sees a change; the announce worker then announces at once
/// instead of waiting out the rest of the interval, and through the
/// same announce path as its timer, so what is sent is what the worker
/// already knows about itself.
///
/// Asking is safe at any rate. However often a service raises the
/// signal, the Portal is held to at most one announce every
/// <see cref="MinimumInterval"/> per worker, so a chatty service cannot
/// turn an edge-triggered announce into a storm.
///
/// Where there is no announce worker, the signal asks nothing of
/// anything: a service runs and is tested the same with or without
/// one.
/// </summary>
public sealed class AnnounceTrigger
{
    /// <summary>
    /// The 1/5 min ceiling: an announce every five minutes at most.
    /// </summary>
    public static readonly System.TimeSpan MinimumInterval = System.TimeSpan.FromMinutes(5);

    /// <summary>
    /// Injected so a test can move time by hand and see the five-minute ceiling hold or lapse
    /// without waiting it out.
    /// </summary>
    private readonly System.TimeProvider _time;
    private readonly System.Object _gate = new();
    private readonly System.Collections.Generic.List<AnnounceSubscription> _subscribers = new();
    /// <summary>
    /// MinValue lets the very first signal pass, since any real time minus it far exceeds the
    /// interval.
    /// </summary>
    private System.DateTimeOffset _lastReleased = System.DateTimeOffset.MinValue;

    public AnnounceTrigger(System.TimeProvider? time = null)
    {
        _time = time ?? System.TimeProvider.System;
    }

    /// <summary>
    /// Asks for an announce. Returns whether the signal was passed on,
    /// so a caller and its tests can tell an asked-for announce from
    /// one the rate limit held back.
    /// </summary>
    public bool Signal()
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // The window counts from the last signal passed on, not the last one asked for, so a
            // steady stream of refused signals never pushes the next release further out.
            if (now - _lastReleased < MinimumInterval)
            {
                return false;
            }

            // Stamped before the subscribers are released and under the same lock, so two
            // concurrent signals cannot both pass the check.
            _lastReleased = now;
            // Released while holding the gate, so a subscriber added or removed mid-signal waits
            // rather than changing the list during the loop.
            foreach (var subscriber in _subscribers)
            {
                subscriber.Release();
            }

            return true;
        }
    }

    /// <summary>
    /// Subscribes to the signal. Dispose to unsubscribe; a subscriber
    /// that leaves is not announced to.
    /// </summary>
    public AnnounceSubscription Subscribe()
    {
        var subscription = new AnnounceSubscription(this);
        lock (_gate)
        {
            _subscribers.Add(subscription);
        }

        return subscription;
    }

    /// <summary>
    /// The subscription an announce worker uses, or a detached one where
    /// no trigger is registered. Resolved, never required.
    /// </summary>
    public static AnnounceSubscription SubscribeFrom(System.IServiceProvider? services)
    {
        // A missing provider or an unregistered trigger both give a detached subscription, which
        // is never released and so only ever times out.
        return services?.GetService(typeof(AnnounceTrigger)) is AnnounceTrigger trigger
            ? trigger.Subscribe()
            : AnnounceSubscription.Detached();
    }

    internal void Unsubscribe(AnnounceSubscription subscription)
    {
        lock (_gate)
        {
            _subscribers.Remove(subscription);
        }
    }
}

/// <summary>
/// One announce worker's subscription to the trigger.
///
/// A signal releases the subscriber's wait rather than starting an
/// announce itself: an announce is only ever made by the worker's own
/// announce path, which reads what the worker knows at that moment,
/// whichever caused it.
/// </summary>
public sealed class AnnounceSubscription : System.IDisposable
{
    private readonly AnnounceTrigger? _owner;
    /// <summary>
    /// Capped at one: however many signals land between waits, the worker wakes once for them.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _signalled = new(0, 1);

    internal AnnounceSubscription(AnnounceTrigger? owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// A subscription attached to nothing, for a service with no
    /// announce worker and so nothing to wake.
    /// </summary>
    public static AnnounceSubscription Detached() => new(null);

    /// <summary>
    /// Runs under the trigger's lock; a full or disposed semaphore is swallowed so one subscriber
    /// cannot stop the rest from being released.
    /// </summary>
    internal void Release()
    {
        try
        {
            // One saved announce is enough: the worker is asked how it
            // is, not told what the service found out.
            _signalled.Release();
        }
        catch (System.Threading.SemaphoreFullException)
        {
        }
        catch (System.ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Waits for a signal, with the interval as the longest the worker
    /// is asked to wait, so an idle service is still described on that
    /// cadence. Returns whether it was signalled rather than timed out.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> WaitAsync(System.TimeSpan max, System.Threading.CancellationToken ct, System.TimeProvider? time = null)
    {
        using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        var signalled = _signalled.WaitAsync(linked.Token);
        // Both waits share one linked token, so cancelling it ends whichever did not win as well
        // as honouring the caller's token.
        var timeout = System.Threading.Tasks.Task.Delay(max, time ?? System.TimeProvider.System, linked.Token);
        try
        {
            var winner = await System.Threading.Tasks.Task.WhenAny(signalled, timeout);
            // Let the loser go, so a signal arriving later finds the
            // subscription waiting rather than holding a stale slot.
            linked.Cancel();
            // Rethrows the winner's cancellation when the caller's token ended the wait.
            await winner;
            // A signal and a timeout that finish together count as whichever WhenAny reports
            // first.
            return ReferenceEquals(winner, signalled);
        }
        finally
        {
            linked.Cancel();
        }
    }

    public void Dispose()
    {
        // Unsubscribed before disposing, so a signal cannot release a disposed semaphore from the
        // list; one that races in anyway is swallowed by Release.
        _owner?.Unsubscribe(this);
        _signalled.Dispose();
    }
}
