/*
 * An immutable snapshot of one plugin instance: its state, retry bookkeeping, health and
 * connection details.
 */
using System;

namespace Selravo.Core.Plugins.Abstractions;

public sealed record PluginInstanceRuntime(
    string Id,
    string TypeName,
    PluginInstanceState State,
    string? FailureReason = null,
    DateTimeOffset? RunningSince = null,

    string ConfigHash = "",
    long BindingVersion = 0,
    DateTimeOffset? NextAttemptUtc = null,
    int ConsecutiveFailures = 0,

    string? HealthReason = null,
    DateTimeOffset? UnhealthySince = null,

    PluginConnectionState? Connection = null,
    string? ConnectionReason = null,
    DateTimeOffset? FailedSince = null,
    int ConnectionRun = 0)
{
    /// <summary>
    /// Degraded means running while carrying a health reason; an instance that is not running never
    /// counts as degraded.
    /// </summary>
    public bool IsDegraded => State == PluginInstanceState.Running && HealthReason is not null;
}
