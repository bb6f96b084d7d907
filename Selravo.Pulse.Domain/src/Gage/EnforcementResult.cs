namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// The outcome of an enforcement check together with the resulting counter.
/// </summary>
public readonly record struct EnforcementResult(
    EnforcementOutcome Outcome,
    WindowCounter Counter)
{
    /// <summary>True when the caller should proceed with the guarded operation.</summary>
    public bool IsAllowed => Outcome == EnforcementOutcome.Allowed;
}
