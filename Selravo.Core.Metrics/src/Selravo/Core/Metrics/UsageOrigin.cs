namespace Selravo.Core.Metrics;

/// <summary>
/// What made a <see cref="MetricUsage"/> change.
/// </summary>
public enum UsageOrigin
{
    /// <summary>
    /// Set by <see cref="IUsageTracker.Seed"/>.
    /// </summary>
    Seeded,

    /// <summary>
    /// Moved by a tracked operation: <see cref="IUsageTracker.Increment"/>
    /// </summary>
    Mutated,

    /// <summary>
    /// Set by <see cref="IUsageTracker.Reconcile"/>.
    /// </summary>
    Reconciled,
}
