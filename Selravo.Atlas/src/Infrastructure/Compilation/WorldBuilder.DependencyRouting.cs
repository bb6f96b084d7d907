using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Shared.Model;
using AtlasWorld = Selravo.Atlas.Shared.Model.World;

namespace Selravo.Atlas.Infrastructure.Compilation;

public static partial class WorldBuilder
{
    /// <summary>
    /// Resolves the target field type URI that the parent's
    /// <c>normalizedScope</c> property must be typed as, derived from any
    /// <c>contributesToNormalizationAnchor = true</c> edges on the function.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every contributing edge resolves through the matching parameter's
    /// compound type and the addressed field. Edges whose parameter,
    /// compound type or field cannot be resolved are skipped. The first
    /// contributing edge becomes the anchor; all subsequent contributing
    /// edges must agree on the resolved target field type URI.
    /// </para>
    /// <para>
    /// Mismatch is a hard error: the auto-injected <c>anchor</c> local
    /// can only have a single CLR type.
    /// </para>
    /// </remarks>
    /// <returns>The shared target field type URI, or <c>null</c> when no contributing edge exists.</returns>
    private static string? ResolveAnchorTypeUri(
        IOntologyStore ontology,
        FunctionDefinition fn,
        IReadOnlyList<OutputFieldLinksToInputFieldDefinition> fnEdges)
    {
        string? resolved = null;
        OutputFieldLinksToInputFieldDefinition? resolvedEdge = null;

        foreach (var edge in fnEdges)
        {
            if (!edge.ContributesToNormalizationAnchor)
            {
                continue;
            }

            var param = fn.Parameters.FirstOrDefault(
                p => string.Equals(p.PredicateUri, edge.ParameterName, StringComparison.Ordinal));
            if (param is null || string.IsNullOrEmpty(param.Type))
            {
                continue;
            }

            var compound = ontology.GetCompoundType(param.Type);
            if (compound is null)
            {
                continue;
            }

            var field = compound.Fields.FirstOrDefault(
                f => string.Equals(f.Name, edge.InputFieldPath, StringComparison.Ordinal));
            if (field is null || string.IsNullOrEmpty(field.TypeUri))
            {
                continue;
            }

            if (resolved is null)
            {
                resolved = field.TypeUri;
                resolvedEdge = edge;
                continue;
            }

            if (!string.Equals(resolved, field.TypeUri, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Function '{fn.Uri}' has contributing OutputFieldLinksToInputField edges " +
                    $"with mismatched target field types: parameter '{resolvedEdge!.ParameterName}' " +
                    $"field '{resolvedEdge.InputFieldPath}' is '{resolved}', but " +
                    $"parameter '{edge.ParameterName}' field '{edge.InputFieldPath}' is " +
                    $"'{field.TypeUri}'. All contributing edges must agree on the target " +
                    $"field type so the auto-injected 'anchor' local has a single CLR type.");
            }
        }

        return resolved;
    }

