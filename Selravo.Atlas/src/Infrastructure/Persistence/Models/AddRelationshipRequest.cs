/*
 * Holds the values for adding a relationship in one immutable positional record, with value-based
 * equality from the record type.
 */
namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Three names and both node types are required; every later member is optional and defaults to
/// null, except IsAbstract, which defaults to false.
/// </summary>
public record AddRelationshipRequest(
    string Name,
    string BaseType,
    string Label,
    string SourceNodeType,
    string TargetNodeType,
    IReadOnlyList<string>? Properties = null,
    string? Comment = null,
    string? InverseName = null,
    IReadOnlyList<string>? SourceUnion = null,
    IReadOnlyList<string>? TargetUnion = null,
    bool IsAbstract = false,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyPins = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyEnumPins = null);
