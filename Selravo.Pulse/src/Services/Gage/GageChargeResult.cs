using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// The outcome from charging a <see cref="UsageReport"/> against the quota store.
/// </summary>
/// <param name="Outcome">Whether the recorded charge was allowed, isolated, or blocked.</param>
/// <param name="Charges">One admitted charge per staged instalment.</param>
/// <param name="RetryAfterSeconds">
/// Seconds a consumer should wait before reporting again; zero when nothing is saturated.
/// </param>
public sealed record GageChargeResult(
    EnforcementOutcome Outcome,
    IReadOnlyList<UsageCharge> Charges,
    int RetryAfterSeconds)
{
    /// <summary>True when the report was blocked.</summary>
    public bool IsBlocked => Outcome == EnforcementOutcome.Blocked;
}