    /// <summary>
    /// Computes the property-dependency index from
    /// <c>@strategy:arguments</c> data and stores it on
    /// <paramref name="world"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The index has three parts:
    /// </para>
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// <c>consumerComponentId → sourcePropertyComponentIds</c>: for a
    /// calculated property's component, which source components it consumes.
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// <c>sourcePropertyComponentId → consumerComponentIds</c>: for a
    /// component written elsewhere, which calculated properties consume it.
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// Per calculated component, the routing from each source
    /// <c>(entityId, componentId)</c> to the consuming entities, and for each
    /// consuming entity the set of source <c>(entityId, componentId)</c> inputs.
    /// </description>
    /// </item>
    /// </list>
    /// <para>
    /// The index is rebuilt from data on every invocation. Only property
    /// reference arguments whose property and (optional) instance resolve
    /// in the loaded world contribute to the entity-level routing; literal
    /// arguments and inactive strategy edges are excluded.
    /// </para>
    /// </remarks>
    /// <param name="world">The world whose property-dependency index is to be populated.</param>
    private static void BuildPropertyDependencyIndex(AtlasWorld world)
    {
        var forward = new Dictionary<int, HashSet<int>>();

        // Per calculated component: (sourceEntityId, sourceCompId) → consuming entity ids.
        var sourceToCalcByComp = new Dictionary<int, Dictionary<(int, int), List<int>>>();

        // Per calculated component: consuming entity id → (sourceEntityId, sourceCompId) inputs.
        var calcEntityInputsByComp = new Dictionary<int, Dictionary<int, HashSet<(int eid, int compId)>>>();

        if (world.Components.TryGetId("@strategy:arguments", out var argsCompId))
        {
            // One timestamp is taken up front so every edge is judged active against the same
            // instant; reading the clock per edge could mix edges activated or expired between
            // iterations.
            long nowTicksBake = DateTime.UtcNow.Ticks;
            var uriToEntityIndex = world.UriToEntityIndex;

            for (int ri = 0; ri < world.RelTypeNames.Count; ri++)
            {
                var relName = world.RelTypeNames[ri];
                // Strategy relations are named by suffixing the consumer property URI to this
                // prefix, so the slice below recovers the property whose value the strategy
                // computes.
                if (!relName.StartsWith("urn:atlas:vocab:hasStrategy:", StringComparison.Ordinal)) continue;
                var propUri = relName["urn:atlas:vocab:hasStrategy:".Length..];
                // A strategy for a property with no registered component cannot be stored or
                // routed, so it contributes nothing.
                if (!world.Components.TryGetId(propUri, out var consumerCompId)) continue;

                for (int srcEid = 0; srcEid < world.EntityCount; srcEid++)
                {
                    var edge = world.TemporalEdges.GetActive(srcEid, ri, nowTicksBake);
                    if (edge is null) continue;

                    // The strategy edge points at a strategy node entity; only calculated nodes
                    // carry arguments, so other node kinds are skipped here.
                    var (archetype, arrayIdx) = world.GetEntity(edge.Value.TargetId);
                    if (archetype.Name != "urn:atlas:vocab:CalculatedStrategyNode") continue;

                    var argsCol = archetype.GetColumnUntyped(argsCompId);
                    // A missing column or a value of another shape is treated as no arguments, so
                    // the consumer still gets an empty forward set.
                    var args = (argsCol?.GetBoxed(arrayIdx) as IReadOnlyList<StrategyArgument>)
                               ?? Array.Empty<StrategyArgument>();

                    // The forward entry is created before the arguments are read, so a calculated
                    // property with no resolvable property references still appears as a key with
                    // an empty source list.
                    if (!forward.TryGetValue(consumerCompId, out var fwdSet))
                    {
                        fwdSet = new HashSet<int>();
                        forward[consumerCompId] = fwdSet;
                    }

                    foreach (var arg in args)
                    {
                        if (arg.Source is not PropRefArgSource propRef) continue;
                        if (!world.Components.TryGetId(propRef.PropertyUri, out var sourceCompId)) continue;

                        // The component-level forward edge is recorded before the instance check,
                        // so an argument whose instance URI does not resolve still counts as a
                        // dependency for cycle detection but adds no entity routing.
                        fwdSet.Add(sourceCompId);

                        // With no instance URI the argument reads the property on the same entity
                        // that owns the strategy; otherwise it reads the named instance.
                        int sourceEid = srcEid;
                        if (propRef.InstanceUri is not null &&
                            !uriToEntityIndex.TryGetValue(propRef.InstanceUri, out sourceEid))
                            continue;

                        var sourceKey = (sourceEid, sourceCompId);

                        if (!sourceToCalcByComp.TryGetValue(consumerCompId, out var perCompRouting))
                            sourceToCalcByComp[consumerCompId] = perCompRouting = new Dictionary<(int, int), List<int>>();

                        if (!perCompRouting.TryGetValue(sourceKey, out var callers))
                            perCompRouting[sourceKey] = callers = new List<int>();

                        // Several arguments may reference the same source on one entity; the
                        // Contains check keeps each consuming entity listed once per source. The
                        // list is linear-scanned, which assumes few consumers per source.
                        if (!callers.Contains(srcEid)) callers.Add(srcEid);

                        if (!calcEntityInputsByComp.TryGetValue(consumerCompId, out var perCalcInputs))
                            calcEntityInputsByComp[consumerCompId] = perCalcInputs = new Dictionary<int, HashSet<(int eid, int compId)>>();

                        if (!perCalcInputs.TryGetValue(srcEid, out var inputs))
                            perCalcInputs[srcEid] = inputs = new HashSet<(int eid, int compId)>();

                        // Example: entity 7 computing component 12 from properties 3 on itself and
                        // 4 on entity 9 yields inputs {(7,3),(9,4)} for entity 7 under component
                        // 12.
                        inputs.Add(sourceKey);
                    }
                }
            }
        }

        // Freeze the consumer → sources map and derive the inverse source → consumers map.
        var frozenForward = new Dictionary<int, IReadOnlyList<int>>(forward.Count);
        var inverse = new Dictionary<int, HashSet<int>>();
        foreach (var (calcCompId, sourceCompIds) in forward)
        {
            // Each HashSet is copied to an array so the stored index cannot be mutated through the
            // builder's working sets.
            frozenForward[calcCompId] = sourceCompIds.ToArray();
            foreach (var sourceCompId in sourceCompIds)
            {
                if (!inverse.TryGetValue(sourceCompId, out var consumers))
                {
                    consumers = new HashSet<int>();
                    inverse[sourceCompId] = consumers;
                }
                // The inverse map inverts component-level edges only; e.g. forward 12→{3,4} gives
                // inverse 3→{12} and 4→{12}.
                consumers.Add(calcCompId);
            }
        }

        var frozenInverse = new Dictionary<int, IReadOnlyList<int>>(inverse.Count);
        foreach (var (sourceCompId, consumers) in inverse)
            frozenInverse[sourceCompId] = consumers.ToArray();

        var routing = BuildCalcRouting(sourceToCalcByComp, calcEntityInputsByComp);

        // Acyclicity is checked before the index is stored, so a cyclic graph throws and leaves
        // the previous index on the world untouched.
        ValidatePropertyDependencyAcyclicity(world, frozenForward);

        world.SetPropertyDependencyIndex(new PropertyDependencyIndex(frozenForward, frozenInverse, routing));
    }

