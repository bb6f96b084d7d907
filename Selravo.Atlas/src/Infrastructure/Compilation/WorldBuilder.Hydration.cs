using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

public static partial class WorldBuilder
{
    /// <summary>
    /// For each "current state" column addressed by a <c>hasStrategy:</c> relation type,
    /// find the entity's active strategy binding and copy the strategy node's stored seed
    /// value into the canonical column, type-aware.
    ///
    /// Static strategy seeds (the value stored on the node's
    /// <c>StaticStrategyNode</c> <c>@strategy:value</c> column) are hydrated first. When a
    /// function registry is supplied, CalculatedStrategy bindings are then evaluated in
    /// dependency order and their results hydrated into the bound entity's canonical column.
    /// </summary>
    // Refactorings.md §25.26 — `functionRegistry` is optional. When supplied, the
    // hydration pass also evaluates CalculatedStrategy function bindings whose
    // inputs are read from populated columns (from direct authoring, static-seed
    // hydration above, or earlier calc bindings). Callers that don't pass the
    // registry get the static-only behaviour.
    private static void PopulateCurrentStateColumns(World world, Dictionary<string, int> uriToEntityId,
        FunctionRegistry? functionRegistry = null)
    {
        var now = DateTime.UtcNow.Ticks;

        // ---- Static-strategy seeds --------------------------------------------
        int staticSeedCompId = world.Components.GetId("@strategy:value");

        // World-global scan: for each registered strategy relation type, find
        // every entity bound to it and copy its StaticStrategyNode @strategy:value
        // into the strategy type's output-component column.
        var strategyValueComps =
            new List<(int relTypeCompId, int valueCompId, string constUri)>();
        for (int r = 0; r < world.RelTypeNames.Count; r++)
        {
            var relName = world.RelTypeNames[r];
            if (!relName.StartsWith("urn:atlas:vocab:hasStrategy:", StringComparison.Ordinal)) continue;
            var constUri = relName["urn:atlas:vocab:hasStrategy:".Length..];
            if (!world.Components.TryGetId(constUri, out int valueCompId)) continue;
            strategyValueComps.Add((r, valueCompId, constUri));
        }

        if (strategyValueComps.Count > 0)
        {
            foreach (var (_, entityId) in uriToEntityId)
            {
                var (archetype, row) = world.GetEntity(entityId);
                foreach (var (relTypeCompId, valueCompId, constUri) in strategyValueComps)
                {
                    // Seeds are read from the edge that is active at the single timestamp taken
                    // above. Every entity and relation type in this pass is judged against the
                    // same instant.
                    var edge = world.TemporalEdges.GetActive(entityId, relTypeCompId, now);
                    if (edge == null) continue;
                    var (strategyArchetype, strategyRow) = world.GetEntity(edge.Value.TargetId);
                    // Any other strategy node kind is left for the calculated pass, or not filled
                    // at all.
                    if (strategyArchetype.Name != "urn:atlas:vocab:StaticStrategyNode") continue;
                    var literal = strategyArchetype.GetColumnUntyped(staticSeedCompId)?.GetBoxed(strategyRow);
                    if (literal == null) continue;

                    // Phase B (compound chaining): if the output component is a compound
                    // binding, decompose the seed literal recursively into per-leaf
                    // columns and skip the scalar write path.
                    if (world.TryGetCompoundPropertyBinding(archetype, valueCompId, out var binding) && binding != null)
                    {
                        // Compound outputs are written leaf by leaf. The scalar path below would
                        // try to put the whole literal into one column.
                        DecomposeCompoundLiteral(world, archetype, row, binding, literal);
                        continue;
                    }
                    {
                    var target = archetype.GetColumnUntyped(valueCompId);
                    if (target == null) continue;

                    // Refactorings.md §21.4 L2 / §21.5 Stage A followup:
                    // the static seed is authored as a .NET literal, but the destination's
                    // clrType is now derived from the XSD-namespaced dataRange. Coerce the
                    // literal to the column's canonical .NET type via the single source of
                    // truth so the Set<T> call below cannot mismatch (Int32 vs float, Int64
                    // vs Int32, etc.).
                    // Fall back to the compound leaf's declared type when the merged
                    // archetype has no scalar range for the property.
                    var compRange = world.TryGetScalarPropertyRange(archetype, valueCompId) ??
                                    ResolveCompoundLeafRange(world, archetype, valueCompId);
                    var coercedLiteral = XsdCoercion.ToColumn(literal, compRange);
                    // A literal that can't be coerced to the range leaves the column untouched
                    // rather than clearing it.
                    if (coercedLiteral == null) continue;
                    var compType = world.GetColumnClrType(archetype, valueCompId);
                    SetTypedValue(archetype, row, valueCompId, compType, coercedLiteral);
                    } // end scalar path
                }
            }
        }

        // Without a registry the pass ends after static seeds, so calculated bindings leave their
        // columns as they were.
        if (functionRegistry == null) return;

        // ---------------------------------------------------------------------
        // Refactorings.md §25.26 Phase D — evaluator for calc-bindings.
        //
        // The base loop above hydrates static strategy seeds. Here we extend that to
        // CalculatedStrategy bindings: each binding's function is evaluated with
        // arguments read from populated columns, and the result is hydrated into the
        // bound entity's canonical column. Bindings are evaluated in dependency order,
        // so a binding that reads another binding's output sees that output already
        // populated.
        //
        // Multi-hub evaluation (D.4) is per-binding: one evaluation per
        // (entity, calc binding).
        var calculatedNodeArchetype = "urn:atlas:vocab:CalculatedStrategyNode";
        // If either calc-node component was never registered, no CalculatedStrategyNode can carry
        // a function or arguments. Evaluation is skipped entirely.
        if (!world.Components.TryGetId("@strategy:functionUri", out int fnUriCompId)) return;
        if (!world.Components.TryGetId("@strategy:arguments", out int argsCompId)) return;

        // Discover all calc-strategy bindings (entity, output component, constUri, calc node).
        var calcBindings = new List<(int instanceEntityId, int valueCompId, string constUri, Archetype calcArchetype, int calcRow)>();
        // The discovery loop reuses the same relation list and timestamp as the static pass. An
        // entity bound to a static node there yields no calc binding here.
        foreach (var (_, entityId) in uriToEntityId)
        {
            foreach (var (relTypeCompId, valueCompId, constUri) in strategyValueComps)
            {
                var edge = world.TemporalEdges.GetActive(entityId, relTypeCompId, now);
                if (edge == null) continue;
                var (sarch, srow) = world.GetEntity(edge.Value.TargetId);
                if (sarch.Name != calculatedNodeArchetype) continue;
                calcBindings.Add((entityId, valueCompId, constUri, sarch, srow));
            }
        }
        if (calcBindings.Count == 0) return;

        // Build the dependency graph: each binding (entity, output property) depends on
        // the (entity, property) pairs its PropRef argument sources read.
        var dependencies = new Dictionary<(int, string), List<(int, string)>>();
        var bindingKeys = new HashSet<(int, string)>();
        foreach (var (instanceEntityId, _, constUri, calcArchetype, calcRow) in calcBindings)
        {
            var bindingKey = (instanceEntityId, constUri);
            bindingKeys.Add(bindingKey);
            var bindingArgs = calcArchetype.GetColumnUntyped(argsCompId)?.GetBoxed(calcRow)
                              as IReadOnlyList<StrategyArgument> ?? Array.Empty<StrategyArgument>();
            foreach (var arg in bindingArgs)
            {
                if (arg.Source is not PropRefArgSource propRef) continue;
                int sourceEntityId = instanceEntityId;
                // A reference naming an instance outside uriToEntityId adds no edge. At evaluation
                // it still reads as null, so the binding is skipped rather than ordered.
                if (propRef.InstanceUri != null && !uriToEntityId.TryGetValue(propRef.InstanceUri, out sourceEntityId)) continue;
                if (!dependencies.TryGetValue(bindingKey, out var deps))
                {
                    dependencies[bindingKey] = deps = new List<(int, string)>();
                }
                deps.Add((sourceEntityId, propRef.PropertyUri));
            }
        }

        // Topologically order bindings so that any calc binding's PropRef sources
        // resolve before evaluation.
        var evaluationOrder = new List<(int, string)>(calcBindings.Count);
        var visited = new HashSet<(int, string)>();
        // Every binding is a root, so bindings with no dependencies still enter the order. The
        // visited set keeps each key from being emitted twice.
        foreach (var bindingKey in bindingKeys)
        {
            if (!visited.Contains(bindingKey))
            {
                DfsTopological(bindingKey, dependencies, visited, evaluationOrder);
            }
        }
        // Several bindings on one entity can share a constUri, as two relation names can end in
        // the same suffix. ToDictionary would then throw on the duplicate key, and the graph above
        // keeps only one key for the pair.
        var bindingsByKey = calcBindings.ToDictionary(b => (b.instanceEntityId, b.constUri));

        foreach (var (instanceEntityId, constUri) in evaluationOrder)
        {
            // Evaluation order also holds plain property pairs reached only as dependencies. Those
            // pairs have no binding of their own, so they are skipped here.
            if (!bindingsByKey.TryGetValue((instanceEntityId, constUri), out var calcBinding)) continue;

            string? fnUri = calcBinding.calcArchetype.GetColumnUntyped(fnUriCompId)?.GetBoxed(calcBinding.calcRow) as string;
            if (fnUri == null) continue;
            var fnDelegate = functionRegistry.TryGetDelegate(fnUri);
            if (fnDelegate == null) continue;

            var args = calcBinding.calcArchetype.GetColumnUntyped(argsCompId)?.GetBoxed(calcBinding.calcRow)
                       as IReadOnlyList<StrategyArgument> ?? Array.Empty<StrategyArgument>();

            // Build the kwargs dict from populated columns. If any PropRefArgSource
            // can't be resolved (column not populated), skip this binding.
            var kwargs = new Dictionary<string, object?>(args.Count);
            bool missing = false;
            foreach (var arg in args)
            {
                object? argValue = arg.Source switch
                {
                    LiteralArgSource literal => literal.Value,
                    PropRefArgSource propRef => ReadPropRefSeedValue(world, uriToEntityId, instanceEntityId, propRef),
                    _ => null
                };
                // A literal argument may legally be null. Only an unresolved or unpopulated
                // property reference marks the binding as not evaluable.
                if (argValue == null && arg.Source is PropRefArgSource) missing = true;
                kwargs[arg.ParameterName] = argValue;
            }
            if (missing) continue;

            object? result;
            // Any exception from a user function is swallowed per binding. Later bindings still
            // run, and dependants read null and are skipped in turn.
            try
            {
                result = fnDelegate(kwargs);
            }
            catch
            {
                // Delegate threw — leave the column unpopulated.
                continue;
            }
            // A null result leaves the existing column value in place rather than clearing it.
            if (result == null) continue;

            // Hydrate the result into the bound entity's canonical column.
            var (archetype, row) = world.GetEntity(instanceEntityId);
            if (world.TryGetCompoundPropertyBinding(archetype, calcBinding.valueCompId, out var binding) && binding != null)
            {
                DecomposeCompoundLiteral(world, archetype, row, binding, result);
                continue;
            }
            {
                // Unlike the static path, there is no fallback to the compound leaf range when no
                // scalar range exists.
                var compRange =
                    world.TryGetScalarPropertyRange(archetype, calcBinding.valueCompId);
                var coercedResult = XsdCoercion.ToColumn(result, compRange);
                if (coercedResult == null) continue;
                var compType = world.GetColumnClrType(archetype, calcBinding.valueCompId);
                SetTypedValue(archetype, row, calcBinding.valueCompId, compType, coercedResult);
            }
        }
    }

