namespace Selravo.Pulse.Domain.Gage;

/// <summary>Whom a usage charge is counted against.</summary>
public enum UsageScope
{
    Client,
    User,
}

/// <summary>
/// One usage deduction queued for a client or user, counted against one metric key within its window.
/// </summary>
public sealed class UsageCharge
{
    /// <summary>
    /// Together with ScopeId, this picks whose counter is charged, so the same id under Client and
    /// User refers to separate counters.
    /// </summary>
    public UsageScope Scope { get; init; }
    public required string ScopeId { get; init; }
    public required string MetricKey { get; init; }
    public double Amount { get; init; }
    /// <summary>
    /// Not nullable, unlike Metric.Window, so every queued charge carries a concrete window.
    /// </summary>
    public TimeSpan Window { get; init; }
}
