namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Kind of entity type in the schema.
/// </summary>
public enum TypeKind
{
    /// <summary>
    /// Entity is 0 and becomes the default when no kind is set.
    /// </summary>
    Entity,
    Relationship,
    Enum
}
