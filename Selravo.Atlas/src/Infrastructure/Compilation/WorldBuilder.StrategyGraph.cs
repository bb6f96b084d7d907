using System.Collections;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Serilog;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

public static partial class WorldBuilder
{
    /// <summary>
    /// Creates an overlay descriptor that replaces field clrTypes with property config clrTypes.
    /// For leaf fields, directly resolves the override. For compound fields, recursively applies overrides
    /// into the nested descriptor — giving each time point its own nested descriptor with the correct overrides,
    /// which enables recursive view compilation at any depth.
    /// </summary>
    private static CompoundTypeDescriptor ApplyOverrides(
        CompoundTypeDescriptor baseDesc,
        IReadOnlyDictionary<string, string> overrides)
    {
        if (overrides.Count == 0)
            return baseDesc;

        // Partition overrides by first path segment. Qualified keys like "metadata.prop1"
        // are routed into a per-child sub-dictionary with the prefix stripped.
        var overridesByChild = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
        foreach (var kvp in overrides)
        {
            var dotIdx = kvp.Key.IndexOf('.');
            var child = dotIdx < 0 ? kvp.Key : kvp.Key[..dotIdx];
            if (!overridesByChild.TryGetValue(child, out var list))
                overridesByChild[child] = list = [];
            list.Add(kvp);
        }

        var newFields = new CompoundFieldDescriptor[baseDesc.Fields.Length];
        for (var i = 0; i < baseDesc.Fields.Length; i++)
        {
            var field = baseDesc.Fields[i];
            if (!overridesByChild.TryGetValue(field.Name, out var childOverrides))
            {
                newFields[i] = field;
                continue;
            }

            if (field.NestedCompound == null)
            {
                // Leaf field: exact-name override wins.
                var exact = childOverrides.FirstOrDefault(kv => kv.Key.IndexOf('.') < 0);
                if (exact.Key != null)
                {
                    var resolvedType = XsdTypes.GetPublicClrType(exact.Value) ?? XsdTypes.GetColumnClrType(exact.Value);
                    newFields[i] = new CompoundFieldDescriptor(field.Name, resolvedType, exact.Value, null, field.IsTimeAxis);
                }
                else
                {
                    newFields[i] = field;
                }
            }
            else
            {
                // Nested compound: recursively apply qualified overrides into the child descriptor
                var nestedOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (key, value) in childOverrides)
                {
                    var dotIdx = key.IndexOf('.');
                    if (dotIdx >= 0)
                        nestedOverrides[key[(dotIdx + 1)..]] = value;
                }

                var overriddenNested = nestedOverrides.Count > 0
                    ? ApplyOverrides(field.NestedCompound, nestedOverrides)
                    : field.NestedCompound;
                newFields[i] = new CompoundFieldDescriptor(field.Name, field.ClrType, field.TypeUri, overriddenNested, field.IsTimeAxis);
            }
        }

