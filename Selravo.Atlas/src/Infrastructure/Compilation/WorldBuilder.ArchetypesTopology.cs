using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation
{
    public static partial class WorldBuilder
    {
        private static IReadOnlyList<StrategyArgument> MapArguments(
            IReadOnlyList<FunctionArgument> args,
            FunctionDefinition? function = null)
        {
            return args.Select(a =>
            {
                var paramKey = NormalizeParameterKey(a.ParameterName, function);
                var order = a.Order;
                StrategyArgumentSource source = a.ValueSource switch
                {
                    LiteralValueSource lit => new LiteralArgSource(lit.Value),
                    PropertyReferenceSource pr => new PropRefArgSource(pr.PropertyUri, pr.InstanceUri),
                    _ => new LiteralArgSource((object?)null),
                };
                return new StrategyArgument(paramKey, order, source);
            }).ToList();
        }

        /// <summary>
        /// Flatten pre-expanded strategy arguments (parameterized-argument UNION
        /// already unrolled by the loader).
        /// </summary>
        private static IReadOnlyList<StrategyArgument> MapExpandedArguments(
            IReadOnlyList<ExpandedStrategyArgument>? args,
            FunctionDefinition? function = null)
        {
            if (args == null || args.Count == 0)
                return Array.Empty<StrategyArgument>();
            return args.Select(a =>
            {
                var paramKey = NormalizeParameterKey(a.Parameter, function);
                var order = a.Order;
                StrategyArgumentSource source = a.Type switch
                {
                    "propertyRef" => new PropRefArgSource(a.PropertyUri ?? "", a.InstanceUri),
                    _ => new LiteralArgSource(a.Value),
                };
                return new StrategyArgument(paramKey, order, source);
            }).ToList();
        }

        /// <summary>
        /// Look up a FunctionDefinition by URI. Returns null when the URI is
        /// missing from the map; downstream consumers treat that as "no order,
        /// pass args through as-is."
        /// </summary>
        private static FunctionDefinition? ResolveFunction(
            IReadOnlyDictionary<string, FunctionDefinition> functionsByUri,
            string? functionUri)
        {
            if (functionUri == null) return null;
            return functionsByUri.TryGetValue(functionUri, out var def) ? def : null;
        }

        private static string NormalizeParameterKey(string? parameter, FunctionDefinition? function)
        {
            // Null or empty names and calls with no function return the input untouched; the
            // null-forgiving operator means a null parameter comes back as null.
            if (string.IsNullOrEmpty(parameter) || function is null)
                return parameter!;

            // Already a predicate URI declared by the function — pass through.
            foreach (var p in function.Parameters)
                if (string.Equals(p.PredicateUri, parameter, StringComparison.Ordinal))
                    return parameter;

            // Bare-name authoring: resolve to the unique declared parameter URI.
            ParameterDefinition? match = null;
            foreach (var p in function.Parameters)
            {
                if (string.Equals(p.Name, parameter, StringComparison.Ordinal))
                {
                    // A bare name matching two declared parameters is returned unchanged rather
                    // than resolved to either URI.
                    if (match != null) return parameter; // ambiguous — leave as-is
                    match = p;
                }
            }
            // With no name match the input is returned as written, so a key that fits no parameter
            // passes through unnormalized.
            return match?.PredicateUri ?? parameter;
        }

        /// <summary>
        /// Define archetypes with fixed-capacity SoA chunks.
        /// </summary>
        private static void DefineArchetypes(
            World world,
            IOntologyStore ontology,
            IReadOnlyList<ArchetypePropertySet> archetypeSets,
            IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
            IReadOnlyDictionary<string, CompositeBindingPlan> compositePlans,
            IReadOnlyDictionary<string, int> rowsByArchetype)
        {
            foreach (var set in archetypeSets)
            {
                var archetypeUri = set.ArchetypeUri;
                // An archetype URI already defined, including one repeated later in the list, is
                // skipped, so the first set's column layout wins.
                if (world.HasArchetype(archetypeUri))
                    continue;

                var comps = new List<(string Uri, Type Type)>();

                // These two columns come first on every archetype; LoadInstances writes the Uri
                // column for each entity and the Label column when a label is present.
                comps.Add(("@entity:Uri", typeof(string)));
                comps.Add(("@entity:Label", typeof(string)));

                // Relationship kind: reserved endpoint columns (mirrors LoadInstances).
                if (set.IsRelationship)
                {
                    comps.Add(("urn:atlas:vocab:Source", typeof(string)));
                    comps.Add(("urn:atlas:vocab:Target", typeof(string)));
                }

                foreach (var prop in set.Properties)
                {
                    var compoundDef = ResolveCompoundDescriptor(ontology, prop, compoundTypes, set);
                    if (compoundDef != null)
                    {
                        // The prop URI itself has no data column.
                        // Use a sentinel type so the URI is still registered for query-time lookups.
                        comps.Add((prop.Uri, typeof(void)));
                        // Create a real column for EACH LEAF (at any nesting depth) so bracket
                        // access reads actual stored values through the World API.
                        // Leaf URI: {propUri}.{Seg1}...{SegN}; leaf column type per terminal field.
                        foreach (var (segments, leafType) in FlattenLeafPaths(compoundDef))
                        {
                            // Example: property "p" with leaf path [Address, City] gets column
                            // "p.Address.City".
                            var leafUri = prop.Uri + "." + string.Join(".", segments);
                            comps.Add((leafUri, leafType));
                        }

                        // FlattenLeafPaths skips nested compounds (they're containers, not
                        // leaves). Add a sentinel void column for each nested container at any
                        // depth.
                        if (compositePlans.ContainsKey(prop.Uri))
                            AddNestedCompoundVoids(comps, prop.Uri, compoundDef);
                    }
                    else
                    {
                        var scalarSpace = ArchetypeScalarRange(ontology, prop, set);
                        var type = MapRangeToType(scalarSpace);
                        comps.Add((prop.Uri, type));
                    }
                }

                var count = rowsByArchetype.GetValueOrDefault(archetypeUri);
                // Capacity is the known row count plus 16 headroom, never below EntityBudgetSlack;
                // for example, 100 rows give max(116, EntityBudgetSlack).
                var capacity = Math.Max(count + 16, EntityBudgetSlack);
                world.DefineArchetype(archetypeUri, capacity, comps.ToArray());
            }
        }

        private static void AddNestedCompoundVoids(List<(string Uri, Type Type)> components, string uri,
            CompoundTypeDescriptor descriptor)
        {
            foreach (var field in descriptor.Fields)
            {
                if (field.NestedCompound is null) continue;
                // The path grows one field per level, for example "p.Outer" and then
                // "p.Outer.Inner", matching the leaf URI scheme in DefineArchetypes.
                var segmentUri = uri + "." + field.Name;
                components.Add((segmentUri, typeof(void)));
                AddNestedCompoundVoids(components, segmentUri, field.NestedCompound);
            }
        }

        /// <summary>
        /// Build entity-scoped property-name fallback tables from the archetype sets.
        /// The last URI segment (after the final ':') maps to the property URI +
        /// ComponentId so properties can be found by their short name.
        /// </summary>
        private static void BuildPropertyNameIndex(World world, IReadOnlyList<ArchetypePropertySet> archetypePropertySets)
        {
            var index = new Dictionary<string, IReadOnlyDictionary<string, PropertyLookupEntry>>(StringComparer.Ordinal);
            foreach (var set in archetypePropertySets)
            {
                var table = new Dictionary<string, PropertyLookupEntry>(StringComparer.Ordinal);
                foreach (var prop in set.Properties)
                {
                    // Properties with no registered component are left out of the short-name
                    // table.
                    if (!world.Components.TryGetId(prop.Uri, out var compId)) continue;
                    var lastSegment = LastUriSegment(prop.Uri);
                    if (string.IsNullOrEmpty(lastSegment)) continue;
                    if (table.TryGetValue(lastSegment, out var existing))
                    {
                        // Same leaf name, two distinct URIs — mark ambiguous for diagnostics.
                        if (existing.PropertyUri != prop.Uri)
                        {
                            var candidates = existing.AmbiguityCandidates == null
                                ? new List<string> { existing.PropertyUri, prop.Uri }
                                : new List<string>(existing.AmbiguityCandidates) { prop.Uri };
                            // The first URI keeps the lookup and its component id; later URIs only
                            // extend the candidate list, so the entry stays resolvable but is
                            // flagged ambiguous.
                            table[lastSegment] = new PropertyLookupEntry(existing.PropertyUri, existing.ComponentId, candidates);
                        }
                    }
                    else
                    {
                        table[lastSegment] = new PropertyLookupEntry(prop.Uri, compId, null);
                    }
                }
                index[set.ArchetypeUri] = table;
            }
            world.SetPropertyNameTables(index);
        }

        private static string LastUriSegment(string uri)
        {
            var i = uri.LastIndexOf(':');
            // A URI with no colon, or one ending in a colon, is returned whole; for example,
            // "a:b:name" gives "name" and "a:b:" gives "a:b:".
            return i >= 0 && i < uri.Length - 1 ? uri.Substring(i + 1) : uri;
        }

        /// <summary>
        /// Create entities and populate properties from ExpandedInstances.
        /// Returns mapping of instance ID/URI → entity ID.
        /// </summary>
        private static Dictionary<string, int> LoadInstances(
            World world,
            ComponentRegistry registry,
            IEnumerable<ExpandedInstance> instances,
            IReadOnlyDictionary<string, int> propertyCountByNodeType,
            out int nodeInstanceCount,
            out int instancePropertyCount)
        {
            var uriToEntityId = new Dictionary<string, int>();

            var uriCompId = registry.GetId("@entity:Uri");
            var labelCompId = registry.GetId("@entity:Label");
            // Reserved endpoint columns, defined on relationship archetypes by
            // DefineArchetypes.
            var sourceCompId = registry.GetId("urn:atlas:vocab:Source");
            var targetCompId = registry.GetId("urn:atlas:vocab:Target");

            nodeInstanceCount = 0;
            instancePropertyCount = 0;

            foreach (var inst in instances)
            {
                var archetypeUri = inst.InstanceType;
                // Instances whose type has no archetype are silently dropped, and any edge that
                // points at them is later skipped in BuildTopology.
                if (world.HasArchetype(archetypeUri))
                {
                    // Only instance types listed in the count map are added to the statistics;
                    // entities are created for every known archetype whether listed or not.
                    if (propertyCountByNodeType.TryGetValue(archetypeUri, out var propCount))
                    {
                        nodeInstanceCount++;
                        instancePropertyCount += propCount;
                    }

                    var arch = world.GetArchetype(archetypeUri);
                    var entityId = world.CreateEntity(arch);
                    var (resolvedArch, rowId) = world.GetEntity(entityId);
                    resolvedArch.Set(rowId, uriCompId, inst.Id);
                    // A repeated instance id creates a second entity, and the map keeps only the
                    // last one.
                    uriToEntityId[inst.Id] = entityId;

                    if (inst.Label != null)
                    {
                        resolvedArch.Set(rowId, labelCompId, inst.Label);
                    }

                    // Materialize the endpoint URIs as real columns only when
                    // BOTH the value is present AND the column exists on the
                    // archetype; archetypes that don't declare the reserved
                    // columns simply skip them.
                    if (inst.SourceEndpoint != null && resolvedArch.HasColumn(sourceCompId))
                        resolvedArch.Set(rowId, sourceCompId, inst.SourceEndpoint);
                    if (inst.TargetEndpoint != null && resolvedArch.HasColumn(targetCompId))
                        resolvedArch.Set(rowId, targetCompId, inst.TargetEndpoint);
                }
            }

            return uriToEntityId;
        }

        /// <summary>
        /// Build CSR topology from relationship instances.
        /// Creates forward and reverse adjacency structures that the iterators use.
        ///
        /// Relationship endpoints are resolved into source → target edges, each
        /// carrying its relationship type and the relationship entity.
        /// </summary>
        private static void BuildTopology(
            World world,
            IReadOnlyList<RelationshipDefinition> relationships,
            IReadOnlyList<ExpandedInstance> instances,
            Dictionary<string, int> uriToEntityId)
        {
            // Register relationship types, their parent links (BaseType and
            // Parent) and their declared inverse names.
            foreach (var rel in relationships)
            {
                var relTypeId = world.GetOrRegisterRelType(rel.Uri);

                foreach (var parent in new[] { rel.BaseType, rel.Parent })
                {
                    // A type that names itself as base or parent gets no self-link, which keeps
                    // the parent chain from looping on itself.
                    if (!string.IsNullOrEmpty(parent) && parent != rel.Uri)
                    {
                        var parentRelTypeId = world.GetOrRegisterRelType(parent);
                        world.RegisterRelTypeParent(relTypeId, parentRelTypeId);
                    }
                }

                world.RegisterRelTypeInverseName(relTypeId, rel.InverseName);
            }

            // Build edges. Forward and reverse topology are built from the same edges.
            var edgeCount = 0;
            var sources = new List<int>();
            var targets = new List<int>();
            var relTypeIds = new List<int>();
            var edgeEntityIds = new List<int>();

            var resolved = RelationshipEndpointResolver.Resolve(instances);
            foreach (var edge in resolved.Edges)
            {
                // An edge is kept only when its type is registered and its source, target and
                // relationship entity all loaded; otherwise it is dropped without an error.
                if (!world.HasRelType(edge.TypeUri)) continue;
                if (!uriToEntityId.TryGetValue(edge.SourceUrn, out var srcId)) continue;
                if (!uriToEntityId.TryGetValue(edge.TargetUrn, out var tgtId)) continue;
                if (!uriToEntityId.TryGetValue(edge.EdgeUrn, out var relEntityId)) continue;

                sources.Add(srcId);
                targets.Add(tgtId);
                relTypeIds.Add(world.GetRelTypeId(edge.TypeUri));
                edgeEntityIds.Add(relEntityId);
                edgeCount++;
            }

            // With no edges neither topology is built, so an instance graph with no relationships
            // leaves the topology layers unset.
            if (edgeCount > 0)
            {
                var srcArr = sources.ToArray();
                var tgtArr = targets.ToArray();
                var typeArr = relTypeIds.ToArray();
                var entArr = edgeEntityIds.ToArray();
                // Both directions get the same parallel arrays, so index i describes the same edge
                // forward and reverse.
                world.BuildTopology(srcArr, tgtArr, typeArr, entArr);
                world.BuildReverseTopology(srcArr, tgtArr, typeArr, entArr);
            }
        }

        /// <summary>
        /// Emit schema edges over archetype ids into a SEPARATE topology layer
        /// (SchemaTopology), kept apart from the instance-level
        /// Topology/ReverseTopology.
        /// </summary>
        private static void BuildSchemaTopology(
            World world,
            IReadOnlyList<NodeDefinition> nodeTypes,
            IReadOnlyList<RelationshipDefinition> relationships)
        {
            var subClassOfRelType = world.GetOrRegisterRelType("urn:atlas:vocab:subClassOf");
            var srcArchetypes = new List<int>();
            var tgtArchetypes = new List<int>();
            var relTypeIds = new List<int>();

            // Node subclass: child archetype --subClassOf--> parent archetype.
            foreach (var node in nodeTypes)
            {
                // The NodeBase root gets no subClassOf edge, so root types have no parent in the
                // schema graph.
                if (node.ParentType == null || node.ParentType == "urn:atlas:vocab:NodeBase") continue;
                if (!world.HasArchetype(node.Uri) || !world.HasArchetype(node.ParentType)) continue;

                srcArchetypes.Add(world.GetArchetype(node.Uri).Id);
                tgtArchetypes.Add(world.GetArchetype(node.ParentType).Id);
                relTypeIds.Add(subClassOfRelType);
            }

            // Relationship types: source-endpoint archetype --rel--> target-endpoint
            // archetype, one edge per (source, target) pair.
            foreach (var rel in relationships)
            {
                var srcAtomIds = rel.SourceEndpointMembers.Where(world.HasArchetype)
                    .Select(uri => world.GetArchetype(uri).Id).ToList();
                // Relationship types with no loaded archetype on either side add no schema edges.
                if (srcAtomIds.Count == 0) continue;

                var tgtAtomIds = rel.TargetEndpointMembers.Where(world.HasArchetype)
                    .Select(uri => world.GetArchetype(uri).Id).ToList();
                if (tgtAtomIds.Count == 0) continue;

                var relSubClassOfId = world.GetOrRegisterRelType(rel.Uri);
                // Each source member is paired with each target member, so 2 sources and 3 targets
                // give 6 edges of the relationship type.
                foreach (var s in srcAtomIds)
                {
                    foreach (var t in tgtAtomIds)
                    {
                        srcArchetypes.Add(s);
                        tgtArchetypes.Add(t);
                        relTypeIds.Add(relSubClassOfId);
                    }
                }
            }

            if (srcArchetypes.Count > 0)
            {
                world.BuildSchemaTopology(
                    srcArchetypes.ToArray(),
                    tgtArchetypes.ToArray(),
                    relTypeIds.ToArray());
            }
        }
        /// <summary>
        /// Per-archetype refinement of compound bindings, scalar ranges and
        /// enum types. A compound property whose descriptor resolves
        /// differently for an archetype gets a per-archetype binding; pinned
        /// enum overrides restamp the affected columns' enum types. Scalar
        /// properties record their range globally the first time they are
        /// seen and per archetype where it differs. No-op when no archetype
        /// set carries pins.
        /// </summary>
        private static void ApplyArchetypeTypeResolution(
            World world,
            IOntologyStore ontology,
            IReadOnlyList<ArchetypePropertySet> archetypeSets,
            IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
            IReadOnlyList<CompoundBindingPlan> compoundPlans)
        {
            // With no pins anywhere, no archetype-specific range, compound binding or enum is
            // recorded, and every archetype uses the global registrations.
            if (!archetypeSets.Any(s => s.Pins.Count > 0))
                return;

            // Scalar properties are globally registered by schema URI; first one wins.
            var globalSeen = new HashSet<string>(StringComparer.Ordinal);
            var globalFirstRange = new Dictionary<string, string?>(StringComparer.Ordinal);
            var archetypeSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var set in archetypeSets)
            {
                // Duplicate sets for the same archetype URI are still walked for the global
                // bookkeeping, but only the first gets an archetype and so can write per-archetype
                // overrides.
                var firstTimeSeen = archetypeSeen.Add(set.ArchetypeUri)
                    && world.HasArchetype(set.ArchetypeUri);
                var archetype = firstTimeSeen ? world.GetArchetype(set.ArchetypeUri) : null;

                foreach (var prop in set.Properties)
                {
                    // Marked as seen before the component lookup, so a property with no column
                    // still counts as seen and a later archetype will not take the first-seen path
                    // for it.
                    var firstTimeProp = globalSeen.Add(prop.Uri);
                    if (!world.Components.TryGetId(prop.Uri, out var componentId))
                        continue;

                    var compDesc = ResolveCompoundDescriptor(ontology, prop, compoundTypes, set);
                    if (compDesc != null)
                    {
                        // Override the global compound binding when this archetype
                        // resolves a structurally different descriptor.
                        // OverrideNestedCompoundBindings remaps nested compounds.
                        if (archetype != null
                            && world.TryGetCompoundPropertyBinding(componentId, out var existing)
                            && existing != null)
                        {
                            // The first archetype to see a property set the global binding, so
                            // comparing it with itself is skipped; later archetypes override only
                            // when the leaf-path and leaf-type signature differs, and they reuse
                            // the existing leaf column ids.
                            if (!firstTimeProp && DescriptorSignature(compDesc) != DescriptorSignature(existing.Descriptor))
                            {
                                world.SetArchetypeCompoundPropertyBinding(
                                    archetype.Id,
                                    new CompoundPropertyBinding(
                                        componentId,
                                        compDesc,
                                        existing.LeafPathToCompId,
                                        existing.IsStaticStored));
                                OverrideNestedCompoundBindings(
                                    world, archetype, prop.Uri, compDesc, compoundPlans);
                            }

                            // Per-archetype enum refinement: when this archetype's
                            // pin map overrode the root or any nested enum leaf,
                            // restamp those columns' enum types.
                            if (set.PinsProperty(prop.Uri))
                            {
                                var pinnedOverrides = ontology
                                    .GetEffectiveCompoundRange(set.ArchetypeUri, prop.Uri)
                                    ?.FieldEnumOverrides;
                                if (pinnedOverrides is not null && pinnedOverrides.Count > 0)
                                {
                                    foreach (var (enumLeafPath, enumUri) in pinnedOverrides)
                                    {
                                        var enumLeafUri = prop.Uri + "." + enumLeafPath;
                                        if (!world.Components.TryGetId(enumLeafUri, out var enumLeafCompId))
                                            continue;
                                        var currentEnum = world.TryGetComponentEnumType(enumLeafCompId);
                                        if (string.Equals(currentEnum, enumUri, StringComparison.Ordinal))
                                            continue;
                                        world.SetArchetypeComponentEnumType(archetype.Id, enumLeafCompId, enumUri);
                                    }
                                }
                            }
                        }
                    }
                    else if (prop.Range is null)
                    {
                        var sr = ArchetypeScalarRange(ontology, prop, set);
                        if (firstTimeProp)
                        {
                            // The first range is stored even when null, so later archetypes
                            // compare against null and override whenever they resolve a non-null
                            // range.
                            globalFirstRange[prop.Uri] = sr;
                            if (sr is not null)
                                world.SetScalarPropertyRange(componentId, sr);
                        }
                        else if (archetype != null)
                        {
                            // Override only when this archetype's range differs
                            // from the global one (e.g. a node subclass narrowing
                            // its own declared scalar). No-op for the common case
                            // where both archetypes share the inherited range.
                            if (!string.Equals(sr, globalFirstRange.GetValueOrDefault(prop.Uri), StringComparison.Ordinal))
                                world.SetArchetypeScalarPropertyRange(archetype.Id, componentId, sr);
                        }

                        // Range enum of a pinned scalar property, stamped per archetype.
                        if (archetype != null && set.PinsProperty(prop.Uri))
                        {
                            foreach (var pin in set.Pins)
                            {
                                if (!string.Equals(pin.PropertyUri, prop.Uri, StringComparison.Ordinal)) continue;
                                if (pin.FieldEnumOverrides is null) continue;
                                // Top-level range enum lives under the empty-path
                                // sentinel (string.Empty). Compound sub-field enums
                                // use dot-paths.
                                if (!pin.FieldEnumOverrides.TryGetValue(string.Empty, out var rangeEnumIri)) continue;
                                // Skipped when the global enum already matches, so per-archetype
                                // entries exist only where they differ.
                                if (string.Equals(world.TryGetComponentEnumType(componentId), rangeEnumIri, StringComparison.Ordinal)) continue;
                                world.SetArchetypeComponentEnumType(archetype.Id, componentId, rangeEnumIri);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the outer compound's pin override flips ActiveBranch (e.g. agent-instruction),
        /// any nested compound attached to a leaf of a different branch must also be remapped
        /// for this archetype. The compound plan already enumerates every (property, leaf-path)
        /// pair so we walk plans whose PropertyUri falls under the outer prop's namespace and
        /// re-look-up the active descriptor by applying the same path through the pinned root.
        /// </summary>
        private static void OverrideNestedCompoundBindings(
            World world,
            Archetype archetype,
            string rootUri,
            CompoundTypeDescriptor rootDescriptor,
            IReadOnlyList<CompoundBindingPlan> compoundPlans)
        {
            var prefix = rootUri + ".";
            foreach (var plan in compoundPlans)
            {
                if (!plan.PropertyUri.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (!world.Components.TryGetId(plan.PropertyUri, out var compId)) continue;
                if (!world.TryGetCompoundPropertyBinding(compId, out var existing) || existing is null) continue;

                // Walk the pinned root descriptor along the plan's leaf-path so we
                // resolve the nested descriptor active in THIS archetype's branch.
                var leafPath = plan.PropertyUri.Substring(prefix.Length);
                var pinnedDescriptor = rootDescriptor;
                foreach (var segment in leafPath.Split('.'))
                {
                    // Each segment descends one nested-compound level; a missing field or a leaf
                    // with no NestedCompound ends the walk with null and the plan is skipped, so
                    // only paths naming containers in this archetype's active branch get a
                    // binding.
                    pinnedDescriptor = pinnedDescriptor?.Fields.FirstOrDefault(f => f.Name == segment)?.NestedCompound;
                    if (pinnedDescriptor is null) break;
                }
                if (pinnedDescriptor is null) continue;

                world.SetArchetypeCompoundPropertyBinding(
                    archetype.Id,
                    new CompoundPropertyBinding(
                        compId,
                        pinnedDescriptor,
                        existing.LeafPathToCompId,
                        existing.IsStaticStored));
            }
        }

        /// <summary>
        /// Structural signature of a compound descriptor (leaf paths + leaf
        /// types). Used to compare two archetypes' resolutions of the same
        /// compound property — string comparison of the signature surfaces
        /// structural divergence (e.g. activeBranch differing).
        /// </summary>
        private static string DescriptorSignature(CompoundTypeDescriptor descriptor)
        {
            return string.Join(";", descriptor.EnumerateLeaves()
                .Select(l => string.Join(".", l.Item1) + "=" + l.Item2!.TypeUri));
        }

        // Stamp enum types onto the leaf columns of compound properties.
        // Runs once the columns exist with allocated component ids.
        private static void StampEnumBindings(World world,
            IOntologyStore ontology, IReadOnlyList<PropertyDefinition> properties)
        {
            var propertyByUri = properties.ToDictionary(p => p.Uri, StringComparer.Ordinal);
            foreach (var prop in properties)
            {
                // An inline compound range on the property takes precedence over the one the
                // ontology stores.
                Visit(prop.Uri, prop.CompoundRange ?? ontology.GetCompoundRange(prop.Uri));
            }

            void Visit(string bareUri, CompoundRangeSpec? range)
            {
                if (range is null) { return; }
                // A base compound field takes its field property's enum type; the range's own
                // enum overrides win over it.
                var enumByField = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var field in ontology.GetCompoundType(range.BaseCompoundUri)?.Fields ?? [])
                {
                    if (propertyByUri.TryGetValue(field.PropertyUri, out var fieldProperty)
                        && fieldProperty.EnumType is { } fieldEnum)
                    {
                        enumByField[field.Name] = fieldEnum;
                    }
                }
                foreach (var (field, enumUri) in range.FieldEnumOverrides ?? new Dictionary<string, string>())
                {
                    enumByField[field] = enumUri;
                }
                foreach (var (field, enumUri) in enumByField)
                {
                    var leafUri = bareUri + "." + field;
                    if (world.Components.TryGetId(leafUri, out var leafId))
                    {
                        // This sets the global enum type; ApplyArchetypeTypeResolution later adds
                        // per-archetype values only where a pin differs.
                        world.SetComponentEnumType(leafId, enumUri);
                    }
                }
            }
        }

        /// <summary>
        /// Emit one typed <see cref="ArchetypeTypeInfo"/> per declared type:
        /// node types of the node kind, and relationship types together with
        /// their source and target endpoint members.
        /// </summary>
        private static void RegisterArchetypeTypeInfos(
            World world,
            IReadOnlyList<NodeDefinition> nodeTypes,
            IReadOnlyList<RelationshipDefinition> relationships)
        {
            foreach (var node in nodeTypes)
            {
                // Only entity types are registered from this list; data and enum types in
                // nodeTypes are skipped.
                if (node.Kind != NodeKind.Entity) continue;
                if (!world.HasArchetype(node.Uri)) continue;
                world.RegisterArchetypeTypeInfo(new ArchetypeTypeInfo(
                    node.Uri,
                    node.Label,
                    IsRelationship: false,
                    ParentUri: ParentOrNull(node.ParentType, node.Uri),
                    SourceTypes: Array.Empty<string>(),
                    TargetTypes: Array.Empty<string>()));
            }
            foreach (var rel in relationships)
            {
                if (!world.HasArchetype(rel.Uri)) continue;
                world.RegisterArchetypeTypeInfo(new ArchetypeTypeInfo(
                    rel.Uri,
                    rel.Label,
                    IsRelationship: true,
                    ParentUri: ParentOrNull(rel.Parent, rel.Uri),
                    SourceTypes: rel.SourceEndpointMembers.ToArray(),
                    TargetTypes: rel.TargetEndpointMembers.ToArray()));
            }

            static string? ParentOrNull(string? parentType, string uri) =>
                parentType is null || parentType == uri || parentType == "urn:atlas:vocab:NodeBase"
                    ? null
                    : parentType;
        }

        /// <summary>
        /// Map a scalar range URI to its column CLR type via the shared
        /// XsdTypes mapping.
        /// </summary>
        private static Type MapRangeToType(string? rangeUri)
        {
            return Selravo.Atlas.Shared.Model.XsdTypes.GetColumnClrType(rangeUri);
        }

    }
}
