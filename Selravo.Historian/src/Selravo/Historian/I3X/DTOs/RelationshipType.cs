/*
 * Immutable record for a relationship type: identifiers, namespace, its own relationship id and
 * the id it reverses, all defaulting to empty strings.
 */
namespace Selravo.Historian.I3X.DTOs;

public record RelationshipType
{
    public string ElementId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string NamespaceUri { get; init; } = "";
    public string RelationshipId { get; init; } = "";
    public string ReverseOf { get; init; } = "";
}
