namespace Selravo.Bridge.Plugins;

/// <summary>
/// Started and FailureReason are set together: a failure gives a reason, a success and an abandoned
/// shutdown give none.
/// </summary>
internal readonly record struct DeployOutcome(
    bool Started,
    string? FailureReason,
    bool Abandoned = false)
{
    public static DeployOutcome Succeeded() => new(Started: true, FailureReason: null);
    public static DeployOutcome Failed(string reason) => new(Started: false, FailureReason: reason);

    /// Reload lost the system-shutdown race - distinct from an ordinary failure.
    public static DeployOutcome ShutdownAbandoned() => new(Started: false, FailureReason: null, Abandoned: true);
}
