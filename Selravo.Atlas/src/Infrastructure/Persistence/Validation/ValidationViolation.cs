using MediatR;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// One detected problem from the validation walk: rule id, severity, file,
/// JSON pointer, instance id, message and an optional suggestion.
/// </summary>
/// <remarks>
/// Immutable record. Build once at a rule fire site via <c>with</c>-expression
/// against a per-rule base:
/// <code>
/// var @base = new ValidationViolation(RuleIds.BindingModeInvalid, ValidationSeverity.Error,
///     FilePath: filePath, JsonPointer: "", InstanceId: "", Message: "", Suggestion: "");
/// context.Report(scope, @base with {
///     FilePath = stem,
///     InstanceId = id,
///     Message = $"Binding mode '{mode}' is not valid. Valid: {String.Join(", ", ValidBindingModes)}",
/// });
/// </code>
/// The <see cref="Occurrences"/> counter is not part of equality, so two
/// violations that differ only in their count compare equal.
/// </remarks>
public record ValidationViolation(
    string RuleId,
    ValidationSeverity Severity,
    string FilePath,
    string JsonPointer,
    string InstanceId,
    string Message,
    string? Suggestion = null,
    int Occurrences = 1)
{
    /// <summary>
    /// Occurrences is left out of the comparison, so a repeated violation compares equal to the
    /// first one whatever its count. GetHashCode below must use the same seven members, or equal
    /// records could hash apart.
    /// </summary>
    public virtual bool Equals(ValidationViolation? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return RuleId == other.RuleId
            && Severity == other.Severity
            && FilePath == other.FilePath
            && JsonPointer == other.JsonPointer
            && InstanceId == other.InstanceId
            && Message == other.Message
            && Suggestion == other.Suggestion;
    }

    /// <summary>
    /// Combines exactly the members Equals compares. Adding a member to one without the other
    /// breaks set and dictionary lookups.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(RuleId, Severity, FilePath, JsonPointer, InstanceId, Message, Suggestion);
}
