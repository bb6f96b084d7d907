/*
 * Computes the wait before the next retry: the delay doubles from BaseDelay, is capped at MaxDelay
 * and is then shortened by up to JitterFraction; null means stop retrying.
 */
using System;

namespace Selravo.Core.Plugins.Abstractions;

public sealed record PluginRetryPolicy(
    TimeSpan BaseDelay,
    TimeSpan MaxDelay,
    int MaxConsecutiveFailures = 0,
    double JitterFraction = 0.2)
{
    public static readonly PluginRetryPolicy Default = new(
        BaseDelay: TimeSpan.FromSeconds(5),
        MaxDelay: TimeSpan.FromMinutes(5));

    public TimeSpan? DelayAfter(int consecutiveFailures)
    {
        // A failure count of zero or less returns BaseDelay exactly, with no jitter.
        if (consecutiveFailures <= 0)
        {
            return BaseDelay;
        }

        // 0 means "never give up", which is the default.
        if (MaxConsecutiveFailures > 0 && consecutiveFailures >= MaxConsecutiveFailures)
        {
            return null;
        }

        // Example with defaults: 3 failures give 5s × 2² = 20s, still under the 5-minute cap, then
        // scaled by a random factor between 0.8 and 1.0.
        var exponent = Math.Min(consecutiveFailures - 1, 30);
        var grown = Math.Min(BaseDelay.TotalMilliseconds * Math.Pow(2, exponent), MaxDelay.TotalMilliseconds);

        var jitter = 1.0 - Random.Shared.NextDouble() * JitterFraction;

        return TimeSpan.FromMilliseconds(grown * jitter);
    }
}
