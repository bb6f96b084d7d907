using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// Get schema-validation diagnostics for a library snapshot. Request flows
/// through the Application service (no short-circuit) so the is-enabled gate,
/// access check, and adapter resolution all run uniformly. When validation is
/// disabled the Application service returns an empty response instead of
/// touching the database.
/// </summary>
public record GetLibraryValidationStatusQuery(string Library, string Branch) : IQuery<ValidationStatusResponse>;