    /// <summary>
    /// Freezes the per-calculated-component routing into
    /// <see cref="CalcRouting"/> records: the source → consuming entities
    /// map and the consuming entity → source inputs map.
    /// </summary>
    private static IReadOnlyDictionary<int, CalcRouting> BuildCalcRouting(
        Dictionary<int, Dictionary<(int, int), List<int>>> sourceToCalcByComp,
        Dictionary<int, Dictionary<int, HashSet<(int, int)>>> calcEntityInputsByComp)
    {
        var routing = new Dictionary<int, CalcRouting>(sourceToCalcByComp.Count);
        foreach (var (calcCompId, perSourceContributions) in sourceToCalcByComp)
        {
            var forwardFrozen = new Dictionary<(int, int), IReadOnlyList<int>>(perSourceContributions.Count);
            foreach (var (key, callers) in perSourceContributions)
                forwardFrozen[key] = callers.ToArray();

            var inverseAll = new Dictionary<int, IReadOnlyCollection<(int, int)>>();
            // Every calculated component with routing also has input entries, since both maps are
            // filled together; the check only guards against a missing key.
            if (calcEntityInputsByComp.TryGetValue(calcCompId, out var perCalcInputs))
            {
                foreach (var (eid, inputs) in perCalcInputs)
                    inverseAll[eid] = inputs.ToArray();
            }

            routing[calcCompId] = new CalcRouting(forwardFrozen, inverseAll);
        }

        return routing;
    }

