/*
 * Defines records describing a breached metric or host and an interface that exposes current
 * breaches by metric name and notifies subscribers when they change.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Core.Licensing;

public readonly record struct MetricBreach(
    string Metric,
    double Usage,
    double? Remaining,
    EnforcementPolicy Policy,
    string Reason,
    DateTimeOffset DetectedAt);

public readonly record struct HostBreach(string Reason, DateTimeOffset DetectedAt);

public interface ILicenseBreachState
{
    IReadOnlyDictionary<string, MetricBreach> Breaches { get; }

    bool IsBreached(string metric);

    /// <summary>
    /// Implementations that do not override this report no host breach.
    /// </summary>
    HostBreach? Host => null;

    IDisposable Subscribe(Action<string, MetricBreach?> onChanged);

    /// <summary>
    /// Without an override, the callback is never invoked and every caller gets the same shared
    /// subscription, whose disposal does nothing.
    /// </summary>
    IDisposable SubscribeHost(Action<HostBreach?> onChanged) => NullSubscription.Instance;

    private sealed class NullSubscription : IDisposable
    {
        public static readonly NullSubscription Instance = new();

        public void Dispose()
        {
        }
    }
}
