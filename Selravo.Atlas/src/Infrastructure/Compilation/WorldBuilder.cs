using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

public static partial class WorldBuilder
{
    private const int EntityBudgetSlack = 64;

    public static World Build(
        IOntologyStore ontology,
        IEnumerable<ExpandedInstance>? instances = null,
        int maxEntities = 50_000,
        FunctionRegistry? functionRegistry = null,
        IReadOnlyDictionary<string, string>? libraryPaths = null)
    {
        var components = new ComponentRegistry();

        var nodeTypes = ontology.GetNodeTypes().ToList();
        var relationships = ontology.GetRelationships().ToList();
        var rdfProperties = ontology.GetProperties().ToList();

        // Property URI → Definition index used by archetype pinning + bindings.
        var propertyByUri = rdfProperties.ToDictionary(p => p.Uri, p => p);

        // Project archetypes (node types + relationships) into a flat ordered list so
        // subsequent column registration, archetype creation, and instance loading all
        // share one iteration order. Pins resolve here once.
        var archetypeSets = BuildArchetypePropertySets(nodeTypes, relationships, propertyByUri);

        var expandedInstances = instances != null ? instances.ToList() : null;
        var defaultsResolver = new OntologyDefaultsResolver(ontology, nodeTypes, relationships);
        var declaredArchetypeUris = archetypeSets.Select(a => a.ArchetypeUri).ToHashSet(StringComparer.Ordinal);

        var sizing = WorldSizing.Compute(expandedInstances, declaredArchetypeUris, defaultsResolver);
        // Capacity is never below the caller's maxEntities, and always leaves EntityBudgetSlack
        // spare rows over the predicted count. For example, 60,000 sized entities with the default
        // 50,000 gives 60,064.
        var effectiveMaxEntities = Math.Max(maxEntities, sizing.TotalEntities + EntityBudgetSlack);

        var compoundDescriptors = BuildCompoundTypeDescriptors(ontology);
        // Compound cycles are rejected before any leaf flattening, which recurses through nested
        // compounds.
        ValidateNoCompoundCycles(compoundDescriptors);

        var compositePropertyUris = CollectCompositePropertyUris(expandedInstances);
        var registration = RegisterComponents(
            components, ontology, archetypeSets, compoundDescriptors, compositePropertyUris);
        var compoundBindingPlans = registration.CompoundPlans;
        var compositeBindingPlans = registration.CompositePlans;
        var compositePlanByUri = compositeBindingPlans.ToDictionary(p => p.PropertyUri, p => p, StringComparer.Ordinal);
        RegisterStrategyComponents(components);

        var world = new World(components, effectiveMaxEntities, 1024);
        DefineArchetypes(world, ontology, archetypeSets, compoundDescriptors, compositePlanByUri, sizing.RowsByArchetype);
        world.SetCompoundTypes(compoundDescriptors);
        RegisterCompoundPropertyBindings(world, compoundBindingPlans);
        RegisterCompositeEntityBindings(world, compositeBindingPlans);

        // Propagate declared scalar ranges and enum types from RDF property definitions to scalar-range components
        foreach (var prop in rdfProperties)
        {
            // Compound ranges are skipped because their values live in leaf components, and no
            // scalar component exists under the property URI.
            if (prop.Range is null || compoundDescriptors.ContainsKey(prop.Range)) continue;
            // Properties that were never registered as components, for example ones used by no
            // archetype, have no id and are skipped.
            if (!world.Components.TryGetId(prop.Uri, out var compId)) continue;
            world.SetScalarPropertyRange(compId, prop.Range);
            if (prop.EnumType != null)
                world.SetComponentEnumType(compId, prop.EnumType);
        }

        // PATTERN STRUCTURAL-COMPONENTS: `Source` and `Target` are entity-level structural components
        // (not RDF properties — no rdf:Property declaration). Give them a string range so
        // range-based lookups can resolve through them.
        world.SetScalarPropertyRange(
            world.Components.GetId("urn:atlas:vocab:Source"),
            "http://www.w3.org/2001/XMLSchema#string");
        world.SetScalarPropertyRange(
            world.Components.GetId("urn:atlas:vocab:Target"),
            "http://www.w3.org/2001/XMLSchema#string");

        RegisterArchetypeTypeInfos(world, nodeTypes, relationships);

        // Register ontology enum types into the world so downstream consumers (grid,
        // pipeline, query) read them via World.EnumTypes without reaching back to a
        // transient OntologyService instance.
        foreach (var enumType in ontology.GetEnumTypes())
        {
            world.RegisterEnumType(new EnumTypeInfo(
                enumType.Uri,
                enumType.Label,
                enumType.KeyType,
                enumType.Members.Select(m => new EnumMemberInfo(m.Key, m.Name, m.Label)).ToArray()));
        }

        // Stamp scalar-property components with their deployment's enum binding.
        StampEnumBindings(world, ontology, rdfProperties);

        // Resolve archetype-level type overrides.
        ApplyArchetypeTypeResolution(world, ontology, archetypeSets, compoundDescriptors, compoundBindingPlans);

        // Define strategy + override archetypes before instances
        DefineStrategyArchetypes(world, sizing.RowsByArchetype);

        // Discover nameable properties (Names ontology)
        BuildPropertyNameIndex(world, archetypeSets);

        // Build schema topology: archetype parent/child (ComponentParent/ComponentChildren)
        // and archetype containment (InstanceParent/InstanceChildren).
        BuildSchemaTopology(world, nodeTypes, relationships);

        // PATTERN ARCHETYPE-COMPONENT-HIERARCHY: per-archetype cumulative component ancestor/descendant sets.
        // Computed after BuildSchemaTopology (needs ComponentParent + ComponentChildren) — runs once at build.
        world.BuildArchetypeComponentTopology();

        // Load instances after world and all archetypes are fully initialised.
        // Only load if data exists — the kernel can start with an empty ontology.
        Dictionary<string, int>? uriToEntity = null;
        if (expandedInstances != null)
        {
            // Per-type property counts come from node types only, so relationship archetypes have
            // no entry here.
            var archetypePropertyCounts = nodeTypes.ToDictionary(n => n.Uri, n => n.Properties.Count(), StringComparer.Ordinal);
            uriToEntity = LoadInstances(world, components, expandedInstances, archetypePropertyCounts,
                out int orgCount, out int idCount);
            world.SetInstanceCounts(orgCount, idCount);
        }

        // PATTERN INSTANCE-GRAPH: Build containment topology from relationship definitions
        world.SetUriToEntityIndex(uriToEntity ?? new Dictionary<string, int>());
        // With no instances, topology still builds over an empty list and an empty index, so later
        // steps always see a set index.
        BuildTopology(world, relationships, expandedInstances ?? new List<ExpandedInstance>(), uriToEntity ?? new Dictionary<string, int>());
        var functions = ontology.GetFunctions().ToList();
        var provenance = BuildFieldProvenanceIndex(ontology, functions);
        world.SetFieldProvenance(provenance);

        if (functionRegistry is not null)
        {
            // Functions are compiled only when a registry is supplied. Their errors are recorded
            // on the registry rather than thrown.
            var (compileErrors, compoundCompileErrors) = CompileFunctions(ontology, functionRegistry, libraryPaths, compoundDescriptors, provenance);
            functionRegistry.SetCompilationErrors(compileErrors);
            functionRegistry.SetCompoundCompilationErrors(compoundCompileErrors);
        }

        if (expandedInstances != null)
        {
            // The strategy graph runs after function compilation so it can use the compiled
            // registry.
            BuildStrategyGraph(world, expandedInstances, ontology, uriToEntity ?? new Dictionary<string, int>(),
                defaultsResolver, functionRegistry, libraryPaths);
        }

        // PATTERN CURRENT-STATE-COLUMNS: Populate CurrentX and HasActiveStrategy columns on entities
        if (expandedInstances != null && uriToEntity != null)
        {
            PopulateCurrentStateColumns(world, uriToEntity, functionRegistry);
        }

        // Validate calculated-strategy dependencies at build, before the engine runs the first tick
        ValidateCalculatedStrategyDependencies(world);

        // Build the property → strategy-entity reverse index. Must run after BuildStrategyGraph.
        BuildPropertyDependencyIndex(world);

        // Precompute compound-reference-property indexes and target archetype lookups.
        BuildReferenceRouting(world);

        return world;
    }

