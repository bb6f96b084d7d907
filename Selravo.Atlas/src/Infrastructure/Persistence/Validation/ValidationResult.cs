/*
 * Immutable list of validation violations; HasErrors is true only when some violation has Error
 * severity, so warnings alone do not fail it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public sealed class ValidationResult
{
    public static readonly ValidationResult Empty = new(Array.Empty<ValidationViolation>());

    public IReadOnlyList<ValidationViolation> Violations { get; }

    public bool HasErrors => Violations.Any(v => v.Severity == ValidationSeverity.Error);

    public ValidationResult(IEnumerable<ValidationViolation> violations)
    {
        // Copies the input into an array; null gives an empty list.
        Violations = (violations is null ? null : violations.ToArray()) ?? Array.Empty<ValidationViolation>();
    }
}