    // -------------------------------------------------------------------------
    // Reference routing index
    // -------------------------------------------------------------------------

    /// <summary>
    /// Performs the eager load-time resolution pass for reference
    /// strategies and stores the resulting reference routing index on
    /// <paramref name="world"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// For every entity carrying a reference strategy node, this pass
    /// reads <c>@strategy:refInstanceUri</c> and <c>@strategy:refPropertyUri</c>
    /// and resolves the target <c>(entityId, componentId)</c>. Strategies
    /// whose instance or property does not resolve are skipped. Cycles
    /// between reference strategies are rejected.
    /// </para>
    /// <para>
    /// Each resolved reference registers one alias endpoint under its
    /// target. For a compound target that is sourced per field, the same
    /// endpoint is also registered under every leaf component of the
    /// target compound.
    /// </para>
    /// <para>
    /// When no reference strategies are present in the loaded world, an
    /// empty <see cref="ReferenceRouting"/> is stored.
    /// </para>
    /// </remarks>
    private static void BuildReferenceRouting(AtlasWorld world)
    {
        // Both column components must exist for any reference node to be readable; if either is
        // absent no reference can resolve, so an empty routing is stored.
        if (!world.Components.TryGetId("@strategy:refInstanceUri", out var refInstCompId) ||
            !world.Components.TryGetId("@strategy:refPropertyUri", out var refPropCompId))
        {
            world.SetReferenceRouting(ReferenceRouting.Empty);
            return;
        }

        long nowTicks = DateTime.UtcNow.Ticks;
        var uriToEntityIndex = world.UriToEntityIndex;

        // Resolve every reference strategy edge to its (alias entity, alias
        // component) → (target entity, target component) tuple.
        var resolved = new List<ResolvedReference>();

        for (int ri = 0; ri < world.RelTypeNames.Count; ri++)
        {
            var relName = world.RelTypeNames[ri];
            if (!relName.StartsWith("urn:atlas:vocab:hasStrategy:", StringComparison.Ordinal)) continue;

            var propUri = relName["urn:atlas:vocab:hasStrategy:".Length..];
            if (!world.Components.TryGetId(propUri, out var aliasCompId)) continue;

            for (int srcEid = 0; srcEid < world.EntityCount; srcEid++)
            {
                var edge = world.TemporalEdges.GetActive(srcEid, ri, nowTicks);
                if (edge is null) continue;

                var (archetype, arrayIdx) = world.GetEntity(edge.Value.TargetId);
                if (archetype.Name != "urn:atlas:vocab:ReferenceStrategyNode") continue;

                var refInstanceUri = archetype.GetColumnUntyped(refInstCompId)?.GetBoxed(arrayIdx) as string;
                var refPropertyUri = archetype.GetColumnUntyped(refPropCompId)?.GetBoxed(arrayIdx) as string;
                // A node missing either URI is skipped rather than rejected.
                if (string.IsNullOrEmpty(refInstanceUri) || string.IsNullOrEmpty(refPropertyUri)) continue;

                if (!uriToEntityIndex.TryGetValue(refInstanceUri, out var targetEntityId)) continue;
                if (!world.Components.TryGetId(refPropertyUri, out var targetCompId)) continue;

                resolved.Add(new ResolvedReference(
                    AliasEntityId: srcEid,
                    AliasComponentId: aliasCompId,
                    TargetEntityId: targetEntityId,
                    TargetComponentId: targetCompId));
            }
        }

        // Cycle validation runs before the empty check so that it always precedes any routing
        // being stored; with an empty list it returns at once.
        ValidateReferenceStrategyAcyclicity(world, resolved);

        if (resolved.Count == 0)
        {
            world.SetReferenceRouting(ReferenceRouting.Empty);
            return;
        }

        // Build the per-target alias-endpoint index.
        var byTargetEndpoint = new Dictionary<(int eid, int compId), List<AliasEndpoint>>();
        var byTargetEndpointComponentIds = new List<int>();
        var seenComponentIds = new HashSet<int>();

        foreach (var r in resolved)
        {
            // The remap tells consumers how to translate a change on a target component into the
            // alias component to refresh.
            var (leafRemap, hasAnyMaterialLeaf) = BuildReferenceLeafRemap(world, r.TargetComponentId, r.AliasComponentId);
            var endpoint = new AliasEndpoint(r.AliasEntityId, r.AliasComponentId, leafRemap, r.TargetComponentId, hasAnyMaterialLeaf);

            var rootKey = (r.TargetEntityId, r.TargetComponentId);
            if (!byTargetEndpoint.TryGetValue(rootKey, out var endpoints))
                byTargetEndpoint[rootKey] = endpoints = new List<AliasEndpoint>();
            endpoints.Add(endpoint);

            // The component list keeps first-seen order and holds each component id once, even
            // when several references share a target.
            if (seenComponentIds.Add(r.TargetComponentId))
                byTargetEndpointComponentIds.Add(r.TargetComponentId);

            // A compound target sourced per field is also routed through each of its leaf components.
            if (hasAnyMaterialLeaf &&
                world.TryGetCompoundPropertyBinding(r.TargetComponentId, out var binding) &&
                binding is not null &&
                world.IsSourcedPerField(r.TargetEntityId, r.TargetComponentId))
            {
                // The same endpoint object is added under the root and every leaf key, so
                // consumers of any leaf see the full remap.
                foreach (var leafCompId in binding.LeafPathToCompId.Values)
                {
                    var leafKey = (r.TargetEntityId, leafCompId);
                    if (!byTargetEndpoint.TryGetValue(leafKey, out var leafEndpoints))
                        byTargetEndpoint[leafKey] = leafEndpoints = new List<AliasEndpoint>();
                    leafEndpoints.Add(endpoint);

                    if (seenComponentIds.Add(leafCompId))
                        byTargetEndpointComponentIds.Add(leafCompId);
                }
            }
        }

        // Build the public reference-routing index. Each target tuple maps
        // to the full sequence of alias endpoints registered for it.
        var refRouting = System.Linq.Enumerable.ToDictionary(
            byTargetEndpoint,
            kvp => kvp.Key,
            kvp => (IReadOnlyList<AliasEndpoint>)kvp.Value.ToArray());

        world.SetReferenceRouting(new ReferenceRouting(
            refRouting,
            byTargetEndpointComponentIds));
    }

