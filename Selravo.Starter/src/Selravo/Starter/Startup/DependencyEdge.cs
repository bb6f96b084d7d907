namespace Selravo.Starter.Startup;

/// <summary>
/// One declared dependency of a service on its parent: what the parent must reach, how that is
/// probed, how long the dependent waits at most, and what the dependent does when the parent stops.
/// </summary>
public sealed record DependencyEdge(
    string ParentId,
    DependencyCondition Condition,
    ReadinessProbeKind Probe,
    TimeSpan Timeout,
    OnParentStopAction OnParentStop);
