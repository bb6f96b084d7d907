using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Core.Plugins;

/// <summary>
/// The one object a plugin instance reports its state through.
/// See <see cref="IPluginHealthReporter"/>.
///
/// Talks to the runtime store directly and logs only when the reported
/// state actually changes.
/// </summary>
public sealed class PluginHealthReporter : IPluginHealthReporter
{
    private readonly PluginRuntimeStore _store;
    private readonly string _instanceId;
    private readonly ILogger? _log;

    public PluginHealthReporter(PluginRuntimeStore store, string instanceId, ILogger? log = null)
    {
        _store = store;
        _instanceId = instanceId;
        _log = log;
    }

    public void ReportUnhealthy(string reason)
    {
        // A null, empty or whitespace reason is replaced so the store and log always get readable
        // text.
        var reason_ = string.IsNullOrWhiteSpace(reason)
            ? "Reported unhealthy without a reason."
            : reason;

        // The store returns true only on an actual state change, so repeated reports of the same
        // state write no log lines.
        if (_store.ReportUnhealthy(_instanceId, reason_))
            _log?.LogWarning(
                "Plugin instance '{Id}' is running but its work is failing: {Reason}",
                _instanceId, reason_);
    }

    public void ReportHealthy()
    {
        if (_store.ReportHealthy(_instanceId))
            _log?.LogInformation("Plugin instance '{Id}' is working again.", _instanceId);
    }
}
