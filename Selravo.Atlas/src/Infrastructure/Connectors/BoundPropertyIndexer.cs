/*
 * Builds the list of routable bound properties for one compiled world in two passes. First it
 * collects every relation type whose name is the hasStrategy prefix followed by a registered
 * compound component URI. Then, for each entity and each such relation type, it follows the edge
 * active at the current UTC time to a BoundStrategyNode and reads its bindingPath. Nothing is
 * bound here, and an empty list comes back when the bindingPath component or every matching
 * relation type is absent.
 */
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Scans a compiled world's BoundStrategy entities and resolves every edge in the flow chain:
/// extend relations grouped by compound, BoundStrategyNode.bindingPath, TemporalEdges.GetActive.
/// Structure-only — caller decides whether to bind.
/// </summary>
internal static class BoundPropertyIndexer
{
    public static IReadOnlyList<BoundPropertyDescriptor> Index(CachedWorld cached)
    {
        ArgumentNullException.ThrowIfNull(cached);

        // With no registered bindingPath component, no node can carry a path, so the scan stops
        // early.
        if (!cached.World.Components.TryGetId("urn:atlas:vocab:bindingPath", out var bindingPathCompId))
            return [];

        // Resolve which extend-relTypes point at a registered compound component:
        // (relType index, compId, compound URI, compound's declared binding).
        const string extendPrefix = "urn:atlas:vocab:hasStrategy:";
        var compoundsByRelType = new List<(int RelTypeIdx, int CompId, string PropertyUri, CompoundPropertyBinding? Binding)>();
        for (var i = 0; i < cached.World.RelTypeNames.Count; i++)
        {
            var relName = cached.World.RelTypeNames[i];
            if (!relName.StartsWith(extendPrefix, StringComparison.Ordinal)) continue;
            // Example: a relation named with the prefix followed by urn:x:Foo yields the compound
            // URI urn:x:Foo. That URI must itself be a registered component, or the relation type
            // is skipped.
            var compoundUri = relName[extendPrefix.Length..];
            if (!cached.World.Components.TryGetId(compoundUri, out var compId)) continue;
            cached.World.TryGetCompoundPropertyBinding(compId, out var compoundBinding);
            compoundsByRelType.Add((i, compId, compoundUri, compoundBinding));
        }
        if (compoundsByRelType.Count == 0) return [];

        // One timestamp serves the whole scan, so every edge is judged at the same instant.
        var now = DateTime.UtcNow.Ticks;
        var descriptors = new List<BoundPropertyDescriptor>();

        foreach (var (broadcasterUri, broadcasterIdx) in cached.World.UriToEntityIndex)
        {
            foreach (var (relTypeIdx, compId, compoundUri, compoundBinding) in compoundsByRelType)
            {
                // Each entity and relation type pair follows at most one active edge. A missing or
                // inactive edge yields no descriptor.
                var active = cached.World.TemporalEdges.GetActive(broadcasterIdx, relTypeIdx, now);
                if (active is null) continue;

                var (nodeArch, nodeRow) = cached.World.GetEntity(active.Value.TargetId);
                if (nodeArch.Name != "urn:atlas:vocab:BoundStrategyNode") continue;

                // The pair is skipped when the node archetype lacks the column or when the value
                // is not a non-empty string.
                if (nodeArch.GetColumnUntyped(bindingPathCompId)?.GetBoxed(nodeRow) is not string bindingPath ||
                    string.IsNullOrEmpty(bindingPath)) continue;

                descriptors.Add(new BoundPropertyDescriptor(
                    bindingPath,
                    compoundUri,
                    broadcasterIdx,
                    compId,
                    compoundBinding!,
                    cached,
                    DiagnosticLabel: $"{compoundUri}@{cached.Branch}/{cached.Domain}#{broadcasterIdx}"));
            }
        }

        return descriptors;
    }
}
