namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Shared-model projection of an Atlas archetype type definition. Returned by
/// <see cref="IShardedAtlasHost.GetTypes"/> for consumers that need to enumerate
/// the archetype topology without depending on the host core assembly
/// (Atlas.Ariadne's <c>TypeDefinition</c>). Mirrors the same role as
/// <see cref="ArchetypeRegionHealth"/> for health telemetry.
///
/// <paramref name="Label"/> is pre-resolved by the host (URI alias lookup or
/// URI local-name fallback) — consumers should prefer it over re-deriving a
/// label from <paramref name="TypeUri"/>.
/// </summary>
public sealed record ArchetypeTypeInfo(
    string TypeUri,
    string? Label,
    bool IsRelationship,
    string ParentUri,
    IReadOnlyList<string> SourceTypes,
    IReadOnlyList<string> TargetTypes
);