    /// <summary>
    /// Computes the per-leaf remap dictionary for a reference tuple.
    /// </summary>
    /// <returns>
    /// When both the target and the alias resolve to compound bindings, the
    /// remap of every target leaf component id to the alias leaf component
    /// id at the same leaf path, together with <c>true</c>. Otherwise a
    /// single root-level mapping (target component id → alias component id)
    /// together with <c>false</c>.
    /// </returns>
    private static (IReadOnlyDictionary<int, int> LeafRemap, bool HasAnyMaterialLeaf)
        BuildReferenceLeafRemap(AtlasWorld world, int targetComponentId, int aliasComponentId)
    {
        // Remapping by shared leaf path only works when both sides are compound; a leaf path
        // present on the target but absent on the alias is simply left out of the bridge.
        if (world.TryGetCompoundPropertyBinding(targetComponentId, out var targetBinding) && targetBinding is not null &&
            world.TryGetCompoundPropertyBinding(aliasComponentId, out var aliasBinding) && aliasBinding is not null)
        {
            var bridge = new Dictionary<int, int>(targetBinding.LeafPathToCompId.Count);
            foreach (var (path, compId) in targetBinding.LeafPathToCompId)
            {
                if (aliasBinding.LeafPathToCompId.TryGetValue(path, out var matchingLeaf))
                    bridge[compId] = matchingLeaf;
            }
            // True is returned even when no paths matched and the bridge is empty, because the
            // flag reports that both sides are compound, not that a leaf was mapped.
            return (bridge, HasAnyMaterialLeaf: true);
        }

        var fallback = new Dictionary<int, int>();
        fallback[targetComponentId] = aliasComponentId;
        return (fallback, HasAnyMaterialLeaf: false);
    }

