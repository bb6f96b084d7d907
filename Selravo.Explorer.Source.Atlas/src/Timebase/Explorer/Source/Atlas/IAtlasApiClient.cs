using System.Runtime.CompilerServices;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Seam over the <c>AtlasClient</c> for the Atlas source plugin: the plugin codes against
/// this contract instead of being bound to the real client.
///
/// Operations are expressed in plugin (CLR) domain shapes.
///
/// The sheer breadth of the Atlas schema (worlds/species/domains/elements/facets/placements/
/// attributes and each measure's declared practical type) stays behind this one seam.
/// </summary>
public interface IAtlasApiClient : IAsyncDisposable
{
    /// <summary>Establishes the session (login + bootstrap); a no-op if already connected.</summary>
    Task ConnectAsync(CancellationToken ct = default);

    /// <summary>Active worlds (the root level of the browse).</summary>
    Task<IReadOnlyList<AtlasWorld>> ListCompiledWorldsAsync(CancellationToken ct);

    /// <summary>Entity types (species) in a compiled (world, domain) container.</summary>
    Task<IReadOnlyList<AtlasType>> ListEntityTypesAsync(string branch, string domain, CancellationToken ct);

    /// <summary>
    /// Instances (elements) of an entity type, or the roots when <paramref name="roots"/> is set
    /// (then <paramref name="typeUri"/> is ignored). Page size is a client implementation detail.
    /// </summary>
    Task<IReadOnlyList<AtlasInstance>> ListInstancesAsync(
        string branch, string domain, string? typeUri, bool roots, CancellationToken ct);

    /// <summary>One instance by element id — its measures populate the leaf-level tags.</summary>
    Task<AtlasInstance> GetInstanceAsync(
        string branch, string domain, string instanceElementId, CancellationToken ct);

    /// <summary>
    /// Every resolved relationship of one instance, in BOTH orientations (outgoing and
    /// incoming), as seen from that instance. Used to build the lower-level "Relationships"
    /// folder of the instance tree.
    /// </summary>
    Task<IReadOnlyList<AtlasRelationship>> ListRelationshipsAsync(
        string branch, string domain, string instanceElementId, CancellationToken ct);

    /// <summary>
    /// Relationship-type uris in a (branch, domain) container. Fetched once per load so the
    /// root Relationships folder can list every type independent of the instances that use it.
    /// </summary>
    Task<IReadOnlyList<AtlasRelationshipType>> ListRelationshipTypesAsync(
        string branch, string domain, CancellationToken ct);

    /// <summary>
    /// The instances that participate in at least one resolved relationship, by element id,
    /// each with its northbound types. Feeds the root Relationships folder per-type filter,
    /// grouped (target's types → target instances). Resolved targets only — an edge that
    /// never resolves (invalid or cross-address scope) can't be exhibited as an instance.
    /// </summary>
    Task<IReadOnlyList<AtlasEdgeTarget>> ListEdgeTargetsAsync(
        string branch, string domain, CancellationToken ct);

    /// <summary>
    /// Property measures ("Name | URL") of ONE container. <paramref name="applicableTypeUris"/>
    /// restricts the mapping to topics whose instance BELONGS to one of those types (empty =
    /// every measure); <see cref="AtlasMeasure.BelongsToMultipleTypes"/> marks topics that do.
    /// </summary>
    Task<IReadOnlyList<AtlasMeasure>> ListPropertiesAsync(
        string branch, string domain, IReadOnlySet<string> applicableTypeUris, CancellationToken ct);
}

/// <summary>
/// Seam over the subscribe/history surface used by value reads and realtime forwarding.
/// </summary>
public interface IAtlasValueStreams
{
    /// <summary>
    /// Time-range read of one instance property, coalesced from the compacted categories.
    /// Events are <see cref="ValueRowSetDto"/>.
    /// </summary>
    IAsyncEnumerable<ValueRowSetDto> GetRangeInstancePropertyAsync(
        string branch, string domain, string instanceUri, string propertyUri,
        long fromTicks, long toTicks, CancellationToken ct);

    /// <summary>
    /// Live value subscription to one instance property. The flag
    /// <paramref name="includeWatermarks"/> maps to <c>SubscriptionFlags.IncludeWatermarks</c>.
    /// Events are <see cref="ValueRowSetDto"/>.
    /// </summary>
    IAsyncEnumerable<ValueRowSetDto> SubscribeToInstancePropertyAsync(
        string branch, string domain, string instanceUri, string propertyUri,
        bool includeWatermarks, CancellationToken ct);
}