    /// <summary>
    /// Read the seed value of a property from a (possibly non-base) entity. Used by
    /// Phase D to resolve cross-entity property references in calc-binding
    /// argument sources. Returns null if the property is not yet populated.
    /// </summary>
    private static object? ReadPropRefSeedValue(World world, Dictionary<string, int> uriToEntityId,
        int calcEntityId, PropRefArgSource propRef)
    {
        int targetEntityId = calcEntityId;
        if (propRef.InstanceUri != null)
        {
            if (!uriToEntityId.TryGetValue(propRef.InstanceUri, out int resolvedId)) return null;
            targetEntityId = resolvedId;
        }
        return ReadColumnValue(world, targetEntityId, propRef.PropertyUri);
    }

    /// <summary>
    /// Read the current value of a property column on an entity's archetype row. Returns
    /// null if the component is unknown or the row is null.
    /// </summary>
    private static object? ReadColumnValue(World world, int entityId, string propertyUri)
    {
        if (!world.Components.TryGetId(propertyUri, out int compId)) return null;
        var (archetype, row) = world.GetEntity(entityId);
        return archetype.GetColumnUntyped(compId)?.GetBoxed(row);
    }

    /// <summary>
    /// Decompose a compound literal seed into per-leaf columns. The literal may be a
    /// <see cref="CompoundValue"/>, an <c>IDictionary&lt;string, object?&gt;</c>, or a
    /// .NET object whose runtime type structurally matches the descriptor (e.g. an
    /// anonymous-style record constructed in-process). Recurses through nested
    /// compounds via the descriptor's <see cref="CompoundTypeDescriptor.Fields"/>.
    ///
    /// Phase B (compound chaining, refactorings.md §24.4).
    /// </summary>
    private static void DecomposeCompoundLiteral(World world, Archetype archetype, int row,
        CompoundPropertyBinding binding, object literal)
    {
        WalkLiteral(binding.Descriptor, literal, new List<string>(), (pathSegments, leafValue, leafTypeUri) =>
        {
            // Dotted-path join of the field names.
            var dottedPath = string.Join(".", pathSegments);
            // Leaves with no mapped column are silently dropped. Only paths listed in
            // LeafPathToCompId are written.
            if (!binding.LeafPathToCompId.TryGetValue(dottedPath, out int compId)) return;
            // A null leaf never clears a column; the cell keeps its prior value.
            if (leafValue == null) return;
            var coerced = XsdCoercion.ToColumn(leafValue, leafTypeUri);
            if (coerced == null) return;
            var compType = world.GetColumnClrType(archetype, compId);
            SetTypedValue(archetype, row, compId, compType, coerced);
        });
    }

