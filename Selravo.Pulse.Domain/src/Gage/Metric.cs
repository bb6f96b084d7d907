namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// What should happen once accumulated usage reaches a <see cref="Metric"/>'s limit. Each policy carries
/// a different overage tolerance — the usage track's definition of "over" is tolerance-aware, not a
/// simple comparison against the limit.
/// </summary>
public enum EnforcementPolicy
{
    /// <summary>Track only — never blocks, however far over the limit usage climbs.</summary>
    Soft,

    /// <summary>Allow mild overage up to a 10% tolerance, then throttle.</summary>
    Throttle,

    /// <summary>Allow small overage up to a 5% tolerance, then block.</summary>
    Block,
}

/// <summary>The decision reached for one request against a <see cref="Metric"/>.</summary>
public enum EnforcementOutcome
{
    Allowed,
    Throttled,
    Blocked,
}

/// <summary>
/// One consolidated usage budget. Every metric — API spend, subscription tokens, requests, bytes moved —
/// lives in the same <see cref="GagePolicy.Metrics"/> map, keyed by its own metric key.
/// </summary>
public sealed class Metric
{
    /// <summary>
    /// A negative value means unlimited. Zero is a real cap, so any positive usage exceeds it.
    /// </summary>
    public double Limit { get; init; }
    /// <summary>
    /// Null never rolls: Evaluate passes TimeSpan.MaxValue, and no elapsed time can reach that.
    /// </summary>
    public TimeSpan? Window { get; init; }
    public EnforcementPolicy Policy { get; init; }

    /// <summary>True when <see cref="Limit"/> is negative — no cap, validly meeting any cost ceiling.</summary>
    public bool IsUnlimited => Limit < 0;

    /// <summary>
    /// The highest accumulated usage this metric still permits — <see cref="Limit"/> padded by its own
    /// <see cref="EnforcementPolicy"/>'s overage tolerance. Infinite for an unlimited metric.
    /// </summary>
    public double EnforcementThreshold => IsUnlimited
        ? double.PositiveInfinity
        : Limit * ( 1 + OverageTolerance( Policy ) );

    /// <summary>
    /// Folds one request's <paramref name="amount"/> into <paramref name="counter"/> —
    /// rolling the window if elapsed — then reports whether the result crosses this metric's
    /// <see cref="EnforcementThreshold"/>, and what to do about it. Purely arithmetic.
    /// </summary>
    public EnforcementResult Evaluate( WindowCounter counter, double amount, DateTime now )
    {
        // Folding happens before the decision, so the candidate amount itself counts toward the
        // threshold.
        var folded = counter.Add( amount, Window ?? TimeSpan.MaxValue, now );

        // The comparison is strict. With Limit 100 under Block the threshold is 105, so 105 is
        // allowed and 105.01 is blocked. Soft takes the default branch and is always Allowed,
        // whatever its tolerance.
        var outcome = folded.Accumulated > EnforcementThreshold
            ? Policy switch
            {
                EnforcementPolicy.Throttle => EnforcementOutcome.Throttled,
                EnforcementPolicy.Block => EnforcementOutcome.Blocked,
                _ => EnforcementOutcome.Allowed,
            }
            : EnforcementOutcome.Allowed;

        // The folded counter is returned even when the outcome is Throttled or Blocked. Whether to
        // store it is left to the caller.
        return new EnforcementResult( outcome, folded );
    }

    /// <summary>How far past <see cref="Limit"/> a policy lets usage climb before acting.</summary>
    private static double OverageTolerance( EnforcementPolicy policy ) => policy switch
    {
        EnforcementPolicy.Block => 0.05,
        EnforcementPolicy.Throttle => 0.10,
        EnforcementPolicy.Soft => 0.25,
        _ => 0,
    };
}