    private static void ValidateReferenceStrategyAcyclicity(AtlasWorld world, List<ResolvedReference> refs)
    {
        if (refs.Count == 0) return;

        // Graph nodes are (entity, component) pairs, with an edge from each alias to its target; a
        // chain of references resolving back to an earlier alias forms a cycle.
        var edges = new Dictionary<(int, int), List<(int, int)>>();
        foreach (var r in refs)
        {
            var aliasNode = (r.AliasEntityId, r.AliasComponentId);
            if (!edges.TryGetValue(aliasNode, out var targets))
            {
                edges[aliasNode] = targets = new List<(int, int)>();
            }
            targets.Add((r.TargetEntityId, r.TargetComponentId));
        }

        var color = new Dictionary<(int, int), int>();
        var stack = new List<(int, int)>();

        void dfs((int, int) node)
        {
            // Colour 0 is unvisited (the default for a missing key), 1 is on the current DFS path
            // and 2 is finished; reaching a colour-1 node means a back edge, i.e. a cycle.
            color[node] = 1;
            stack.Add(node);
            
            if (edges.TryGetValue(node, out var neighbors))
            {
                foreach (var next in neighbors)
                {
                    color.TryGetValue(next, out var nextColor);
                    if (nextColor == 1)
                    {
                        // Only the node closing the cycle is named in the message, not the full
                        // path.
                        throw new InvalidOperationException($"Circular reference strategy detected involving targets: {DescribeReferenceEndpoint(world, next.Item1, next.Item2)}");
                    }
                    if (nextColor == 0)
                    {
                        dfs(next);
                    }
                }
            }
            
            stack.RemoveAt(stack.Count - 1);
            color[node] = 2;
        }

        foreach (var node in edges.Keys)
        {
            if (color.GetValueOrDefault(node) != 0) continue;
            dfs(node);
        }
    }

    private static string DescribeReferenceEndpoint(AtlasWorld world, int entityId, int componentId)
    {
        string? uri = null;
        // This is a linear scan of the URI index, acceptable because it runs only while building
        // an error message.
        foreach (var (candidateUri, candidateId) in world.UriToEntityIndex)
        {
            if (candidateId == entityId)
            {
                uri = candidateUri;
                break;
            }
        }
        
        var compName = world.Components.GetName(componentId);
        var lastColon = compName.LastIndexOf(':');
        // Only the text after the last colon is kept; a name ending in a colon or with none is
        // kept whole. E.g. "urn:x:flowRate" gives "flowRate".
        var shortCompName = lastColon >= 0 && lastColon < compName.Length - 1
            ? compName[(lastColon + 1)..]
            : compName;
            
        // Entities with no URI in the index are shown by their numeric id.
        return $"{uri ?? $"entity#{entityId}"}.{shortCompName}";
    }

    /// <summary>
    /// Runs the build-time property-dependency acyclicity check on the
    /// component-level dependency map produced by
    /// <see cref="BuildPropertyDependencyIndex"/>, throwing
    /// <see cref="InvalidOperationException"/> on the first cycle found.
    /// </summary>
    private static void ValidatePropertyDependencyAcyclicity(
        AtlasWorld world,
        IReadOnlyDictionary<int, IReadOnlyList<int>> forward)
    {
        if (forward.Count == 0) return;

        var color = new Dictionary<int, int>(forward.Count);
        var path = new List<int>();

        foreach (var root in forward.Keys)
        {
            // Roots finished by an earlier traversal are skipped, so each component is expanded at
            // most once.
            if (!color.TryGetValue(root, out var c) || c == 0)
                DfsCheckPropertyDependencyCycles(root, forward, color, path, world);
        }
    }

