using System;

namespace Selravo.Core.Licensing;

public readonly record struct LicenseEvaluation(
    LicenseOutcome Outcome,
    EnforcementPolicy Policy,
    double? Limit,
    double? Threshold,
    double? Remaining,
    DateTime? WindowResetsAt,
    string Reason)
{
    /// <summary>
    /// Only this outcome permits use; every other outcome denies, including any added later.
    /// </summary>
    public bool Allowed => Outcome is LicenseOutcome.Within;
}
