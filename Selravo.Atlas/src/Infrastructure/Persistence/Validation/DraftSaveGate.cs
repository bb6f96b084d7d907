
namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Decides which <see cref="ValidationResult"/> violations should fail an ontology write,
/// given the caller's set of fatal rule ids. A violation MUST be both
/// <see cref="ValidationSeverity.Error"/> AND carry one of the fatal ids to block —
/// reference-edge staleness (§1a severity Warning) returns false; a refers-to chain
/// depending on a missing root (§1a severity Error AND carrying the caller's fatal id)
/// returns true. Used by the owning command handler at save-time so an unbindable
/// staged write rolls back before <c>SaveAsync</c> emits.
/// </summary>
public static class DraftSaveGate
{
    /// <summary>
    /// True when <paramref name="result"/> contains at least one <see cref="ValidationSeverity.Error"/>
    /// violation whose <see cref="ValidationViolation.RuleId"/> is in the caller's fatal set.
    /// </summary>
    public static bool IsBlocking(ValidationResult result, IReadOnlyCollection<string> fatalRuleIds)
    {
        // Both empty checks return false early, so a result is blocking only when a violation
        // meets both conditions.
        if (result.Violations.Count == 0) return false;
        if (fatalRuleIds.Count == 0) return false;
        return result.Violations.Any(v =>
            v.Severity == ValidationSeverity.Error &&
            fatalRuleIds.Contains(v.RuleId));
    }

    /// <summary>
    /// All <see cref="ValidationSeverity.Error"/> violations carried by the result. Used by the
    /// caller to build the <see cref="OntologyValidationException"/> payload.
    /// </summary>
    public static IReadOnlyList<ValidationViolation> Outstanding(ValidationResult result) =>
        result.Violations.Where(v => v.Severity == ValidationSeverity.Error).ToArray();
}
