namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Write contract for updating an existing relationship definition.
///
/// Label, SourceNodeType and TargetNodeType are required. Every other field is
/// nullable: null = "leave unchanged" (not "set to null"). To explicitly clear a
/// list-style field, pass an empty array (Array.Empty&lt;string&gt;()), not null.
///
/// This coexists with AddRelationshipRequest — one is the "create" contract;
/// this one is the "update" contract.
/// </summary>
/// <example>
/// <code>
/// await service.UpdateRelationshipAsync(
///     "ex:rel/controlEffortAppliedByPhaseOp",
///     new UpdateRelationshipRequest(
///         Label: "Control effort applied by phase op",
///         SourceNodeType: "ex:class/PhaseOp",
///         TargetNodeType: "ex:pred/controlEffortLevel",
///         Properties: null,
///         Comment: "Updated comment",
///         InverseName: "effortAppliedBy",
///         SourceUnion: null,
///         TargetUnion: null,
///         IsAbstract: false,
///         PropertyPins: null),
///     cancellationToken);
/// </code>
/// </example>
public record UpdateRelationshipRequest(
    string Label,
    string SourceNodeType,
    string TargetNodeType,
    IReadOnlyList<string>? Properties = null,
    string? Comment = null,
    string? InverseName = null,
    IReadOnlyList<string>? SourceUnion = null,
    IReadOnlyList<string>? TargetUnion = null,
    bool? IsAbstract = null,
    IReadOnlyList<PropertyPin>? PropertyPins = null
);
