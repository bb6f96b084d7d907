/*
 * Turns a plugin instance's runtime record into a display status, then into a short operator label
 * and an optional reason. ToStatus fills the record and sets Overall through Derive. Summary
 * combines Label and Reason, so the Overall string decides both the wording and which reason field
 * is shown.
 */
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;

namespace Selravo.Core.Plugins;

public static class PluginStatusMapper
{
    /// <summary>
    /// With no runtime yet, every detail is null and both state and overall read Starting when
    /// enabled or Disabled when not, so Reason gives null.
    /// </summary>
    public static PluginInstanceStatus ToStatus(PluginInstanceRuntime? runtime, bool enabled) => runtime is null
        ? new PluginInstanceStatus(enabled ? nameof(PluginInstanceState.Starting) : nameof(PluginInstanceState.Disabled),
            null, null, null, null, null, null, null, null,
            enabled ? nameof(PluginInstanceState.Starting) : nameof(PluginInstanceState.Disabled))
        : new PluginInstanceStatus(
            runtime.State.ToString(),
            runtime.FailureReason,
            runtime.NextAttemptUtc,
            runtime.RunningSince,
            runtime.Connection?.ToString(),
            runtime.ConnectionReason,
            runtime.FailedSince,
            runtime.HealthReason,
            runtime.UnhealthySince,
            Derive(runtime.State, runtime.Connection));

    /// <summary>
    /// Values not listed pass through unchanged; Connecting stays "Connecting".
    /// </summary>
    public static string Label(string overall) => overall switch
    {
        nameof(PluginInstanceState.Disabled) => "Stopped",
        nameof(PluginInstanceState.Failed) => "Connection Fault",
        nameof(PluginInstanceState.Faulted) => "Config Fault",
        _ => overall
    };

    /// <summary>
    /// Instance failures read FailureReason, while overall states Derive takes from the connection
    /// read ConnectionReason.
    /// </summary>
    public static string? Reason(PluginInstanceStatus status) => status.Overall switch
    {
        nameof(PluginInstanceState.Faulted) or nameof(PluginInstanceState.Suspended) => status.FailureReason,
        nameof(PluginInstanceState.Connecting) or nameof(PluginInstanceState.Failed) or nameof(PluginInstanceState.Running) => status.ConnectionReason,
        _ => null
    };

    public static string Summary(PluginInstanceStatus status)
    {
        var reason = Reason(status);
        // Overall Failed with reason "timeout" gives "Connection Fault (timeout)"; an empty reason
        // leaves only the label.
        return string.IsNullOrEmpty(reason) ? Label(status.Overall) : $"{Label(status.Overall)} ({reason})";
    }

    // Overall: a running instance reports its connection state; any other state is reported as it is.
    private static string Derive(PluginInstanceState state, PluginConnectionState? connection) => state switch
    {
        PluginInstanceState.Running => connection switch
        {
            null or PluginConnectionState.Retrying => nameof(PluginInstanceState.Connecting),
            PluginConnectionState.Failed => nameof(PluginInstanceState.Failed),
            _ => nameof(PluginInstanceState.Running)
        },
        _ => state.ToString()
    };
}
