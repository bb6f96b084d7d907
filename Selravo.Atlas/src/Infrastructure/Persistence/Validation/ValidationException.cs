/*
 * Exception carrying a failed ValidationResult. Its message counts violations by their summed
 * Occurrences, so one violation seen three times reads as 3 violations.
 */
using System;
using System.Linq;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public sealed class ValidationException : Exception
{
    public ValidationResult Result { get; }

    public ValidationException(ValidationResult result)
        : base(BuildMessage(result))
    {
        Result = result ?? throw new ArgumentNullException(nameof(result));
    }

    /// <summary>
    /// Runs before the constructor's null check, so a null result must yield 0 here.
    /// </summary>
    private static string BuildMessage(ValidationResult result)
    {
        var total = result?.Violations.Sum(v => v.Occurrences) ?? 0;
        return total == 1
            ? "Atlas persistence validation failed (1 violation)."
            : $"Atlas persistence validation failed ({total} violations).";
    }
}
