namespace Selravo.Atlas.Shared.Model;

// (archetypeId, row) location of an entity.
public struct EntityLocation
{
    /// <summary>
    /// A mutable struct: changing a copy leaves the original unchanged.
    /// </summary>
    public int ArchetypeId;
    public int Row;
}