        var overlay = new CompoundTypeDescriptor(baseDesc.Uri, newFields);
        overlay.SetBindingFallback(baseDesc);
        return overlay;
    }

    private static IEnumerable<(List<string> Path, Type ClrType)> FlattenLeafPaths(CompoundTypeDescriptor descriptor)
    {
        foreach (var (path, field) in descriptor.EnumerateLeaves())
        {
            // Known XSD primitives (xsd:int, xsd:string, ...) use their column storage type; all other fields keep
            // the descriptor's own CLR type.
            var clrType = XsdTypes.IsKnownXsdPrimitive(field.TypeUri)
                ? XsdTypes.GetColumnClrType(field.TypeUri)
                : field.ClrType;
            yield return (new List<string>(path), clrType); // Defensive copy — descriptor lists are cached
        }
    }

    private static void RegisterStrategyComponents(ComponentRegistry registry)
    {
        registry.Define("@strategy:value", typeof(object));
        registry.Define("@strategy:functionUri", typeof(string));
        registry.Define("@strategy:arguments", typeof(IReadOnlyList<StrategyArgument>));
        registry.Define("urn:atlas:vocab:bindingPath", typeof(string));
        registry.Define("@strategy:refInstanceUri", typeof(string));
        registry.Define("@strategy:refPropertyUri", typeof(string));
    }

    private static void DefineStrategyArchetypes(World world, IReadOnlyDictionary<string, int> rowsByArchetype)
    {
        // Each archetype gets its row count plus 16, floored at EntityBudgetSlack. For example, 40
        // rows gives max(56, EntityBudgetSlack). An archetype with no rows still gets at least the
        // slack.
        int Capacity(string archetypeUri) => Math.Max(rowsByArchetype.GetValueOrDefault(archetypeUri) + 16, EntityBudgetSlack);

        world.DefineArchetype("urn:atlas:vocab:StaticStrategyNode", Capacity("urn:atlas:vocab:StaticStrategyNode"),
            [("@strategy:value", typeof(object))]);

        world.DefineArchetype("urn:atlas:vocab:BoundStrategyNode", Capacity("urn:atlas:vocab:BoundStrategyNode"),
            [("urn:atlas:vocab:bindingPath", typeof(string))]);

        world.DefineArchetype("urn:atlas:vocab:CalculatedStrategyNode", Capacity("urn:atlas:vocab:CalculatedStrategyNode"),
            [("@strategy:functionUri", typeof(string)),
             ("@strategy:arguments", typeof(IReadOnlyList<StrategyArgument>))]);

        world.DefineArchetype("urn:atlas:vocab:NullStrategyNode", Capacity("urn:atlas:vocab:NullStrategyNode"), []);
        world.DefineArchetype("urn:atlas:vocab:CompositeStrategyNode", Capacity("urn:atlas:vocab:CompositeStrategyNode"), []);

        world.DefineArchetype("urn:atlas:vocab:ReferenceStrategyNode", Capacity("urn:atlas:vocab:ReferenceStrategyNode"),
            [("@strategy:refInstanceUri", typeof(string)),
             ("@strategy:refPropertyUri", typeof(string))]);
    }

    // ================================================================
    // PHASE 6: BUILD STRATEGY GRAPH
    // ================================================================
    private static void BuildStrategyGraph(
        World world,
        IEnumerable<ExpandedInstance> instances,
        IOntologyStore ontology,
        Dictionary<string, int> uriToEntityId,
        OntologyDefaultsResolver ontologyDefaults,
        FunctionRegistry? functionRegistry = null,
        IReadOnlyDictionary<string, string>? libraryPaths = null)
    {
        var nullArchetype = world.GetArchetype("urn:atlas:vocab:NullStrategyNode");
        // One NullStrategy entity is created per pass and shared by every Null interval and
        // default. It is created even when no instance uses it.
        var nullStrategyEntityId = world.CreateEntity(nullArchetype);

        var staticArchetype = world.GetArchetype("urn:atlas:vocab:StaticStrategyNode");
        var boundArchetype = world.GetArchetype("urn:atlas:vocab:BoundStrategyNode");
        var calculatedArchetype = world.GetArchetype("urn:atlas:vocab:CalculatedStrategyNode");

        // Optional — composite members can exist even before the ontology has been seeded with the composite
        // archetype (e.g. standalone tests that build arbitrary strategy graphs).
        var compositeArchetype = world.HasArchetype("urn:atlas:vocab:CompositeStrategyNode")
            ? world.GetArchetype("urn:atlas:vocab:CompositeStrategyNode")
            : null;
        // -1 means the shared composite entity has not been created yet. WireCompositeStrategy
        // creates it on first use through the ref parameter and reuses it after that.
        int compositeStrategyEntityId = -1;

        var valueCompId = world.Components.GetId("@strategy:value");
        var bindingPathCompId = world.Components.GetId("urn:atlas:vocab:bindingPath");
        var functionUriCompId = world.Components.GetId("@strategy:functionUri");
        var argumentsCompId = world.Components.GetId("@strategy:arguments");

        // The same function can be registered under several libraries. The graph stores the URI and resolves it through
        // the registry at evaluation time, so the entity is identical whichever library registered it — take the first.
        var functionsByUri = ontology.GetFunctions().GroupBy(f => f.Uri, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // A single transaction time is taken up front, so every edge written in this pass carries
        // the same TxTime. The same value decides which interval counts as active now.
        var nowTicks = DateTime.UtcNow.Ticks;

        foreach (var instance in instances)
        {
            // Instances without an entity id get no strategy edges at all; they are skipped
            // silently rather than reported.
            if (!uriToEntityId.TryGetValue(instance.Id, out var hostEntityId)) continue;

            // Include types from BOTH instances-file properties AND ontology defaults (inherited from superclasses).
            // An instance may have no explicit properties for a type but inherit a vocab:hasStrategy default via
            // rdfs:subClassOf — its graph must still get the strategy node.
            var instanceProps = instance.Properties
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList());
            var effectiveDefaults = ontologyDefaults.GetEffective(instance.InstanceType);
            // Union already removes duplicates, so a property that is both explicit and defaulted
            // appears once. The explicit intervals win in the branch below.
            var allPropTypes = instanceProps.Keys.Union(effectiveDefaults.Keys).Distinct();

            foreach (var propUri in allPropTypes)
            {
                var relTypeUri = $"urn:atlas:vocab:hasStrategy:{propUri}";
                // Each property gets its own relationship type, keyed by its URI. Edges for
                // different properties on the same host stay distinguishable.
                var relTypeId = world.GetOrRegisterRelType(relTypeUri);

                if (instanceProps.TryGetValue(propUri, out var intervals))
                {
                    // FindActiveInterval expects ascending ValidFrom, so this order is required,
                    // not cosmetic. OrderBy is stable, so intervals with equal ValidFrom keep
                    // their input order and the later one becomes active.
                    var sorted = intervals.OrderBy(s => s.ValidFromTicks).ToList();

                    // Wire one strategy per (property, timeline branch). A CompositeStrategy is a *host* of its
                    // members rather than a property value itself, so it gets no topology edge of its own — its
                    // members carry their own outgoing edges off the shared composite node.
                    foreach (var interval in sorted)
                    {
                        if (interval.StrategyType == "CompositeStrategy")
                        {
                            WireCompositeStrategy(world, hostEntityId, propUri, interval, nowTicks,
                                ref compositeStrategyEntityId, compositeArchetype, nullStrategyEntityId,
                                staticArchetype, boundArchetype, calculatedArchetype,
                                valueCompId, bindingPathCompId, functionUriCompId, argumentsCompId, functionsByUri);
                            // The composite path writes its own edges, including the host edge, so
                            // it must not fall through to the plain edge below.
                            continue;
                        }

                        var strategyEntityId = CreateStrategyNodeFromInterval(
                            world, interval, nullStrategyEntityId, staticArchetype, boundArchetype,
                            calculatedArchetype, valueCompId, bindingPathCompId,
                            functionUriCompId, argumentsCompId, functionsByUri);

                        world.TemporalEdges.Add(new TemporalEdge
                        {
                            SourceId = hostEntityId,
                            TargetId = strategyEntityId,
                            TypeId = relTypeId,
                            ValidFrom = interval.ValidFromTicks,
                            TxTime = nowTicks
                        });
                    }

                    // Determine if the ACTIVE strategy for this property is reactive
                    // Resolve whether the ACTIVE branch is reactive — a composite active now carries its own active
                    // members' reactivity (one Bound member makes it reactive).
                    var activeNow = FindActiveInterval(sorted, nowTicks);
                    // A property is marked non-static only when the interval active at nowTicks is
                    // reactive. A Bound interval that starts in the future does not mark it.
                    // Marking also requires the property to have a registered component with a
                    // compound binding; otherwise nothing is recorded.
                    if (activeNow != null
                        && (IsNonStaticStrategy(activeNow.StrategyType)
                            || (activeNow.StrategyType == "CompositeStrategy" && CompositeHasNonStaticActiveMember(activeNow, nowTicks)))
                        && world.Components.TryGetId(propUri, out var actStratPropUri)
                        && world.TryGetCompoundPropertyBinding(actStratPropUri, out _))
                    {
                        world.MarkCompoundAsNonStaticStored(actStratPropUri);
                    }
                }
                else if (effectiveDefaults.TryGetValue(propUri, out var propConfig))
                {
                    // Use ontology default strategy (NullStrategy = no bindings, time-invariant default).
                    // A default CompositeStrategy isn't expanded upward into the per-branch intervals, so the member
                    // graph isn't visible here — it falls through to NullStrategy (shared sentinel; store nothing).
                    int strategyEntityId;
                    // Reference and Composite defaults fall to the default case and become the
                    // shared Null node.
                    switch (propConfig.Strategy)
                    {
                        case StaticStrategy defaultStatic:
                            strategyEntityId = CreateStaticStrategyNode(world, staticArchetype, valueCompId, defaultStatic.Value);
                            break;
                        case BoundStrategy defaultBound:
                            strategyEntityId = CreateBoundStrategyNode(world, boundArchetype, bindingPathCompId, defaultBound.BindingPath);
                            break;
                        case CalculatedStrategy defaultCalculated:
                            strategyEntityId = CreateCalculatedStrategyNode(
                                world, calculatedArchetype, functionUriCompId, argumentsCompId,
                                defaultCalculated.FunctionUri, MapArguments(defaultCalculated.Arguments, ResolveFunction(functionsByUri, defaultCalculated.FunctionUri)));
                            break;
                        default:
                            strategyEntityId = nullStrategyEntityId; // NullStrategy — shared sentinel; store nothing
                            break;
                    }

                    // A default has no timeline, so its edge is valid from DateTime.MinValue,
                    // which covers every query time.
                    world.TemporalEdges.Add(new TemporalEdge
                    {
                        SourceId = hostEntityId,
                        TargetId = strategyEntityId,
                        TypeId = relTypeId,
                        ValidFrom = DateTime.MinValue.Ticks,
                        TxTime = nowTicks
                    });

                    // Unlike explicit intervals, the check here does not depend on nowTicks,
                    // because a default is always active.
                    if ((propConfig.Strategy is BoundStrategy or CalculatedStrategy)
                        && world.Components.TryGetId(propUri, out var strategyPropUri)
                        && world.TryGetCompoundPropertyBinding(strategyPropUri, out _))
                    {
                        world.MarkCompoundAsNonStaticStored(strategyPropUri);
                    }
                }
            }
        }

        // Build runs once, after every edge has been added, sized to the final entity count. That
        // count includes the strategy nodes created in this pass, so edges added after this call
        // are outside the build.
        world.TemporalEdges.Build(world.EntityCount);
    }

    /// <summary>
    /// Finds the active interval at a given timestamp from a sorted list.
    /// The last interval whose ValidFrom &lt;= now is active.
    /// </summary>
    private static ExpandedStrategyInterval? FindActiveInterval(IReadOnlyList<ExpandedStrategyInterval> intervals, long nowTicks)
    {
        ExpandedStrategyInterval? active = null;
        for (var i = 0; i < intervals.Count; i++)
        {
            var candidate = intervals[i];
            // Relies on ascending order: the first future interval ends the scan. If every
            // interval is in the future, the result is null, meaning no strategy is active yet.
            if (candidate.ValidFromTicks > nowTicks)
                break;
            active = candidate;
        }
        return active;
    }

    /// <summary>
    /// True if the composite's member graph, evaluated at <paramref name="nowTicks"/>, currently resolves to Bound
    /// or Calculated somewhere — including nested composites. A composite is itself a strategy host rather than a
    /// value, so its reactivity is determined by what it ultimately resolves to.
    /// </summary>
    private static bool CompositeHasNonStaticActiveMember(ExpandedStrategyInterval composite, long nowTicks)
    {
        // A composite with no members is never reactive.
        if (composite.Members is null) return false;
        foreach (var (_, intervals) in composite.Members)
        {
            // Member lists are sorted here because the expanded member intervals carry no ordering
            // guarantee for FindActiveInterval.
            var active = FindActiveInterval(intervals.OrderBy(i => i.ValidFromTicks).ToList(), nowTicks);
            if (active is null) continue;
            if (IsNonStaticStrategy(active.StrategyType)) return true;
            if (active.StrategyType == "CompositeStrategy" && CompositeHasNonStaticActiveMember(active, nowTicks)) return true;
        }
        return false;
    }

    /// <summary>True for the strategy types that make a property's bindings non-static (Bound / Calculated).</summary>
    private static bool IsNonStaticStrategy(string? strategyType) =>
        strategyType == "BoundStrategy" || strategyType == "CalculatedStrategy";

    /// <summary>
    /// Wires a CompositeStrategy interval as a strategy *host*: each member property becomes its own strategy subgraph
    /// hanging off the shared composite strategy entity (lazily created on first use, reused by further properties
    /// and branches). The composite host has no topology edge — consumers wire edges off each member's own strategy
    /// node. Reactive composites mark each member property's compound as non-static-stored so materialization always
    /// goes through the runtime-strategy path.
    /// </summary>
    private static void WireCompositeStrategy(
        World world, int hostEntityId, string propUri, ExpandedStrategyInterval composite,
        long nowTicks,
        ref int compositeStrategyEntityId, Archetype? compositeArchetype,
        int nullStrategyEntityId, Archetype staticArchetype, Archetype boundArchetype, Archetype calculatedArchetype,
        int valueCompId, int bindingPathCompId, int functionUriCompId, int argumentsCompId,
        IReadOnlyDictionary<string, FunctionDefinition> functionsByUri)
    {
        // 1) Members = what this branch projects. Each member becomes its own strategy subgraph hanging off the
        //    shared composite strategy entity. A member can itself be a CompositeStrategy (e.g. `metadata` under
        //    `enum.properties`), recursed off its nested branch list with its propUriPath extended.
        if (composite.Members is not null)
        {
            foreach (var (memberName, memberIntervals) in composite.Members)
            {
                // Only the last segment of the member URI is appended. For example, propUri "p"
                // with member ".../metadata" gives "p.metadata", and nested composites extend it
                // further, such as "p.metadata.x".
                var memberPropUri = $"{propUri}.{LastUriSegment(memberName)}";
                // The member edge types follow the same hasStrategy naming as top-level
                // properties, so a member is looked up like any other property path.
                var memberRelTypeId = world.GetOrRegisterRelType($"urn:atlas:vocab:hasStrategy:{memberPropUri}");
                var sortedBranches = memberIntervals.OrderBy(i => i.ValidFromTicks).ToList();

                foreach (var branch in sortedBranches)
                {
                    if (branch.StrategyType == "CompositeStrategy")
                    {
                        // The same hostEntityId is passed down, so a nested member's edges still
                        // start at the instance, not at an intermediate node.
                        WireCompositeStrategy(world, hostEntityId, memberPropUri, branch, nowTicks,
                            ref compositeStrategyEntityId, compositeArchetype, nullStrategyEntityId,
                            staticArchetype, boundArchetype, calculatedArchetype,
                            valueCompId, bindingPathCompId, functionUriCompId, argumentsCompId, functionsByUri);
                        continue;
                    }

                    var strategyEntityId = CreateStrategyNodeFromInterval(
                        world, branch, nullStrategyEntityId, staticArchetype, boundArchetype,
                        calculatedArchetype, valueCompId, bindingPathCompId,
                        functionUriCompId, argumentsCompId, functionsByUri);

                    world.TemporalEdges.Add(new TemporalEdge
                    {
                        SourceId = hostEntityId,
                        TargetId = strategyEntityId,
                        TypeId = memberRelTypeId,
                        ValidFrom = branch.ValidFromTicks,
                        TxTime = nowTicks
                    });
                }

                // A reactive member makes the whole composite (and propUri) reactive — its compound can't be
                // pre-baked at load, so materialization always routes through the runtime-strategy path. The
                // composite is reactive if ANY member's active branch is Bound/Calculated OR a nested-composite
                // member resolves to a reactive branch within it, so propagate the flag up for nested composites.
                var activeMember = FindActiveInterval(sortedBranches, nowTicks);
                // Same active-now rule as top-level properties, applied per member path.
                if (activeMember is not null
                    && (IsNonStaticStrategy(activeMember.StrategyType)
                        || (activeMember.StrategyType == "CompositeStrategy" && CompositeHasNonStaticActiveMember(activeMember, nowTicks)))
                    && world.Components.TryGetId(memberPropUri, out var memberCompId)
                    && world.TryGetCompoundPropertyBinding(memberCompId, out _))
                {
                    world.MarkCompoundAsNonStaticStored(memberCompId);
                }
            }

            // Propagate to the composite's own property-URI level so nested-composite host wiring (the level above)
            // reads it directly off the resolved intervals without re-walking the member graph.
            if (CompositeHasNonStaticActiveMember(composite, nowTicks)
                && world.Components.TryGetId(propUri, out var compCompId)
                && world.TryGetCompoundPropertyBinding(compCompId, out _))
            {
                world.MarkCompoundAsNonStaticStored(compCompId);
            }
        }

        // 2) Host: the shared composite strategy entity, created once, lazily, and reused by every member property
        //    and branch wired across the whole pass — topology reads it via the normal strategy-host lookup.
        if (compositeArchetype is not null)
        {
            if (compositeStrategyEntityId < 0)
                compositeStrategyEntityId = world.CreateEntity(compositeArchetype);

            // The host edge uses the composite's own path and is valid from DateTime.MinValue. A
            // composite wired again for another branch or property adds another edge to the same
            // shared entity.
            var hostRelTypeId = world.GetOrRegisterRelType($"urn:atlas:vocab:hasStrategy:{propUri}");
            world.TemporalEdges.Add(new TemporalEdge
            {
                SourceId = hostEntityId,
                TargetId = compositeStrategyEntityId,
                TypeId = hostRelTypeId,
                ValidFrom = DateTime.MinValue.Ticks,
                TxTime = nowTicks
            });
        }
    }

    /// <summary>
    /// Creates a strategy entity for a non-composite interval (Static, Bound, Calculated, Reference, Null).
    /// CompositeStrategy intervals are handled by <see cref="WireCompositeStrategy"/> and never reach here.
    /// </summary>
    private static int CreateStrategyNodeFromInterval(
        World world, ExpandedStrategyInterval interval,
        int nullStrategyEntityId, Archetype staticArchetype, Archetype boundArchetype, Archetype calculatedArchetype,
        int valueCompId, int bindingPathCompId, int functionUriCompId, int argumentsCompId,
        IReadOnlyDictionary<string, FunctionDefinition> functionsByUri) => interval.StrategyType switch
    {
        "StaticStrategy" => CreateStaticStrategyNode(world, staticArchetype, valueCompId, interval.Value ?? ""),
        "BoundStrategy" => CreateBoundStrategyNode(world, boundArchetype, bindingPathCompId, interval.BindingPath ?? ""),
        "CalculatedStrategy" => CreateCalculatedStrategyNode(
            world, calculatedArchetype, functionUriCompId, argumentsCompId,
            interval.FunctionUri ?? "", MapExpandedArguments(interval.Arguments, ResolveFunction(functionsByUri, interval.FunctionUri))),
        "ReferenceStrategy" => CreateReferenceStrategyNode(
            world, interval.InstanceUri ?? "", interval.PropertyUri ?? ""),
        "NullStrategy" => nullStrategyEntityId,
        _ => throw new InvalidOperationException($"Unknown property strategy discriminator '{interval.StrategyType}'. Expected one of: StaticStrategy, BoundStrategy, CalculatedStrategy, ReferenceStrategy, NullStrategy."),
    };

    private static int CreateStaticStrategyNode(World world, Archetype archetype, int valueCompId, object value)
    {
        var entityId = world.CreateEntity(archetype);
        // Columns are indexed by the entity's dense row in its archetype, not by entity id.
        var (_, denseIndex) = world.GetEntity(entityId);
        var column = archetype.GetColumnUntyped(valueCompId);
        // If the archetype lacks this component, the value is dropped without error. The same
        // pattern applies in the other node creators.
        column?.SetBoxed(denseIndex, value);
        return entityId;
    }

    private static int CreateBoundStrategyNode(World world, Archetype archetype, int bindingPathCompId, string bindingPath)
    {
        var entityId = world.CreateEntity(archetype);
        var (_, denseIndex) = world.GetEntity(entityId);
        var column = archetype.GetColumnUntyped(bindingPathCompId);
        column?.SetBoxed(denseIndex, bindingPath);
        return entityId;
    }

    /// <summary>
    /// Creates a ReferenceStrategy node (vocab:ReferenceStrategyNode). The referenced value lives on another
    /// instance under one of its own properties. The target is named by raw URIs stored on the node, so no edge
    /// is wired here.
    /// </summary>
    private static int CreateReferenceStrategyNode(World world, string targetInstanceUri, string targetPropertyUri)
    {
        // This looks the archetype up by name on every call rather than taking it as a parameter.
        // It assumes DefineStrategyArchetypes has already registered it.
        var archetype = world.GetArchetype("urn:atlas:vocab:ReferenceStrategyNode");
        var entityId = world.CreateEntity(archetype);
        var (_, denseIndex) = world.GetEntity(entityId);

        // Component ids are looked up per call, and a missing component just leaves the field
        // unset.
        if (world.Components.TryGetId("@strategy:refInstanceUri", out var instCompId))
            archetype.GetColumnUntyped(instCompId)?.SetBoxed(denseIndex, targetInstanceUri);
        if (world.Components.TryGetId("@strategy:refPropertyUri", out var propCompId))
            archetype.GetColumnUntyped(propCompId)?.SetBoxed(denseIndex, targetPropertyUri);

        return entityId;
    }

    private static int CreateCalculatedStrategyNode(
        World world, Archetype archetype, int functionUriCompId, int argumentsCompId,
        string functionUri, IReadOnlyList<StrategyArgument> arguments)
    {
        var entityId = world.CreateEntity(archetype);
        var (_, denseIndex) = world.GetEntity(entityId);

        var funcColumn = archetype.GetColumnUntyped(functionUriCompId);
        funcColumn?.SetBoxed(denseIndex, functionUri);

        var argsColumn = archetype.GetColumnUntyped(argumentsCompId);
        argsColumn?.SetBoxed(denseIndex, arguments);

        return entityId;
    }
}
