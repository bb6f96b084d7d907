
namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// The validation outcome of a save: whether validation ran, its result, and whether its errors block the save.
/// </summary>
public sealed class SaveValidationOutcome
{
    /// <summary>
    /// Whether the validation pass ran. When false, <see cref="Result"/> is the empty result and means "not assessed".
    /// </summary>
    public bool Validated { get; private set; }

    /// <summary>
    /// The result of the validation pass; <see cref="ValidationResult.Empty"/> until one is recorded.
    /// </summary>
    public ValidationResult Result { get; private set; } = ValidationResult.Empty;

    /// <summary>
    /// Whether the result's errors BLOCK the save — decided once, in <see cref="Record"/>.
    /// </summary>
    public bool IsBlocking { get; private set; }

    /// <summary>
    /// True when the pass ran and left errors that do not block the save.
    /// </summary>
    public bool HasOutstandingErrors => Validated && Result.HasErrors && !IsBlocking;

    /// <summary>The non-blocking errors, as selected by <c>DraftSaveGate.Outstanding</c>; empty when there are none.</summary>
    public IReadOnlyList<ValidationViolation> Outstanding =>
        HasOutstandingErrors ? DraftSaveGate.Outstanding(Result) : [];

    /// <summary>
    /// Records the pass's result and decides once, against <paramref name="fatalRuleIds"/>, whether it blocks the save.
    /// </summary>
    public void Record(ValidationResult result, IReadOnlyCollection<string> fatalRuleIds)
    {
        // Validated is set before the result is stored, so an empty result passed here means
        // "assessed, clean", which differs from never recorded.
        Validated = true;
        Result = result;
        // Blocking is computed once here; later reads of IsBlocking and Outstanding never
        // re-evaluate against other fatal rule ids.
        IsBlocking = DraftSaveGate.IsBlocking(result, fatalRuleIds);
    }

    /// <summary>
    /// Throws <see cref="ValidationException"/> when the result blocks the save.
    /// </summary>
    public void ThrowIfBlocking()
    {
        if (IsBlocking)
        {
            throw new ValidationException(Result!);
        }
    }

    /// <summary>
    /// Throws <see cref="ValidationException"/> when the pass ran and its result carries any error, blocking or not.
    /// </summary>
    public void ThrowIfInvalid()
    {
        // Stricter than ThrowIfBlocking: non-blocking errors also throw. An unrecorded outcome
        // never throws.
        if (Validated && Result.HasErrors)
        {
            throw new ValidationException(Result);
        }
    }
}
