namespace Selravo.Collector;

/// <summary>
/// How a deployment attempt ended: started, failed with a reason, or abandoned because the
/// host is shutting down.
/// </summary>
public readonly record struct DeployOutcome(bool Started, string? FailureReason, bool Abandoned = false)
{
    /// <summary>
    /// Succeeded and Failed leave Abandoned false; only ShutdownAbandoned sets it, with neither a
    /// start nor a reason.
    /// </summary>
    public static DeployOutcome Succeeded() => new(true, null);

    public static DeployOutcome Failed(string reason) => new(false, reason);

    public static DeployOutcome ShutdownAbandoned() => new(false, null, true);
}
