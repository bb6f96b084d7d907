namespace Selravo.Core.UI.Contracts;

/// <summary>
/// The status of one plug-in instance as shown to operators: the lifecycle state, its details, and
/// the overall value the UI shows.
/// </summary>
/// <param name="State">Lifecycle state name.</param>
/// <param name="FailureReason">Why the instance faulted or was suspended.</param>
/// <param name="NextAttemptUtc">When the next restart is tried.</param>
/// <param name="RunningSinceUtc">When the instance last started running.</param>
/// <param name="Connection">Connection state name, while running.</param>
/// <param name="ConnectionReason">Why the connection is in that state.</param>
/// <param name="FailedSinceUtc">Since when the connection has been failing.</param>
/// <param name="HealthReason">Why the instance reports itself unhealthy.</param>
/// <param name="UnhealthySinceUtc">Since when the instance has been unhealthy.</param>
/// <param name="Overall">The state shown: the lifecycle state, or for a running instance its connection state.</param>
[WireContract]
public sealed record PluginInstanceStatus(
    string State,
    string? FailureReason,
    DateTimeOffset? NextAttemptUtc,
    DateTimeOffset? RunningSinceUtc,
    string? Connection,
    string? ConnectionReason,
    DateTimeOffset? FailedSinceUtc,
    string? HealthReason,
    DateTimeOffset? UnhealthySinceUtc,
    string Overall);
