namespace Selravo.Core.Metrics;

/// <summary>
/// One metric's current value, as read off an <see cref="IUsageTracker"/>.
///
/// <para><see cref="Value"/> is the <em>current absolute</em> reading, not a delta. The value moves by
/// <see cref="IUsageTracker.Increment"/>, by <see cref="IUsageTracker.Seed"/> at startup, or by
/// <see cref="IUsageTracker.Reconcile"/> against the external source of truth.</para>
///
/// <para><see cref="Origin"/> records which of those made the last change, so a reader can tell a value that was
/// counted from one that was seeded or reconciled.</para>
/// </summary>
/// <remarks>readonly: a value, not identity.</remarks>
public readonly record struct MetricUsage(string Metric, double Value, DateTimeOffset UpdatedAt, UsageOrigin Origin);