    /// <summary>
    /// Walk a literal value along a descriptor's fields, invoking <paramref name="onLeaf"/>
    /// for each leaf with the dotted path (segment list), the leaf value, and the leaf's type URI.
    /// </summary>
    private static void WalkLiteral(CompoundTypeDescriptor descriptor, object? value,
        List<string> path, Action<List<string>, object?, string> onLeaf)
    {
        if (value == null) return;

        foreach (var field in descriptor.Fields)
        {
            // One path list is shared across the whole walk. It is pushed here and popped at the
            // end of each field, so onLeaf must not keep the list.
            path.Add(field.Name);

            object? fieldValue = ExtractLiteralField(value, field.Name, descriptor);
            if (field.NestedCompound != null)
            {
                // A nested field whose value isn't a recognised compound shape is skipped. None of
                // its leaves are written.
                if (IsLiteralObject(fieldValue, field.NestedCompound))
                {
                    WalkLiteral(field.NestedCompound, fieldValue, path, onLeaf);
                }
            }
            else
            {
                onLeaf(path, fieldValue, field.TypeUri);
            }

            path.RemoveAt(path.Count - 1);
        }
    }

    /// <summary>
    /// Extract a named field from a literal value. Tries <see cref="CompoundValue"/>,
    /// <c>IDictionary&lt;string, object?&gt;</c>, <c>IDictionary</c> (non-generic), then
    /// the descriptor's field getters on its generated CLR type as a fallback.
    /// </summary>
    private static object? ExtractLiteralField(object source, string fieldName, CompoundTypeDescriptor descriptor)
    {
        switch (source)
        {
            case CompoundValue cv:
                return cv.GetField(fieldName);
            case IDictionary<string, object?> generic:
                return generic.TryGetValue(fieldName, out var v) ? v : null;
            // The non-generic dictionary is only used when the key is present. Otherwise it falls
            // through to the default branch, which yields null for dictionaries.
            case System.Collections.IDictionary nonGeneric when nonGeneric.Contains(fieldName):
                return nonGeneric[fieldName];
            default:
                if (descriptor.FieldGetters is { } getters
                    && descriptor.GeneratedClrType is { } clrType
                    && clrType.IsInstanceOfType(source)
                    && getters.TryGetValue(fieldName, out var getter))
                {
                    return getter(source);
                }
                return null;
        }
    }

