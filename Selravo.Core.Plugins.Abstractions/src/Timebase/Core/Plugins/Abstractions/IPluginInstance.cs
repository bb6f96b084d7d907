using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>Lifecycle state for a loaded plugin.</summary>
public enum PluginInstanceState
{
    /// <summary>
    /// Member order fixes the underlying values, Disabled being 0; a default-initialised state
    /// therefore reads as Disabled, and reordering changes any stored or compared numbers.
    /// </summary>
    Disabled,
    Starting,
    Running,
    Faulted,
    Stopping,

    /// <summary>
    /// A hold rather than a destination: the host refuses every operation that
    /// would change the plugin, and keeps the instance alive so the decision to
    /// release it stays with the operator rather than with an error path.
    /// </summary>
    Suspended,

    /// <summary>Running, with its connection not yet made or being retried.</summary>
    Connecting,

    /// <summary>Running, with its connection failed.</summary>
    Failed,

    /// <summary>Faulted and waiting for its next retry.</summary>
    CoolingDown,

    /// <summary>Faulted with no retries left.</summary>
    RetryExhausted,

    /// <summary>Known to the host, with nothing to run.</summary>
    Idle,

    /// <summary>Set up, not yet running.</summary>
    Configured,
}

/// <summary>Plugin-facing lifecycle surface.</summary>
public interface IPluginInstance : IAsyncDisposable
{
    /// <summary>
    /// Start takes a token while stopping goes through DisposeAsync, so teardown is the disposal
    /// path rather than a separate method.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);
}
