using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Plugins;

/// <summary>
/// Periodically re-checks pending plugin <see cref="PluginLoadContext"/> unloads, forcing a
/// <c>GC.Collect(2, Forced, blocking: true)</c> before each check. Unloading is cooperative: if any live
/// reachable handle still pins a type/instance from within a plugin context,
/// <see cref="System.Runtime.Loader.AssemblyLoadContext.Unload"/> is accepted but the GC can't actually
/// collect the context until that handle is gone. Without this watchdog, abandoned contexts otherwise
/// only get their second-stage GC nudges when something else happens to drive a collection on its own.
/// Before each GC pass, an optional caller-supplied pre-sweep hook runs first (see the constructor's
/// <c>onBeforeSweep</c> parameter) so host-level retirement bookkeeping that drops tracked Instance
/// references can land before we attempt collection, and logs any context that stays alive past
/// <c>deadline</c> so a non-collectible leak is visible instead of silently accumulating.
/// </summary>
public sealed class PluginUnloadWatchdog : IAsyncDisposable
{
    /// <summary>
    /// Age is measured from Track, so a context queued at 0s with a 30s deadline warns on the first
    /// sweep after 30s, not exactly at 30s.
    /// </summary>
    private readonly TimeSpan _deadline;
    private readonly ILogger _log;
    /// <summary>
    /// Holds only weak references, so tracking a context never keeps it alive itself.
    /// </summary>
    private readonly List<PendingUnload> _pending = new();
    private readonly object _lock = new();
    private readonly Timer _timer;
    private readonly Action? _onBeforeSweep;
    private bool _disposed;

    public PluginUnloadWatchdog(TimeSpan interval, TimeSpan deadline, ILogger log, Action? onBeforeSweep = null)
    {
        _deadline = deadline;
        _log = log;
        _onBeforeSweep = onBeforeSweep;
        // The first sweep fires after one interval, then repeats every interval on a thread-pool
        // thread.
        _timer = new Timer(_ => Sweep(), null, interval, interval);
    }

    public void Track(PluginLoadContext alc, string typeName, long version)
    {
        // After disposal no sweep will ever run again, so new entries would never be removed or
        // reported.
        if (_disposed) return;
        // QueuedAt is taken before the lock so waiting on a concurrent sweep does not shorten the
        // measured age.
        var entry = new PendingUnload(new WeakReference(alc), typeName, version, DateTimeOffset.UtcNow);
        lock (_lock)
        {
            _pending.Add(entry);
        }
    }

    /// <summary>
    /// Snapshots the state of every context Track has been handed, in queue order. Safe to call from any
    /// thread; takes the same lock Sweep does while enumerating.
    /// </summary>
    public IReadOnlyList<UnloadingContextStatus> GetStatuses()
    {
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            return _pending.Select(p => new UnloadingContextStatus(
                p.TypeName,
                p.Version,
                (now - p.QueuedAt).TotalSeconds,
                p.WeakRef.IsAlive)).ToArray();
        }
    }

    /// <summary>
    /// Runs one sweep immediately, on the caller's thread. The background timer already drives sweeps on
    /// its own; this exists so a deterministic test can drive a GC attempt without waiting out the timer.
    /// </summary>
    public void SweepNow() => Sweep();

    private void Sweep()
    {
        if (_disposed) return;

        // A failing hook must not stop collection or deadline reporting, so it is logged and the
        // sweep goes on.
        try
        {
            _onBeforeSweep?.Invoke();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pre-sweep retirement check threw; continuing with the sweep.");
        }

        // The first collection queues finalizers; waiting for them and collecting again frees
        // objects those finalizers released, which can be what still holds a context.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true);
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Forced, blocking: true);

        lock (_lock)
        {
            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var p = _pending[i];
                if (!p.WeakRef.IsAlive)
                {
                    _log.LogInformation(
                        "Plugin load context for type {TypeName} (v{Version}) unloaded after {Seconds:F1}s",
                        p.TypeName, p.Version, (DateTimeOffset.UtcNow - p.QueuedAt).TotalSeconds);
                    _pending.RemoveAt(i);
                    continue;
                }

                // Each entry warns once; it stays in the list and is still reported by GetStatuses
                // until it finally collects.
                if (DateTimeOffset.UtcNow - p.QueuedAt > _deadline && !p.WarnedAtDeadline)
                {
                    _log.LogWarning(
                        "Plugin load context for type {TypeName} (v{Version}) is still alive {Seconds:F1}s after Unload(); likely rooted by a static field, unreleased event handler, or unstopped thread inside the plugin.",
                        p.TypeName, p.Version, (DateTimeOffset.UtcNow - p.QueuedAt).TotalSeconds);
                    // Records are immutable, so the flagged copy replaces the entry in place.
                    _pending[i] = p with { WarnedAtDeadline = true };
                }
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        // The timer may already have a sweep queued; the flag makes such a late callback return
        // early.
        _disposed = true;
        _timer.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed record PendingUnload(WeakReference WeakRef, string TypeName, long Version,
        DateTimeOffset QueuedAt, bool WarnedAtDeadline = false);
}

/// <summary>
/// A point-in-time view of one plugin load context the watchdog is still tracking. The
/// watchdog tracks each context it sweeps with a <see cref="WeakReference"/> until it finally
/// collects, so this is how an otherwise-invisible leak (`Unload()` accepted but the GC can't
/// collect the context yet) gets surfaced to operators instead of silently accumulating.
/// </summary>
/// <param name="TypeName">The plugin's concrete type name, as recorded when its context was tracked for unloading.</param>
/// <param name="Version">The handle version that context was tracked against.</param>
/// <param name="AgeSeconds">Seconds since the context was queued for unloading.</param>
/// <param name="IsAlive">True while the context still can't be collected (a rooted static field, an
/// unreleased event handler, or an unstopped thread inside the plugin is typically why).</param>
public sealed record UnloadingContextStatus(
    string TypeName,
    long Version,
    double AgeSeconds,
    bool IsAlive);
