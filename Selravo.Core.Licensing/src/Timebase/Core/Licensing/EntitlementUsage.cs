/*
 * Computes the measured usage behind an entitlement, either read directly or summed over its
 * contributing metrics, from a tracker's current snapshot or a plain dictionary. It also finds
 * which of a component's entitlements a given metric feeds.
 */
using System;
using System.Collections.Generic;
using Selravo.Core.Metrics;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Core.Licensing;

public static class EntitlementUsage
{
    public static double? Of(MetricDescriptor descriptor, IUsageTracker tracker)
    {
        ArgumentNullException.ThrowIfNull(tracker);
        return Of(descriptor, tracker.Current);
    }

    public static double? Of(MetricDescriptor descriptor, IReadOnlyDictionary<string, double> measured)
    {
        ArgumentNullException.ThrowIfNull(measured);
        // Absent keys become null, so the shared overload can tell a missing reading from a zero
        // one.
        return Of(descriptor, (string key) =>
            measured.TryGetValue(key, out var value) ? value : (double?)null);
    }

    private static double? Of(MetricDescriptor descriptor, Func<string, double?> read)
    {
        if (!descriptor.IsComposed)
        {
            return read(descriptor.Key);
        }
        double sum = 0;
        foreach (var contributor in descriptor.Contributors)
        {
            var v = read(contributor);
            // Any contributor without a reading makes the whole composed total null rather than a
            // partial sum: contributors reading 3 and missing give null, not 3.
            if (v is not double c)
            {
                return null;
            }
            sum += c;
        }
        return sum;
    }

    public static IEnumerable<MetricDescriptor> EntitlementsFedBy(string component, string metric)
    {
        foreach (var descriptor in ComponentMetrics.For(component))
        {
            foreach (var contributor in descriptor.Contributors)
            {
                // The match is ordinal, so metric names must agree exactly, including case.
                if (string.Equals(contributor, metric, StringComparison.Ordinal))
                {
                    yield return descriptor;
                    // Stopping at the first matching contributor yields each descriptor at most
                    // once.
                    break;
                }
            }
        }
    }
}