    private static bool IsLiteralObject(object? value, CompoundTypeDescriptor descriptor)
    {
        return value is CompoundValue
            || value is IDictionary<string, object?>
            || value is System.Collections.IDictionary
            || (descriptor.GeneratedClrType?.IsInstanceOfType(value) == true);
    }

    /// <summary>
    /// For a terminal (leaf) component id whose binding is compound, walk down its leaf path
    /// and return the leaf field's type URI (e.g. xsd:string / xsd:double). Returns null when
    /// the component has no compound leaf binding or the descriptor walk fails.
    /// </summary>
    private static string? ResolveCompoundLeafRange(World world, Archetype archetype, int componentId)
    {
        if (!world.TryGetCompoundLeafBinding(archetype, componentId, out var binding, out var leafPath)
            || binding == null || leafPath == null)
            return null;

        var descriptor = binding.Descriptor;
        var segments = leafPath.Split('.');
        // Every segment but the last must name a nested compound. Example: "a.b.c" walks a, then
        // b, and reads c's TypeUri.
        for (int i = 0; i < segments.Length - 1; i++)
        {
            var field = descriptor.Fields.FirstOrDefault(f => f.Name == segments[i]);
            if (field?.NestedCompound == null) return null;
            descriptor = field.NestedCompound;
        }
        var leafField = descriptor.Fields.FirstOrDefault(f => f.Name == segments[^1]);
        // An empty TypeUri is treated the same as no leaf at all.
        if (leafField != null && !string.IsNullOrEmpty(leafField.TypeUri)) return leafField.TypeUri;
        return null;
    }