    /// <summary>
    /// Pure-sizing path that rehearses the build's arithmetic without building a world.
    /// Reuses <see cref="WorldSizing.Compute"/> unchanged so the predictions match the
    /// values the real <see cref="Build"/> uses.
    /// No side effects: no world is built, no components are registered.
    /// </summary>
    internal static WorldSizing ComputeSizing(
        IOntologyStore ontology,
        IEnumerable<ExpandedInstance>? instances)
    {
        var nodeTypes = ontology.GetNodeTypes().ToList();
        var relationships = ontology.GetRelationships().ToList();
        var rdfProperties = ontology.GetProperties().ToList();
        var propertyByUri = rdfProperties.ToDictionary(p => p.Uri, p => p);

        var archetypeSets = BuildArchetypePropertySets(nodeTypes, relationships, propertyByUri);

        // This mirrors the start of Build step for step, so the sizing it returns matches what
        // Build computes for the same inputs.
        var expandedInstances = instances != null ? instances.ToList() : null;
        var defaultsResolver = new OntologyDefaultsResolver(ontology, nodeTypes, relationships);
        var declaredArchetypeUris = archetypeSets.Select(a => a.ArchetypeUri).ToHashSet(StringComparer.Ordinal);

        return WorldSizing.Compute(expandedInstances, declaredArchetypeUris, defaultsResolver);
    }

