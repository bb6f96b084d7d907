
namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// The bounded view of a single shape's violations: the violations themselves plus their
/// groupings. The omitted counts report how much of each was withheld.
/// </summary>
public record ValidationViolationGrouping(
    IReadOnlyList<ValidationViolationDto> Violations,
    IReadOnlyList<ValidationViolationGroupDto> Groups,
    int OmittedViolationCount,
    int OmittedGroupCount);
