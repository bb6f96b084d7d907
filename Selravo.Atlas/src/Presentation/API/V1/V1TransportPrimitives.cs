/*
 * Static helpers turn publish and delete failures into Problem Details responses, each with a
 * fixed status, title and type URI plus extra members that carry the failing data. PublishRefused
 * is the one with several steps. It maps domain violations to DTOs and groups them with
 * ValidationViolationGrouper. It then converts the kept violations into PublishViolation records
 * for the body. The records below are the wire shapes that these responses and other endpoints
 * serialize. No state is shared, so the helpers can be called in any order.
 */
namespace Selravo.Atlas.Presentation.API.V1;

using Microsoft.AspNetCore.Http;
using Selravo.Atlas.Application.V2.Domains.Validation;
using Selravo.Atlas.Infrastructure.Persistence.Validation;

// Transport primitives that are local to the Atlas API: the cross-resource
// Problem vocabulary and the publish body types.

public sealed record BulkItemProblem(string Type, string Title, int Status, string Detail);

/// <summary>
/// Each entry in the extensions dictionary becomes an extra top-level member of the problem body,
/// next to detail, status, title and type.
/// </summary>
public static class V1Problems
{
    // Any delete that is blocked by dependents → 409 carrying the dependents.
    public static IResult DeleteBlocked(
        DeleteBlockedTarget target,
        IReadOnlyList<DeleteBlockedDependent> dependents,
        string detail)
        => Results.Problem(
            detail: detail,
            statusCode: StatusCodes.Status409Conflict,
            title: "Delete Blocked",
            type: "https://problems.example/errors/delete-blocked",
            extensions: new Dictionary<string, object?>
            {
                ["target"] = target,
                ["dependents"] = dependents,
            });

    // Publish refused on unresolved Error-severity violations. The body carries
    // the grouped violation shape.
    public static IResult PublishRefused(
        IReadOnlyList<ValidationViolation> violations, string branch)
    {
        // The grouper works on DTOs, so the violations are flattened first. Severity goes out as
        // the enum member's name via ToString.
        var flat = violations
            .Select(v => new ValidationViolationDto(
                v.RuleId, v.Severity.ToString(), v.FilePath, v.JsonPointer,
                v.InstanceId, v.Message, v.Suggestion, v.Occurrences))
            .ToArray();
        // Groups and both omitted counts are passed into the body exactly as the grouper returns
        // them.
        var grouped = ValidationViolationGrouper.Group(flat);
        // The detail counts occurrences, not entries: two violations with Occurrences 3 and 1 give
        // "would put 4". An empty list gives 0.
        return Results.Problem(
            detail:
                $"Publishing '{branch}' would put {violations.Sum(v => v.Occurrences)} " +
                $"unresolved Error-severity violation(s) on it. Your draft was not changed.",
            statusCode: StatusCodes.Status422UnprocessableEntity,
            title: "Validation failed",
            type: "https://problems.example/errors/validation-failed",
            extensions: new Dictionary<string, object?>
            {
                ["violations"] = grouped.Violations.Select(ToWire).ToArray(),
                ["groups"] = grouped.Groups,
                ["omittedViolationCount"] = grouped.OmittedViolationCount,
                ["omittedGroupCount"] = grouped.OmittedGroupCount,
            });
    }

    /// <summary>
    /// Occurrences is passed explicitly, so the record's default of 1 never replaces the DTO's
    /// value.
    /// </summary>
    private static PublishViolation ToWire(ValidationViolationDto v)
        => new(v.RuleId, v.Severity, v.FilePath, v.JsonPointer, v.InstanceId,
            v.Message, v.Suggestion, v.Occurrences);

    // 409 Publish Conflict.
    public static IResult PublishConflicted(
        IReadOnlyList<string> conflictFiles, string detail)
        => Results.Problem(
            detail: detail,
            statusCode: StatusCodes.Status409Conflict,
            title: "Publish Conflict",
            type: "https://problems.example/errors/publish-conflict",
            extensions: new Dictionary<string, object?>
            {
                ["conflictFiles"] = conflictFiles,
            });

    // Nothing to publish: 409 with the string code "Draft.NothingToPublish".
    public static IResult NothingToPublish(string detail)
        => Results.Problem(
            detail: detail,
            statusCode: StatusCodes.Status409Conflict,
            title: "Conflict",
            type: "https://problems.example/errors/conflict",
            extensions: new Dictionary<string, object?>
            {
                ["code"] = "Draft.NothingToPublish",
            });
}

// Wire shape of a single publish violation.
public sealed record PublishViolation(
    string RuleId,
    string Severity,
    string FilePath,
    string JsonPointer,
    string InstanceId,
    string Message,
    string Suggestion,
    int Occurrences = 1);

/// <summary>
/// Serialized as the "target" member of the delete-blocked body.
/// </summary>
public sealed record DeleteBlockedTarget(string Name, string Kind);
/// <summary>
/// Each item is one entry in the body's "dependents" array.
/// </summary>
public sealed record DeleteBlockedDependent(
    string Id, string Name, string Kind, string ReferenceType);

// Shared envelope for the primitive name-only resources.
public sealed record V1NameResponse(string Name);

/// <summary>
/// Date is a DateTimeOffset, so the offset is kept alongside the timestamp.
/// </summary>
public sealed record V1CommitSummary(
    string Hash, string Message, string Author, DateTimeOffset Date);
