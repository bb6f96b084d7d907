using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Optional capability probe for plugins that have a connection state to
/// report — not every plugin does, and pretending otherwise is exactly the
/// lie the admin UI must not tell.
///
/// <para>"The plugin is running" is a statement about a host process; "we are
/// reaching the external thing" is a statement about the world, and the two
/// diverge constantly. A cloud connector can be <i>Running</i> with its socket
/// closed and its retry timer backing off.</para>
///
/// <para>Deliberately separate from <see cref="IPluginInstance"/>, not part of
/// it: an instance is what the host supervises, and a probe is a read that must
/// stay cheap to call and is the plugin's business rather than the host's.</para>
/// </summary>
public interface IConnectablePlugin
{
    /// <summary>
    /// What the link currently is. Expected to be a state read, not a live test
    /// — use <see cref="PluginConnectionState.Connecting"/> while a probe
    /// genuinely has nothing to read yet, rather than blocking the operator's
    /// page on the external system.
    /// </summary>
    Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken);
}
