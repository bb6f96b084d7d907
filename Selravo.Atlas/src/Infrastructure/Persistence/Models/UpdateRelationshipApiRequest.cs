/*
 * Holds the values for updating a relationship as an immutable positional record; unlike the add
 * request, it carries no Name or BaseType.
 */
namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// IsAbstract is a nullable bool here, so an omitted value stays null and can be told apart from an
/// explicit false.
/// </summary>
public record UpdateRelationshipApiRequest(
    string Label,
    string SourceNodeType,
    string TargetNodeType,
    IReadOnlyList<string>? Properties = null,
    string? Comment = null,
    string? InverseName = null,
    IReadOnlyList<string>? SourceUnion = null,
    IReadOnlyList<string>? TargetUnion = null,
    bool? IsAbstract = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyPins = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyEnumPins = null);