    // ============================================================
    // PRIVATE: archetype projection + component registration
    // ============================================================

    private static IReadOnlyList<ArchetypePropertySet> BuildArchetypePropertySets(
        IReadOnlyList<NodeDefinition> nodeTypes,
        IReadOnlyList<RelationshipDefinition> relationships,
        IReadOnlyDictionary<string, PropertyDefinition> propertyByUri)
    {
        var sets = new List<ArchetypePropertySet>(nodeTypes.Count + relationships.Count);

        foreach (var node in nodeTypes)
        {
            sets.Add(new ArchetypePropertySet(
                node.Uri, node.Properties.ToList(), IsRelationship: false, node.PropertyPins));
        }

        foreach (var rel in relationships)
        {
            var relProps = new List<PropertyDefinition>(rel.Properties.Count);
            foreach (var propUri in rel.Properties)
            {
                // Relationship property URIs with no property definition are silently dropped.
                if (propertyByUri.TryGetValue(propUri, out var prop))
                    relProps.Add(prop);
            }
            // Source/Target relationship fields are not added here.
            sets.Add(new ArchetypePropertySet(
                rel.Uri, relProps, IsRelationship: true, rel.PropertyPins ?? Array.Empty<PropertyPin>()));
        }

        return sets;
    }

    private static ComponentRegistrationResult RegisterComponents(
        ComponentRegistry registry,
        IOntologyStore ontology,
        IReadOnlyList<ArchetypePropertySet> archetypeSets,
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
        IReadOnlySet<string> compositePropUris)
    {
        var compoundPlans = new List<CompoundBindingPlan>();
        var compositePlans = new List<CompositeBindingPlan>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var archetype in archetypeSets)
        {
            foreach (var prop in archetype.Properties)
            {
                // Properties shared by several archetypes are registered once, under the first
                // archetype in list order. That archetype's pins decide the column type for every
                // later archetype that uses the property.
                if (!seen.Add(prop.Uri)) continue;

                // A property's @type may name a structural compound entity (chained by URI).
                // When so, decompose the compound's leaves into independent ECS components; never
                // register the @type as a scalar ECS component.
                var descriptor = ResolveCompoundDescriptor(ontology, prop, compoundTypes, archetype);
                if (descriptor != null)
                {
                    var plan = RegisterCompoundLeaves(registry, prop, descriptor);
                    // A composite plan is added only when some instance value uses a
                    // CompositeStrategy. Its nested plans are appended to compoundPlans before
                    // this property's own plan.
                    if (compositePropUris.Contains(prop.Uri))
                        compositePlans.Add(PlanCompositeOverCompound(registry, prop.Uri, descriptor, compoundPlans, compositePlans));
                    compoundPlans.Add(plan);
                }
                else
                    RegisterComponent(registry, prop.Uri, MapRangeToType(ArchetypeScalarRange(ontology, prop, archetype)));
            }
        }

        // Identity fields on every entity.
        RegisterComponent(registry, "@entity:Uri", typeof(string));
        RegisterComponent(registry, "@entity:Label", typeof(string));

