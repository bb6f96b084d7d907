using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.Abstractions;

/// <summary>
/// Remembers the last connection state a collector reported, so <c>IPluginInstance.OnStatusRequest</c>
/// can answer from the latest known state instead of re-deriving it from vendor client flags.
/// A message bus is connectionless: the client stays "connected" long after the broker (or
/// data source, or server) has gone away, so status has to come from the collector's own
/// connect/retry/disconnect transitions rather than from those flags.
/// </summary>
public sealed class CollectorConnectionTracker
{
    private readonly IPluginConnectionReporter _reporter;
    /// <summary>
    /// Volatile so a status request on another thread sees the latest state written by Report
    /// without locking; it starts as Connecting with no message.
    /// </summary>
    private volatile PluginConnectionResult _last = PluginConnectionResult.Connecting(null);

    /// <param name="reporter">The sink every transition is forwarded to; must not be null.</param>
    public CollectorConnectionTracker(IPluginConnectionReporter reporter)
    {
        _reporter = reporter;
    }

    /// <summary>The most recently reported state, or <c>Connecting</c> before any report.</summary>
    public PluginConnectionResult Last => _last;

    /// <summary>Forwards the result to the wired reporter and remembers it as the latest state.</summary>
    public void Report(PluginConnectionResult result)
    {
        // The state is stored before forwarding, so a reader triggered by the reporter already
        // sees this result as Last.
        _last = result;
        _reporter.Report(result);
    }

    /// <summary>
    /// The last reported result, except that while it is <c>Connecting</c> a new
    /// <c>Connecting</c> result carrying <paramref name="whenStale"/> is returned instead.
    /// </summary>
    public PluginConnectionResult LastOrConnecting(string whenStale)
    {
        // Any message carried by an earlier Connecting result is replaced by whenStale;
        // non-Connecting states are returned as stored.
        return _last.State == PluginConnectionState.Connecting
            ? PluginConnectionResult.Connecting(whenStale)
            : _last;
    }
}
