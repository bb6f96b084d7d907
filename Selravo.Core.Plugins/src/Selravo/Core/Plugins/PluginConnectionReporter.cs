namespace Selravo.Core.Plugins;

using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Records a plugin instance's <b>connection state</b> into the runtime, so the UI shows <i>connecting…</i>
/// then connected or not — separate from running and operational status.
/// </summary>
public sealed class PluginConnectionReporter : IPluginConnectionReporter
{
    private readonly PluginRuntimeStore _store;
    private readonly string _instanceId;
    private readonly ILogger? _log;

    /// <summary>Writes connection state for one instance into <paramref name="store"/>.</summary>
    /// <param name="store">The shared runtime store.</param>
    /// <param name="instanceId">The server-minted instance being reported.</param>
    /// <param name="log">Logging.</param>
    public PluginConnectionReporter(PluginRuntimeStore store, string instanceId, ILogger? log = null)
    {
        _store = store;
        _instanceId = instanceId;
        _log = log;
    }

    /// <inheritdoc />
    public void Report(PluginConnectionResult result)
    {
        // SetConnection returns false when nothing changed, so repeated identical reports stay out
        // of the log.
        if (!_store.SetConnection(_instanceId, result.State, result.Reason, result.Definitive)) return;

        // Logs on the reported state, not the stored one, unlike the monitor, so the message
        // follows what the plugin said.
        switch (result.State)
        {
            case PluginConnectionState.Failed:
                _log?.LogWarning("Plugin instance '{Id}' is running but its connection failed: {Reason}", _instanceId, result.Reason);
                break;
            case PluginConnectionState.Connecting:
                _log?.LogInformation("Plugin instance '{Id}' is connecting: {Reason}",
                    _instanceId, result.Reason);
                break;
            case PluginConnectionState.Connected:
                _log?.LogInformation("Plugin instance '{Id}' is connected.", _instanceId);
                break;
        }
    }

    /// <inheritdoc />
    public void SettingsApplied()
    {
        // Logs only when the store actually restarted the connection run; the new ConnectionRun
        // makes the monitor treat the schedule as fresh and probe on its next tick.
        if (_store.RestartConnection(_instanceId))
            _log?.LogInformation("Plugin instance '{Id}' applied new connection settings; checking its connection now.", _instanceId);
    }
}
