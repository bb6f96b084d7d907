/*
 * Holds a measured snapshot of ontology counts, with its later counts defaulting to zero, and a
 * per-world instance tally that adds field by field, so folding cached worlds from default gives
 * per-kind totals.
 */
namespace Selravo.Atlas.Infrastructure.Licensing;

public sealed record AtlasOntologyCountsSnapshot(
    int DomainCount,
    int EntityTypeCount,
    int RelationshipTypeCount,
    int PropertyCount,
    int ConnectorCount,
    int WorldCount,
    int InstanceCount,
    int AuthoredEntityTypeCount = 0,
    int LibraryCount = 0,
    int BranchCount = 0,
    int CommitCount = 0,
    int EdgeCount = 0,
    int PropertyInstanceCount = 0)
{
    /// <summary>
    /// For example 3 entity types, 2 relationship types and 5 properties give 10.
    /// </summary>
    public int TotalTypeCount => EntityTypeCount + RelationshipTypeCount + PropertyCount;
    public int TotalInstanceCount => InstanceCount + EdgeCount + PropertyInstanceCount;
}

/// <summary>
/// A compiled world's instance-level load: its entities, relationships, and properties.
/// </summary>
public readonly record struct CompiledInstanceCounts(int Entities, int Relationships, int Properties)
{
    public int Total => Entities + Relationships + Properties;

    /// <summary>
    /// Maps the world's InstanceCount, EdgeCount and PropertyCount in that order.
    /// </summary>
    public static CompiledInstanceCounts Of(Compilation.CachedWorld world)
        => new(world.InstanceCount, world.EdgeCount, world.PropertyCount);

    /// <summary>
    /// For example (2,1,4) + (3,0,1) gives (5,1,5).
    /// </summary>
    public static CompiledInstanceCounts operator +(CompiledInstanceCounts left, CompiledInstanceCounts right)
        => new(left.Entities + right.Entities, left.Relationships + right.Relationships, left.Properties + right.Properties);
}
