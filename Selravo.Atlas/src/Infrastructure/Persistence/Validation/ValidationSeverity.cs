/*
 * Lists two severities for a validation finding: error and warning.
 */
namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public enum ValidationSeverity
{
    Error,
    Warning
}
