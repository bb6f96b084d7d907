namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Connecting is the first member and so the default value; an uninitialised result reads as a link
/// still being established.
/// </summary>
public enum PluginConnectionState
{
    Connecting,
    Connected,

    /// <summary>
    /// The last thing measured against the external system failed.
    /// </summary>
    Failed,

    /// <summary>
    /// The plugin keeps a connection, but its instance is not in a state to be
    /// asked.
    /// </summary>
    NotApplicable,

    /// <summary>No connection and not trying for one.</summary>
    NotChecked,

    /// <summary>Connected, but working with a stated limitation.</summary>
    Degraded,

    /// <summary>
    /// Failing within the host's grace period: the plugin is still trying, and the host holds off
    /// calling it failed.
    /// </summary>
    Retrying,
}
