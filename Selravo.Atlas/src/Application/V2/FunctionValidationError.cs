using System.Net;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// A bad function save, carrying every violation: bad reference, contract, or pack.
/// </summary>
public sealed record FunctionValidationError(ValidationResult Result)
    : Error(
        "Function.Invalid",
        string.Join(" ", Result.Violations.Where(static v => v.Severity == ValidationSeverity.Error).Select(static v => v.Message)),
        ErrorType.Validation);