    /// <summary>
    /// Write a value into a column using the typed setter that matches the column's
    /// .NET type; a null value clears the cell.
    /// </summary>
    private static void SetTypedValue(Archetype archetype, int row, int compId, Type compType, object? value)
    {
        if (value == null)
        {
            archetype.GetColumnUntyped(compId)?.SetNull(row);
            return;
        }
        if (compType == typeof(string))
        {
            // A string column takes any value through ToString.
            archetype.Set<string>(row, compId, value.ToString() ?? "");
            return;
        }
        if (compType == typeof(double))
        {
            archetype.Set<double>(row, compId, Convert.ToDouble(value));
            return;
        }
        if (compType == typeof(float))
        {
            archetype.Set<float>(row, compId, Convert.ToSingle(value));
            return;
        }
        if (compType == typeof(int))
        {
            archetype.Set<int>(row, compId, Convert.ToInt32(value));
            return;
        }
        if (compType == typeof(long))
        {
            archetype.Set<long>(row, compId, Convert.ToInt64(value));
            return;
        }
        if (compType == typeof(bool))
        {
            archetype.Set<bool>(row, compId, Convert.ToBoolean(value));
            return;
        }
        // Types without a typed setter fall back to a boxed write.
        archetype.GetColumnUntyped(compId)?.SetBoxed(row, value);
    }

