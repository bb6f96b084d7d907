using System.Net;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// A bad function save, carrying every violation: bad reference, contract, or pack.
/// </summary>
public sealed record FunctionValidationError(ValidationResult Result)
    : Error(string.Join(" ", Result.Errors.Select(static v => v.Message)), HttpStatusCode.BadRequest);