    private static void DfsCheckPropertyDependencyCycles(
        int node,
        IReadOnlyDictionary<int, IReadOnlyList<int>> forward,
        Dictionary<int, int> color,
        List<int> path,
        AtlasWorld world)
    {
        color[node] = 1;
        path.Add(node);

        if (forward.TryGetValue(node, out var neighbors))
        {
            foreach (var next in neighbors)
            {
                color.TryGetValue(next, out var nextColor);

                if (nextColor == 1)
                {
                    // The cycle is sliced from where the repeated node first sits on the path and
                    // the node is appended again to close it, e.g. path [5,8,2] reaching 8 prints
                    // 8 → 2 → 8.
                    var cycleStart = path.IndexOf(next);
                    var cycle = path.Skip(cycleStart).Append(next).Select(id => world.Components.GetName(id));
                    throw new InvalidOperationException(
                        $"Circular dependency detected in calculated-property graph: {string.Join(" → ", cycle)}");
                }

                // Sources that are not calculated have no forward entry and finish immediately as
                // leaves.
                if (nextColor == 0)
                    DfsCheckPropertyDependencyCycles(next, forward, color, path, world);
            }
        }

        // The node leaves the path and turns finished only after all its sources, so a later visit
        // through another consumer does not report a false cycle.
        path.RemoveAt(path.Count - 1);
        color[node] = 2;
    }

    private static void ValidateCalculatedStrategyDependencies(AtlasWorld world)
    {
        if (!world.Components.TryGetId("@strategy:arguments", out var argsCompId)) return;

        var now = DateTime.UtcNow.Ticks;

        // (consumerEntityId, consumerPropUri) -> [(sourceEntityId, sourcePropUri)]
        var graph = new Dictionary<(int entityId, string propUri), List<(int entityId, string propUri)>>();

        for (int ri = 0; ri < world.RelTypeNames.Count; ri++)
        {
            var relName = world.RelTypeNames[ri];
            if (!relName.StartsWith("urn:atlas:vocab:hasStrategy:", StringComparison.Ordinal)) continue;

            var consumerPropUri = relName["urn:atlas:vocab:hasStrategy:".Length..];

            for (int srcEid = 0; srcEid < world.EntityCount; srcEid++)
            {
                var edge = world.TemporalEdges.GetActive(srcEid, ri, now);
                if (edge is null) continue;

                var (archetype, arrayIdx) = world.GetEntity(edge.Value.TargetId);
                if (archetype.Name != "urn:atlas:vocab:CalculatedStrategyNode") continue;

                var argsCol = archetype.GetColumnUntyped(argsCompId);
                var args = (argsCol?.GetBoxed(arrayIdx) as IReadOnlyList<StrategyArgument>)
                           ?? Array.Empty<StrategyArgument>();

                var consumerKey = (srcEid, consumerPropUri);
                // Every calculated consumer gets a node even with no property references, so it is
                // visited as a root.
                if (!graph.ContainsKey(consumerKey)) graph[consumerKey] = new List<(int, string)>();

                foreach (var arg in args)
                {
                    if (arg.Source is PropRefArgSource propRef)
                    {
                        int sourceEid = srcEid;
                        if (propRef.InstanceUri is not null)
                        {
                            // Unlike the component-level index, an unresolved instance drops the
                            // argument entirely here, since no entity-level node can be formed.
                            if (!world.UriToEntityIndex.TryGetValue(propRef.InstanceUri, out sourceEid))
                                continue;
                        }
                        graph[consumerKey].Add((sourceEid, propRef.PropertyUri));
                    }
                }
            }
        }

        // An empty graph means no calculated strategies were active at this instant.
        if (graph.Count == 0) return;

        var visited = new HashSet<(int, string)>();
        var recursionStack = new HashSet<(int, string)>();
        foreach (var node in graph.Keys)
        {
            if (!visited.Contains(node))
                DfsCheckCycles(node, graph, visited, recursionStack);
        }
    }
}
