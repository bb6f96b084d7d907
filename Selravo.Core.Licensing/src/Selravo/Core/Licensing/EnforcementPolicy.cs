namespace Selravo.Core.Licensing;

/// <summary>
/// How a licensed metric is enforced once usage goes over its limit. Carried on the wire as the
/// integer <c>MetricDto.Policy</c>.
/// </summary>
public enum EnforcementPolicy
{
    /// <summary>Over the limit is tolerated by a small fraction (<see cref="EnforcementTolerance.SoftFraction"/>) before refusal.</summary>
    Soft = 0,

    /// <summary>Admitted with a warning where another policy would refuse.</summary>
    Graceful,

    /// <summary>Refused past the limit; the policy a metric falls back to when none is declared (2, as the aggregator counts an unset policy).</summary>
    Delayed,

    /// <summary>Refused past the limit.</summary>
    Block,
}