        // PATTERN STRUCTURAL-COMPONENTS: `Source` and `Target` are structural cross-entity reference
        // slots. Register them as scalar strings.
        RegisterComponent(registry, "urn:atlas:vocab:Source",
            typeof(string));
        RegisterComponent(registry, "urn:atlas:vocab:Target",
            typeof(string));

        return new ComponentRegistrationResult(compoundPlans, compositePlans);
    }

    /// <summary>
    /// Resolves the compound descriptor (if any) that a property decomposes, honouring the containing
    /// archetype's pins: when the property is pinned at this archetype, the pinned compound range's
    /// field overrides that differ from the base declaration apply.
    /// </summary>
    private static CompoundTypeDescriptor? ResolveCompoundDescriptor(
        IOntologyStore ontology,
        PropertyDefinition property,
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
        ArchetypePropertySet archetype)
    {
        var descriptor = ResolveCompoundDescriptor(ontology, property, compoundTypes);
        if (descriptor == null || !archetype.PinsProperty(property.Uri)) return descriptor;

        var pinnedSpec = ontology.GetEffectiveCompoundRange(archetype.ArchetypeUri, property.Uri);
        if (pinnedSpec == null) return descriptor;

        // Apply the pinned declaration's override rows whose value differs from the base
        // declaration's. Shared rows demand nothing; differing rows derive an effective descriptor.
        var baseOverrides = ontology.GetCompoundRange(property.Uri)?.FieldTypeOverrides;
        Dictionary<string, string>? divergent = null;
        foreach (var (path, declaredType) in pinnedSpec.FieldTypeOverrides)
        {
            // An empty path addresses the compound as a whole rather than a field, so it never
            // produces a field override.
            if (path.Length == 0) continue;
            // An override row identical to the base declaration is skipped. A pin that only
            // restates the base therefore returns the shared descriptor unchanged.
            if (baseOverrides != null && baseOverrides.TryGetValue(path, out var baseType) && baseType == declaredType)
                continue;
            (divergent ??= new Dictionary<string, string>(StringComparer.Ordinal))[path] = declaredType;
        }
        // A new descriptor is derived only when at least one pinned row diverges. Otherwise every
        // archetype keeps the same descriptor instance.
        return divergent != null ? ApplyOverrides(descriptor, divergent) : descriptor;
    }

    /// <summary>Scalar range for a non-compound property: its declared range, or under a pin its pinned range.</summary>
    private static string? ArchetypeScalarRange(IOntologyStore ontology, PropertyDefinition property, ArchetypePropertySet archetype)
    {
        // A declared range wins over any pin. A pinned scalar range is consulted only when the
        // property declares none.
        if (property.Range != null) return property.Range;
        return archetype.PinsProperty(property.Uri)
            ? ontology.GetEffectiveScalarRange(archetype.ArchetypeUri, property.Uri)
            : null;
    }

    private static CompoundTypeDescriptor? ResolveCompoundDescriptor(
        IOntologyStore ontology,
        PropertyDefinition property,
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes)
    {
        // Path A: @type names a structural compound entity directly (chained by URI).
        if (property.Range != null && compoundTypes.TryGetValue(property.Range, out var direct))
        {
            var overrideSpec = ontology.GetCompoundRange(property.Uri);
            // In this path only dotted (nested-field) overrides are applied on top of the direct
            // compound type. Flat overrides are left out.
            if (overrideSpec is not null &&
                overrideSpec.FieldTypeOverrides.Keys.Any(p => p.Contains('.')))
            {
                direct = ApplyOverrides(direct, overrideSpec.FieldTypeOverrides);
            }
            return direct;
        }

        // Path B: compound range spec over a base compound.
        var spec = ontology.GetCompoundRange(property.Uri);
        // Path B applies whenever a range spec names a known base compound, even if the property's
        // own Range is null.
        if (spec is not null && compoundTypes.TryGetValue(spec.BaseCompoundUri, out var baseDesc))
            return ApplyOverrides(baseDesc, spec.FieldTypeOverrides);

        return null;
    }

    // ============================================================
    // PATTERN QUERY-INFRASTRUCTURE: Composite pre-composed entity columns
    // ============================================================

    /// <summary>
    /// Plan a composite column for <paramref name="uri"/>: an opaque group anchor over the
    /// already-decomposed compound <paramref name="descriptor"/>. Nested compound fields get their
    /// own anchor, binding plan and composite plan.
    /// </summary>
    private static CompositeBindingPlan PlanCompositeOverCompound(
        ComponentRegistry registry,
        string uri,
        CompoundTypeDescriptor descriptor,
        List<CompoundBindingPlan> bindingPlans,
        List<CompositeBindingPlan> compositePlans)
    {
        var memberFields = new List<(string Name, string EntityUri)>(descriptor.Fields.Length);
        foreach (var field in descriptor.Fields)
        {
            // Child URIs extend the parent URI with a dot. With parent "p" and field "a", the
            // anchor is "p.a" and its leaf "x" becomes "p.a.x".
            var childUri = uri + "." + field.Name;
            if (field.NestedCompound != null)
            {
                // Opaque per-level group anchor; its (relative-path → leaf URI) map lives in the parent plan.
                registry.Define(childUri, typeof(void));
                var leaves = new List<(string RelPath, string LeafUri, Type ClrType)>();
                foreach (var (segs, clrType) in FlattenLeafPaths(field.NestedCompound))
                {
                    var relPath = string.Join(".", segs);
                    leaves.Add((relPath, childUri + "." + relPath, clrType));
                }
                // Recurse: the anchor's member fields each get their own nested anchor + column.
                compositePlans.Add(PlanCompositeOverCompound(registry, childUri, field.NestedCompound, bindingPlans, compositePlans));
                // Nested anchors are always recorded as statically stored, whatever strategy the
                // outer property declares.
                bindingPlans.Add(new CompoundBindingPlan(childUri, field.NestedCompound, leaves, IsStaticStored: true));
            }
            memberFields.Add((field.Name, childUri));
        }
        return new CompositeBindingPlan(uri, descriptor, memberFields);
    }

    /// <summary>
    /// PATTERN QUERY-INFRASTRUCTURE: Scan all instance property values to discover which
    /// have composite strategies. Returns the set of property URIs that should receive
    /// pre-composed entity columns.
    /// </summary>
    private static IReadOnlySet<string> CollectCompositePropertyUris(IEnumerable<ExpandedInstance>? instances)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (instances is null) return result;

        foreach (var instance in instances)
        {
            foreach (var (propUri, intervals) in instance.Properties)
            {
                if (intervals.Any(i => i.StrategyType == "CompositeStrategy"))
                    result.Add(propUri);
            }
        }

        return result;
    }

    private static void RegisterComponent(ComponentRegistry registry, string name, Type type)
    {
        registry.Define(name, type);
    }

    private static CompoundBindingPlan RegisterCompoundLeaves(
        ComponentRegistry registry,
        PropertyDefinition property,
        CompoundTypeDescriptor descriptor)
    {
        // Drive the "intermediate" classification from the declared strategy slot:
        // only a missing or static strategy counts as statically stored.
        var declared = property.DefaultConfig?.Strategy;
        // Only a missing strategy or a StaticStrategy counts as statically stored. Any other
        // declared strategy type makes the compound's leaves non-static.
        var isStaticStored = declared is null or StaticStrategy;
        return RegisterCompoundLeavesForUri(registry, property.Uri, descriptor, isStaticStored);
    }

    private static CompoundBindingPlan RegisterCompoundLeavesForUri(
        ComponentRegistry registry,
        string compoundUri,
        CompoundTypeDescriptor descriptor,
        bool isStaticStored)
    {
        // The compound URI itself is a typeless anchor. Values are held only in its dotted leaf
        // components.
        registry.Define(compoundUri, typeof(void));

        var leaves = new List<(string LeafSuffix, string LeafUri, Type ClrType)>();
        foreach (var (segments, clrType) in FlattenLeafPaths(descriptor))
        {
            // Leaf suffixes join the segment path with dots. Segments "a","b" under "p" give
            // suffix "a.b" and leaf URI "p.a.b".
            var leafSuffix = string.Join(".", segments);
            var leafUri = compoundUri + "." + leafSuffix;
            registry.Define(leafUri, clrType);
            leaves.Add((leafSuffix, leafUri, clrType));
        }

        return new CompoundBindingPlan(compoundUri, descriptor, leaves, isStaticStored);
    }
}
