/*
 * Carries the findings collected at startup from migration notices and validation.
 */
namespace Selravo.Core.Host;

public sealed record ConfigurationValidationReport(IReadOnlyList<ConfigurationFinding> Findings);
