using Selravo.Core.Metrics;

namespace Selravo.Atlas.Infrastructure.Licensing;

/// <summary>
/// The metered categories Atlas records — the names behind the usage snapshot Atlas reports.
/// </summary>
/// <remarks>
/// <para>
/// Every category that can be metered is declared here so a deployment, and the tracker, can see it before
/// its first meter fires (<see cref="All"/>).
/// </para>
/// <para>
/// The named <b>total</b> categories (<c>Domains</c>, <c>EntityTypes</c>, …) are the system's institutional
/// content — final totals, never sums the consumer adds. <c>Branches</c> and <c>Commits</c> measure the
/// repository.
/// </para>
/// </remarks>
public static class AtlasUsageMetrics
{
    /// <summary>The figure the tracker's Types row shows, as one licensed total.</summary>
    public const string Types = nameof(Types);

    /// <summary>The figure the tracker's Instances row shows, as one licensed total.</summary>
    public const string Instances = nameof(Instances);

    /// <summary>Total domains (#1181).</summary>
    public const string Domains = nameof(Domains);

    /// <summary>Total libraries on the trunk — institutional authored content, not an instance measure (#1198).</summary>
    public const string Libraries = nameof(Libraries);

    /// <summary>The per-kind ontology totals, mirroring <see cref="Selravo.Atlas.Application.Ontology.OntologyTypeCounts"/>
    /// (notably <c>PropertyTypes</c>, the measured property-DEFINITION total — #1145). <c>Types</c> is not
    /// one of them: it is these three kinds' sum (#1197).</summary>
    public const string EntityTypes = nameof(EntityTypes);
    /// <summary>
    /// Shares the summary above: one of the three per-kind totals that add up to Types.
    /// </summary>
    public const string RelationshipTypes = nameof(RelationshipTypes);
    /// <summary>
    /// Counts property definitions, which are Types; property values are InstanceProperties.
    /// </summary>
    public const string PropertyTypes = nameof(PropertyTypes);

    /// <summary>Total entity instances across the compiled graph — the tracker's Instances count (#1143, #1191).</summary>
    public const string Entities = nameof(Entities);

    /// <summary>Total property VALUES across the graph's roles (#1145 — property definitions are Types,
    /// not Instances).</summary>
    public const string InstanceProperties = nameof(InstanceProperties);

    /// <summary>Total entity types defined (authored) in this instance. Symmetric with
    /// <see cref="AuthoredRelationshipTypes"/>: one fact partitioned by kind.</summary>
    public const string AuthoredEntityTypes = nameof(AuthoredEntityTypes);

    /// <summary>Total relationship types defined (authored) in this instance. Symmetric with
    /// <see cref="AuthoredEntityTypes"/>.</summary>
    public const string AuthoredRelationshipTypes = nameof(AuthoredRelationshipTypes);

    /// <summary>Total property definitions (authored) in this instance. Symmetric with
    /// <see cref="InstanceProperties"/> (property VALUES) — AuthoredPropertyTypes counts DEFINITIONS,
    /// InstanceProperties counts values on instances.</summary>
    public const string AuthoredPropertyTypes = nameof(AuthoredPropertyTypes);

    /// <summary>Total relationship instances across the compiled graph (#1191).</summary>
    public const string Relationships = nameof(Relationships);

    /// <summary>Branches the repository holds (#1198).</summary>
    public const string Branches = nameof(Branches);

    /// <summary>Commits reachable from the default branch (#1198) — the institution's own history,
    /// distinct from any branch's in-flight work.</summary>
    public const string Commits = nameof(Commits);

    /// <summary>Registered connectors — the running process's Connectors counter (#1191).</summary>
    public const string Connectors = nameof(Connectors);

    /// <summary>Per-domain worlds — the compiled-world store's record count (#1223).</summary>
    public const string Worlds = nameof(Worlds);

    /// <summary>
    /// Every category a deployment may be expected to show (#1197).
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Domains, Libraries, EntityTypes, RelationshipTypes, PropertyTypes,
        AuthoredEntityTypes, AuthoredRelationshipTypes, AuthoredPropertyTypes,
        Entities, Relationships, InstanceProperties,
        Branches, Commits, Connectors, Worlds,
    ];
}
