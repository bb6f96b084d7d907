/*
 * Pairs an object instance with the relationship that links it, both defaulting to empty values.
 */
namespace Selravo.Historian.I3X.DTOs;

public record RelatedObjectResult
{
    public string SourceRelationship { get; init; } = "";
    public ObjectInstance Object { get; init; } = new();
}
