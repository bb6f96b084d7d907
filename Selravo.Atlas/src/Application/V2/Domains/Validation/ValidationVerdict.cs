using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// One domain's validation verdict keyed by (branch, domain, sha). It holds the violations, the
/// blocking-gate decision, and whether validation touched a connector. The cache stamps
/// <see cref="ComputedAt"/> with its own clock and treats connector-touched entries as misses
/// after the freshness window (<see cref="ValidationVerdictCache"/>).
/// </summary>
public sealed record ValidationVerdict(
    IReadOnlyList<ValidationViolation> Violations,
    bool Blocking,
    bool TouchedConnectors,
    DateTimeOffset ComputedAt);
