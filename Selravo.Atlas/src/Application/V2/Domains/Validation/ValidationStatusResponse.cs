using System.Collections.Generic;

namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// Response payload for <see cref="GetLibraryValidationStatusQuery"/> for a
/// single branch.
/// </summary>
public record ValidationStatusResponse(
    string          Branch,
    string          Sha,
    int             ErrorCount,
    int             WarningCount,
    bool            Blocking,
    IReadOnlyList<ValidationViolationDto>      Violations,
    IReadOnlyList<ValidationViolationGroupDto> Groups,
    int             OmittedViolationCount,
    int             OmittedGroupCount);

/// <summary>
/// Per-violation DTO. In debug mode <see cref="Message"/>, <see cref="JsonPointer"/>,
/// and <see cref="InstanceId"/> carry the raw values; in strict (default) mode
/// they are empty strings and the UI falls back to friendly rule copy.
/// </summary>
public record ValidationViolationDto(
    string RuleId,
    string Severity,
    string FilePath,
    string JsonPointer,
    string InstanceId,
    string Message,
    string Suggestion,
    int    Occurrences = 1);

/// <summary>
/// Collapsed view of violations that share the same root cause (matching rule,
/// file, and — when present — def index). Emitted alongside the flat
/// <see cref="ValidationViolationDto"/> list so the UI can surface a single
/// actionable row instead of one per downstream instance.
/// </summary>
public record ValidationViolationGroupDto(
    string    RuleId,
    string    Severity,
    string    FilePath,
    int?      DefIndex,
    string    JsonPointer,
    int       Count,
    IReadOnlyList<string> Messages,
    string    Suggestion);