    /// <summary>
    /// Phase associativity-recarve B: validates the function-mode invariant — every function
    /// declares at most one <c>atlas:NormalizationAnchor</c> parameter, and an anchor-declaring
    /// function must have ≥ 1 edge from <c>atlas:OutputFieldLinksToInputField</c> with
    /// <c>contributesToNormalizationAnchor = true</c>. Throws
    /// <see cref="InvalidOperationException"/> on any violation. Also assembles the
    /// <see cref="FieldProvenanceIndex"/> + per-parameter <see cref="ParameterMode"/> map +
    /// per-anchor-fn XSD anchor-type-IRI map.
    /// </summary>
    private static FieldProvenanceIndex BuildFieldProvenanceIndex(
        IOntologyStore ontology,
        IReadOnlyList<FunctionDefinition> functions)
    {
        var functionModes = new Dictionary<string, FunctionMode>(StringComparer.Ordinal);
        var parameterModes = new Dictionary<(string, string), ParameterMode>();
        var anchorTypeUris = new Dictionary<string, string>(StringComparer.Ordinal);
        var edgesByFunction = new Dictionary<string, List<OutputFieldLinksToInputFieldDefinition>>(StringComparer.Ordinal);

        // Edges are grouped by function once, so each function's checks below look up its own
        // edges directly.
        foreach (var edge in ontology.GetOutputFieldLinksToInputFieldEdges() ?? Array.Empty<OutputFieldLinksToInputFieldDefinition>())
        {
            if (!edgesByFunction.TryGetValue(edge.FunctionUri, out var list))
            {
                list = new List<OutputFieldLinksToInputFieldDefinition>();
                edgesByFunction[edge.FunctionUri] = list;
            }
            list.Add(edge);
        }

        foreach (var function in functions)
        {
            int anchorCount = function.Parameters.Count(prm => prm.Type == "urn:atlas:vocab:NormalizationAnchor");
            if (anchorCount > 1)
            {
                throw new InvalidOperationException(
                    $"Function '{function.Uri}' declares {anchorCount} parameters typed atlas:NormalizationAnchor. " +
                    "At most one anchor parameter is allowed; the WorldBuilder auto-injects one in multi-row mode.");
            }

            // The same contributing edge sets the mode. Any function with such an edge is
            // MultiRow, even one that declares no anchor parameter.
            bool hasContributingEdge = edgesByFunction.TryGetValue(function.Uri, out var fnEdges)
                                       && fnEdges.Any(e => e.ContributesToNormalizationAnchor);
            if (anchorCount == 1 && !hasContributingEdge)
            {
                throw new InvalidOperationException(
                    "Function '" + function.Uri + "' declares a parameter typed atlas:NormalizationAnchor but has no " +
                    "OutputFieldLinksToInputField edge with contributesToNormalizationAnchor = true. Single-row " +
                    "functions must not declare an anchor parameter — remove the parameter or add a contributing " +
                    "field-provenance edge.");
            }

            functionModes[function.Uri] = hasContributingEdge ? FunctionMode.MultiRow : FunctionMode.SingleRow;

            foreach (var parameter in function.Parameters)
            {
                // A parameter counts as linked when an edge's ParameterName equals its predicate
                // URI, not its display name.
                bool linked = fnEdges != null && fnEdges.Any(e => e.ParameterName == parameter.PredicateUri);
                parameterModes[(function.Uri, parameter.PredicateUri)] =
                    linked ? ParameterMode.PointAligned : ParameterMode.RangeArray;
            }

            if (hasContributingEdge && fnEdges != null)
            {
                var anchorTypeUri = ResolveAnchorTypeUri(ontology, function, fnEdges);
                // When the anchor type can't be resolved, the function stays MultiRow but gets no
                // entry in the anchor-type map.
                if (anchorTypeUri != null)
                {
                    anchorTypeUris[function.Uri] = anchorTypeUri;
                }
            }
        }

        var provenanceEdges = new Dictionary<(string, string), IReadOnlyList<FieldProvenanceEdge>>();
        foreach (var (functionUri, functionEdges) in edgesByFunction)
        {
            // Edges naming functions that aren't in the supplied list are left out of the index.
            if (!functionModes.ContainsKey(functionUri)) continue;
            // Edges are grouped per output field. Example: two edges into output "x" of function f
            // give one key (f, "x") with two provenance entries.
            foreach (var group in functionEdges.GroupBy(e => e.OutputFieldPath))
            {
                provenanceEdges[(functionUri, group.Key)] = group
                    .Select(e => new FieldProvenanceEdge(e.ParameterName, e.InputFieldPath, e.ContributesToNormalizationAnchor))
                    .ToList();
            }
        }

        return new FieldProvenanceIndex(provenanceEdges, functionModes, parameterModes, anchorTypeUris);
    }
}
