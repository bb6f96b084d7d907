/*
 * Checks a parsed Cypher query clause by clause and returns a rebuilt query tree with the
 * variables it binds and the names of its RETURN columns. A mutable VariableScope is threaded
 * through each clause in order: MATCH, UNWIND and CALL exports add bindings, WITH replaces the
 * scope, and every expression must reference bound names. A CALL subquery is analyzed against a
 * fresh scope seeded with its imports, and UNION branches are analyzed independently. When a World
 * is supplied, property accesses are resolved to component ids so nested field access and per-type
 * pinning can be checked. UNWIND over a compound property chain is also annotated with
 * RangeUnwindInfo, and calculated properties get a depth-first provenance walk that rejects cycles
 * and unbound arguments. Every rejection is raised as a SemanticException.
 */
namespace Selravo.Atlas.QueryEngine.Analysis;

using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Atlas.QueryEngine.Pushdown;

/// <summary>
/// Semantically analyzes the AST to validate variables, patterns, and aggregations.
/// </summary>
/// <example>
/// var analyzer = new SemanticAnalyzer(world);
///
/// var analyzed = analyzer.Analyze(queryAst);
/// // → AnalyzedQuery (AST with variable scope)
/// </example>
public class SemanticAnalyzer
{
    /// <summary>
    /// Null when the parameterless constructor is used. Then every world-dependent step returns
    /// early: UNWIND annotation, nested-field checks, valueAt property checks and provenance
    /// validation are skipped, and only scope and structural rules apply.
    /// </summary>
    private readonly World? _world;

    /// <summary>
    /// Leaves _world null, so analysis checks variable definitions and pattern shapes but does not
    /// resolve properties against any model.
    /// </summary>
    public SemanticAnalyzer()
    {
    }

    /// <summary>
    /// Supplies the model used to resolve labels to archetypes, property names to component ids,
    /// and compound, composite and strategy bindings during analysis.
    /// </summary>
    public SemanticAnalyzer(World world)
    {
        _world = world;
    }

    /// <summary>
    /// Analyzes a query and returns an AnalyzedQuery with variable information.
    /// </summary>
    public AnalyzedQuery Analyze(CypherNode queryNode)
    {
        // A plain query and a UNION are the only accepted roots. Any other node type fails
        // immediately with its runtime type name in the message.
        return queryNode switch
        {
            CypherQuery cypherQuery => AnalyzeSingleQuery(cypherQuery),
            UnionQuery unionQuery => AnalyzeUnionQuery(unionQuery),
            _ => throw new SemanticException("Unexpected query type: " + queryNode.GetType().Name)
        };
    }

    /// <summary>
    /// Analyzes a single Cypher query (no UNION).
    /// </summary>
    private AnalyzedQuery AnalyzeSingleQuery(CypherQuery query)
    {
        // The scope is reassigned at WITH, so clauses after a WITH see only the names that WITH
        // projected.
        var scope = new VariableScope();
        // Stays empty when the query has no RETURN. If several RETURN clauses appear, the last
        // one's columns win.
        List<string> returnColumns = [];
        var analyzedClauses = new List<CypherClause>(query.Clauses.Count);

        // First pass: build up scope with MATCH, WITH, RETURN clauses
        foreach (var clause in query.Clauses)
        {
            // Most clauses are passed through as they are; only UNWIND and CALL may be swapped for
            // an annotated copy.
            CypherClause annotatedClause = clause;
            switch (clause)
            {
                case MatchClause match:
                    AnalyzeMatch(match, scope);
                    break;

                case UnwindClause unwind:
                    // The list is analyzed before the UNWIND variable is defined, so the list
                    // expression cannot refer to the name it introduces.
                    AnalyzeExpression(unwind.List, scope);
                    scope.Define(unwind.Variable, VariableKind.Projection, "UNWIND");
                    // Annotation runs after the variable is defined, but it resolves against the
                    // list's own root variable, not the UNWIND variable.
                    annotatedClause = AnnotateRangeUnwind(unwind, scope);
                    break;

                case CallSubqueryClause call:
                    // The CALL handler both validates the subquery and defines its export aliases
                    // in this scope, so later clauses can reference them.
                    annotatedClause = AnalyzeCallSubquery(call, scope);
                    break;

                case WhereClause where:
                    AnalyzeExpression(where.Predicate, scope);
                    break;

                case WithClause with:
                    // Names not carried by this WITH become undefined for every following clause,
                    // including a later RETURN.
                    scope = AnalyzeWith(with, scope);
                    break;

                case ReturnClause ret:
                    // RETURN aliases are added to the current scope, which lets a following ORDER
                    // BY refer to them.
                    returnColumns = AnalyzeReturn(ret, scope);
                    break;

                case OrderByClause orderBy:
                    AnalyzeOrderBy(orderBy, scope);
                    break;

                case SkipClause skip:
                    AnalyzeExpression(skip.Count, scope);
                    break;

                case LimitClause limit:
                    AnalyzeExpression(limit.Count, scope);
                    break;
            }
            // Clause order is preserved exactly, so the rebuilt query lines up one-to-one with the
            // input.
            analyzedClauses.Add(annotatedClause);
        }

        var analyzedQuery = new CypherQuery(analyzedClauses);
        // Reports the bindings of the scope as it stands after the last clause, which follows any
        // WITH reassignment.
        return new AnalyzedQuery(analyzedQuery, scope.All, returnColumns);
    }

    /// <summary>
    /// Attaches RangeUnwindInfo when the UNWIND list is a property chain rooted at a variable and
    /// its innermost component is either composite-entity bound or a bound, non-static compound
    /// property. In every other case the clause is returned untouched rather than rejected.
    /// </summary>
    private UnwindClause AnnotateRangeUnwind(UnwindClause unwind, VariableScope scope)
    {
        if (_world == null)
        {
            return unwind;
        }

        // Only property access qualifies. For example, UNWIND [1, 2, 3] AS x or UNWIND $list AS x
        // come back unchanged.
        if (unwind.List is not PropertyAccessExpression rootPropAccess)
        {
            return unwind;
        }

        // The loop collects accesses outermost first and the reverse puts them in source order.
        // For n.rates.history it collects [.history, .rates], ends with cur = n, and reverses to
        // [.rates, .history], so chain[0] is the property read directly off the variable.
        var chain = new List<PropertyAccessExpression>();
        CypherExpression cur = rootPropAccess;
        while (cur is PropertyAccessExpression pa)
        {
            chain.Add(pa);
            cur = pa.Object;
        }
        chain.Reverse();

        // Chains rooted at something other than a variable, such as a function call or a list, are
        // not annotated.
        if (cur is not VariableExpression root)
        {
            return unwind;
        }

        // Resolve the first component against the variable's scope.
        // PropertyNames is preferred (handles alias-mapped names);
        // fall back to world.Components.GetId for direct URIs.
        if (!TryResolvePropertyComponent(scope, root, chain[0].PropertyName, out int currentComponentId))
        {
            // An unresolvable first segment is not an error here; the plain expression check
            // already ran on the list.
            return unwind;
        }

        // Walk the rest of the chain through nested compound types.
        // For each subsequent segment, the current component must be
        // a compound property; look up its descriptor and resolve the
        // nested field by name.
        for (int i = 1; i < chain.Count; i++)
        {
            // Each intermediate segment must resolve through a composite-entity binding whose
            // member map names the next segment. For n.rates.history, the component for rates must
            // be composite bound and have a member called history. Otherwise the clause stays
            // unannotated.
            if (!_world.TryGetCompositeEntityBinding(currentComponentId, out var bindingForNested)
                || bindingForNested == null
                || !bindingForNested.MemberToComponentId.TryGetValue(chain[i].PropertyName, out int nestedId))
            {
                return unwind;
            }
            // After the loop, currentComponentId is the innermost segment's component, and it
            // drives both of the dispatches below.
            currentComponentId = nestedId;
        }

        // The property URI carried in the annotation is the innermost component's registered name,
        // not the name written in the query.
        string propertyUri = _world.Components.GetName(currentComponentId);

        // Tier P: composite-URI-first dispatch.
        if (_world.TryGetCompositeEntityBinding(currentComponentId, out var binding) && binding != null)
        {
            // This branch takes the descriptor from the composite binding and skips the
            // calculated-strategy provenance check that the compound branch runs.
            var info = new RangeUnwindInfo(root.Name, propertyUri, currentComponentId, binding.Descriptor, PushdownRequest.Empty);
            return unwind with { RangeInfo = info };
        }

        // Tier C (legacy compound): bound compound property at the innermost level.
        var descriptor = _world.GetCompoundPropertyType(currentComponentId);
        // Anything that is neither composite bound nor a compound type is a plain UNWIND.
        if (descriptor == null)
        {
            return unwind;
        }

        // Only live-bound compound properties are annotated. An unbound or static-stored compound
        // falls back to an ordinary UNWIND.
        if (!_world.TryGetCompoundPropertyBinding(currentComponentId, out var cpb)
            || cpb == null
            || cpb.IsStaticStored)
        {
            return unwind;
        }

        // Provenance is validated only when some entity has a calculated strategy for this
        // property. A failure throws and aborts the whole analysis instead of leaving the UNWIND
        // unannotated.
        var calculatedFunctionUris = DiscoverCalculatedFunctionUris(currentComponentId, propertyUri);
        if (calculatedFunctionUris.Count > 0)
        {
            ValidateCalculatedRangeProvenance(propertyUri, calculatedFunctionUris);
        }

        // The pushdown request starts empty here; this analyzer leaves it as it is.
        var annotatedInfo = new RangeUnwindInfo(root.Name, propertyUri, currentComponentId, descriptor, PushdownRequest.Empty);

        return unwind with { RangeInfo = annotatedInfo };
    }

    /// <summary>
    /// Collects the function URIs of every CalculatedStrategyNode reached from an entity through
    /// the property's hasStrategy relationship type. With entityId set, only that entity is
    /// scanned; otherwise all ids from 0 to EntityCount - 1 are, for example 0..999 for a world of
    /// 1000 entities. It returns an empty set when there is no world, no such relationship type, or
    /// no function-URI component.
    /// </summary>
    private HashSet<string> DiscoverCalculatedFunctionUris(int componentId, string propertyUri, int? entityId = null)
    {
        var functionUris = new HashSet<string>(StringComparer.Ordinal);

        if (_world == null)
        {
            return functionUris;
        }

        // The relationship type is specific to each property: its name is the fixed prefix
        // followed directly by the property URI.
        string relTypeUri = "urn:atlas:vocab:hasStrategy:" + propertyUri;
        if (!_world.HasRelType(relTypeUri))
        {
            return functionUris;
        }

        int hasStrategyRelTypeId = _world.GetRelTypeId(relTypeUri);
        if (!_world.Components.TryGetId("@strategy:functionUri", out int functionUriComponentId))
        {
            return functionUris;
        }

        // For entityId 42 both bounds are 42, so the loop visits a single entity. For null it
        // spans the whole entity range.
        int firstEntityId = entityId ?? 0;
        int lastEntityId = entityId ?? _world.EntityCount - 1;
        for (int id = firstEntityId; id <= lastEntityId; id++)
        {
            foreach (var edge in _world.TemporalEdges.GetAll(id, hasStrategyRelTypeId))
            {
                var (strategyArchetype, strategyEntityId) = _world.GetEntity(edge.TargetId);
                // Edges of this type that lead to any other archetype are ignored.
                if (strategyArchetype.Name != "urn:atlas:vocab:CalculatedStrategyNode")
                {
                    continue;
                }

                // A missing column, a non-string value or an empty string adds nothing. Because
                // the set is ordinal, the same function found on many entities is recorded once.
                if (strategyArchetype.GetColumnUntyped(functionUriComponentId)?.GetBoxed(strategyEntityId) is string functionUri
                    && !string.IsNullOrEmpty(functionUri))
                {
                    functionUris.Add(functionUri);
                }
            }
        }

        return functionUris;
    }

    /// <summary>
    /// For each calculated function behind a range UNWIND, it requires either literal-only
    /// arguments or declared field provenance that can be followed, through every
    /// property-reference argument, down to bound or strategy-backed properties without a cycle.
    /// </summary>
    private void ValidateCalculatedRangeProvenance(string propertyUri, HashSet<string> calculatedFunctionUris)
    {
        if (_world == null)
        {
            return;
        }

        // Any calculated property makes the provenance index mandatory, even if its functions take
        // only literal arguments.
        if (!_world.TryGetFieldProvenance(out var index))
        {
            throw new SemanticException(
                $"Cannot UNWIND calculated property '{propertyUri}' — World has no field-provenance index. " +
                "(Phase 1 of the calculated-property-field-provenance work must be complete.)");
        }

        foreach (var functionUri in calculatedFunctionUris)
        {
            // A function with no provenance edges is accepted only when its strategy binds no
            // property-reference argument.
            if (!index.HasAnyProvenance(functionUri))
            {
                // No declared provenance on the function. The function MUST
                // then take only literal arguments — if any argument is a
                // property reference, the range filter cannot be lowered and
                // emitting the calculate-directly Map produces incorrect
                // results. Fail loud instead.

                var actualArgsForStrict = FindArgumentsForCalculatedProperty(propertyUri, functionUri);
                // No matching strategy at all (null) passes, as does a map holding only literal
                // sources.
                if (actualArgsForStrict != null
                    && actualArgsForStrict.Values.Any(s => s is PropRefArgSource))
                {
                    throw new SemanticException(
                        $"Cannot UNWIND calculated property '{propertyUri}' — its function " +
                        $"'{functionUri}' declares no field provenance but takes property-reference " +
                        $"arguments. Declare atlas:OutputFieldLinksToInputField edges or remove the " +
                        $"property-reference arguments.");
                }

                continue;
            }

            // Each function gets a fresh walk state, so nodes proven while checking one function
            // are rechecked for the next.
            var walk = new ProvenanceWalkState();
            // The top property is seeded on the path with an empty instance. A chain that leads
            // back to it without naming an instance is reported as a cycle: if A's function reads
            // B and B's reads A, the path A → B → A is rejected.
            walk.OnPath.Add((string.Empty, propertyUri));
            walk.PathOrder.Add(propertyUri);
            WalkFunctionProvenance(propertyUri, propertyUri, currentInstanceUri: null, entityId: null, functionUri, index, walk);
        }
    }

    /// <summary>
    /// Labels a provenance node for messages as "property@instance", or just the property when no
    /// instance is known.
    /// </summary>
    private static string DescribeProvenanceNode(string? instanceUri, string propertyUri) =>
        string.IsNullOrEmpty(instanceUri) ? propertyUri : $"{propertyUri}@{instanceUri}";

    /// <summary>
    /// Visits one calculated function at one node of the walk. It gathers the parameter names the
    /// index declares for the function, requires the node's strategy to bind each of them, and
    /// recurses into every property-reference argument. Literal arguments end that branch.
    /// </summary>
    private void WalkFunctionProvenance(
        string topPropertyUri,
        string currentPropertyUri,
        string? currentInstanceUri,
        int? entityId,
        string functionUri,
        FieldProvenanceIndex index,
        ProvenanceWalkState walk)
    {
        if (_world == null)
        {
            return;
        }

        var parameterNames = new HashSet<string>(StringComparer.Ordinal);
        // The index is scanned in full on each call, filtered to this function. The set keeps a
        // parameter declared by several edges from being checked twice.
        foreach (var (edgeFunctionUri, _, edge) in index.AllEdges())
        {
            if (!string.Equals(edgeFunctionUri, functionUri, StringComparison.Ordinal))
            {
                continue;
            }
            parameterNames.Add(edge.ParameterName);
        }

        // A function with no provenance parameters has nothing to follow.
        if (parameterNames.Count == 0)
        {
            return;
        }

        // Looks up the strategy on the current property, narrowed to the node's entity when its
        // instance resolved to one.
        var actualArgs = FindArgumentsForCalculatedProperty(currentPropertyUri, functionUri, entityId);
        if (actualArgs == null)
        {
            throw new SemanticException(
                $"Cannot UNWIND calculated property '{topPropertyUri}' — chain step at " +
                $"'{currentPropertyUri}' has no live argument bindings for function '{functionUri}'.");
        }

        // A parameter bound more than once in the strategy has already been reduced to its last
        // binding by FindArgumentsForCalculatedProperty.
        foreach (string parameterName in parameterNames)
        {
            if (!actualArgs.TryGetValue(parameterName, out var source))
            {
                throw new SemanticException(
                    $"Cannot UNWIND calculated property '{topPropertyUri}' — function '{functionUri}' " +
                    $"declares provenance for parameter '{parameterName}' but no strategy argument supplies it.");
            }

            switch (source)
            {
                case LiteralArgSource:
                    // Literal bindings do not propagate property-level provenance.
                    break;
                case PropRefArgSource pr:
                    // A reference that names no instance inherits the current node's instance, so
                    // a chain keeps pointing at the same entity until some argument names another
                    // one.
                    WalkPropertyChain(topPropertyUri, pr.PropertyUri, pr.InstanceUri ?? currentInstanceUri, index, walk);
                    break;
                default:
                    throw new SemanticException(
                        $"Cannot UNWIND calculated property '{topPropertyUri}' — function '{functionUri}' " +
                        $"binds parameter '{parameterName}' through an unsupported argument source.");
            }
        }
    }

    /// <summary>
    /// Validates one referenced property node in a depth-first walk. Proven nodes are skipped, and
    /// a node already on the current path is a cycle. A node with no calculated strategy is a leaf
    /// and must be strategy-related or compound-bound. A node with one or more calculated functions
    /// recurses through each of them.
    /// </summary>
    private void WalkPropertyChain(
        string topPropertyUri,
        string referencedPropertyUri,
        string? referencedInstanceUri,
        FieldProvenanceIndex index,
        ProvenanceWalkState walk)
    {
        if (_world == null)
        {
            return;
        }

        // A node is identified by its instance and property together. A missing instance maps to
        // the empty string, so it matches the seed entry added for the top property.
        var nodeId = (referencedInstanceUri ?? string.Empty, referencedPropertyUri);
        var nodeLabel = DescribeProvenanceNode(referencedInstanceUri, referencedPropertyUri);

        // Already fully validated on this exact node (dedupe by node, not by (function, property)).
        if (walk.Proven.Contains(nodeId))
        {
            return;
        }

        // Cycle check: only fire when the same node appears twice on the current DFS path.
        if (!walk.OnPath.Add(nodeId))
        {
            // PathOrder mirrors the stack in visit order, so the message shows the whole loop,
            // ending with the node that closed it.
            string path = string.Join(" → ", walk.PathOrder) + " → " + nodeLabel;
            throw new SemanticException(
                $"Cannot UNWIND calculated property '{topPropertyUri}' — provenance cycle detected: {path}.");
        }

        walk.PathOrder.Add(nodeLabel);

        int? nodeEntityId = null;
        // Resolving the instance to an entity narrows strategy lookups to that entity. An unknown
        // instance leaves nodeEntityId null, and the lookups scan every entity.
        if (referencedInstanceUri != null && _world.UriToEntityIndex.TryGetValue(referencedInstanceUri, out int resolvedEntityId))
        {
            nodeEntityId = resolvedEntityId;
        }

        // The finally pops this node from both OnPath and PathOrder on every exit, including the
        // early leaf return below, so sibling branches see the correct path.
        try
        {
            if (!_world.Components.TryGetId(referencedPropertyUri, out int referencedComponentId))
            {
                throw new SemanticException(
                    $"Cannot UNWIND calculated property '{topPropertyUri}' — provenance chain references " +
                    $"unknown property '{referencedPropertyUri}'.");
            }

            var calculatedFunctionUris = DiscoverCalculatedFunctionUris(referencedComponentId, referencedPropertyUri, nodeEntityId);
            // A property with no calculated strategy is a terminal. It passes when a hasStrategy
            // relationship type exists for it or it has a compound binding; otherwise the chain
            // bottoms out at an unbacked property.
            if (calculatedFunctionUris.Count == 0)
            {
                string relTypeUri = "urn:atlas:vocab:hasStrategy:" + referencedPropertyUri;
                bool hasStrategyRelType = _world.HasRelType(relTypeUri);
                bool hasBinding = _world.TryGetCompoundPropertyBinding(referencedComponentId, out _);
                if (!hasStrategyRelType && !hasBinding)
                {
                    throw new SemanticException(
                        $"Cannot UNWIND calculated property '{topPropertyUri}' — provenance chain terminates at " +
                        $"non-bound, non-static property '{referencedPropertyUri}' with no configured strategy.");
                }

                walk.Proven.Add(nodeId);
                return;
            }

            foreach (var referencedFunctionUri in calculatedFunctionUris)
            {
                WalkFunctionProvenance(
                    topPropertyUri,
                    referencedPropertyUri,
                    referencedInstanceUri,
                    nodeEntityId,
                    referencedFunctionUri,
                    index,
                    walk);
            }

            // Marked proven only after every function below it succeeded. A throw anywhere below
            // leaves it unproven.
            walk.Proven.Add(nodeId);
        }
        finally
        {
            walk.OnPath.Remove(nodeId);
            walk.PathOrder.RemoveAt(walk.PathOrder.Count - 1);
        }
    }

    /// <summary>
    /// Returns parameter-to-source bindings from the first CalculatedStrategyNode whose function
    /// URI matches, searching in ascending entity id and then edge order. It returns null when
    /// there is no world, no relationship type, no needed component, or no matching strategy.
    /// </summary>
    private Dictionary<string, StrategyArgumentSource>? FindArgumentsForCalculatedProperty(string propertyUri, string functionUri, int? entityId = null)
    {
        if (_world == null)
        {
            return null;
        }

        string relTypeUri = "urn:atlas:vocab:hasStrategy:" + propertyUri;
        if (!_world.HasRelType(relTypeUri))
        {
            return null;
        }

        int hasStrategyRelTypeId = _world.GetRelTypeId(relTypeUri);
        if (!_world.Components.TryGetId("@strategy:functionUri", out int functionUriComponentId))
        {
            return null;
        }

        if (!_world.Components.TryGetId("@strategy:arguments", out int argumentsComponentId))
        {
            return null;
        }

        int firstEntityId = entityId ?? 0;
        int lastEntityId = entityId ?? _world.EntityCount - 1;
        for (int id = firstEntityId; id <= lastEntityId; id++)
        {
            foreach (var edge in _world.TemporalEdges.GetAll(id, hasStrategyRelTypeId))
            {
                var (strategyArchetype, strategyEntityId) = _world.GetEntity(edge.TargetId);
                if (strategyArchetype.Name != "urn:atlas:vocab:CalculatedStrategyNode")
                {
                    continue;
                }

                // The comparison is ordinal, and a missing or non-string function value never
                // matches.
                if (!string.Equals(strategyArchetype.GetColumnUntyped(functionUriComponentId)?.GetBoxed(strategyEntityId) as string, functionUri, StringComparison.Ordinal))
                {
                    continue;
                }

                // A strategy without an arguments list yields an empty map, not null. The walk
                // then reports every declared parameter as unsupplied.
                IReadOnlyList<StrategyArgument> arguments =
                    strategyArchetype.GetColumnUntyped(argumentsComponentId)?.GetBoxed(strategyEntityId)
                        as IReadOnlyList<StrategyArgument> ?? Array.Empty<StrategyArgument>();
                var map = new Dictionary<string, StrategyArgumentSource>(arguments.Count, StringComparer.Ordinal);
                foreach (var argument in arguments)
                {
                    // If a parameter name repeats, the later argument overwrites the earlier one.
                    map[argument.ParameterName] = argument.Source;
                }

                return map;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves <c>propName</c> on the variable bound to <c>varExpr</c>.
    /// Prefers the variable's archetype-aware <see cref="VariableBinding.PropertyNames"/>
    /// table (populated from MATCH labels) so alias-mapped display names
    /// resolve to the same component ID the property was registered under;
    /// falls back to <c>world.Components.GetId</c> for direct URIs.
    /// </summary>
    private bool TryResolvePropertyComponent(VariableScope scope, VariableExpression varExpr, string propName, out int componentId)
    {
        // The out value is zero whenever the method returns false.
        componentId = 0;

        // The binding is null for an undefined name. The table is null when the variable was bound
        // without labels or without a world, and then only the direct-URI path below applies.
        var binding = scope.TryGet(varExpr.Name);
        var table = binding?.PropertyNames;
        if (table != null && table.TryGetValue(propName, out var entry))
        {
            if (entry.IsAmbiguous)
            {
                // Surface the ambiguity at analysis time rather than letting the
                // planner silently pick one — <see cref="PropertyLookupEntry.IsAmbiguous"/>
                // is populated when two candidate URIs collide on the same visible
                // name within the binding's universe.
                string candidates = string.Join(", ", entry.AmbiguityCandidates!);
                throw new SemanticException(
                    $"Property '{propName}' on variable '{varExpr.Name}' is ambiguous — " +
                    $"matches: {candidates}. Rename one of the conflicting properties in the ontology or adjust the query label.");
            }
            // The table's component id is used as is, so an alias-mapped display name resolves to
            // the component it was registered under.
            componentId = entry.ComponentId;
            // Both resolution paths apply the same per-archetype type-pinning check before
            // succeeding.
            RequireUniformScalarType(binding, propName, componentId);
            return true;
        }

        // The fallback treats the written name as a component name, which lets full property URIs
        // resolve without a label table.
        if (!_world.Components.TryGetId(propName, out componentId))
        {
            return false;
        }
        RequireUniformScalarType(binding, propName, componentId);
        return true;
    }

    /// <summary>
    /// Expands each label to its archetype's subclass subtree and returns the distinct ids in
    /// first-seen order. Null means there are no labels or no world. A list left empty because no
    /// label matched is returned as empty and still counts as labeled.
    /// </summary>
    private IReadOnlyList<int>? BuildArchetypeIdsForLabels(IReadOnlyList<string> labels)
    {
        if (_world == null || labels.Count == 0)
        {
            return null;
        }

        var ids = new List<int>();
        foreach (var label in labels)
        {
            var archetype = _world.FindArchetypeByLabel(label);
            if (archetype == null)
            {
                // Unknown labels add nothing. The empty-versus-null outcome above decides which
                // candidates are considered later.
                continue;
            }

            foreach (var sub in _world.GetSubclassSubtree(archetype.Id))
            {
                // The dedupe is linear per insert; the list stays small because it only holds the
                // ids admitted by one pattern's labels.
                if (!ids.Contains(sub.Id))
                {
                    ids.Add(sub.Id);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Candidate archetypes for property type resolution: the clause's admitted archetypes when
    /// it has labels (so a label-less generic strategy node does not shadow the typed subclass),
    /// otherwise every archetype carrying the component.
    /// </summary>
    private List<Archetype> CandidateArchetypes(VariableBinding? binding, int componentId)
    {
        var candidates = new List<Archetype>();
        // A non-null list restricts candidates to the pattern's admitted archetypes, even when
        // that list is empty.
        var labeled = binding?.ArchetypeIds;
        if (labeled != null)
        {
            // Ordering by id keeps the candidate order, and therefore the wording of the pinning
            // error, stable from run to run.
            foreach (int id in labeled.OrderBy(i => i))
            {
                var a = _world.GetArchetypeById(id);
                if (Array.IndexOf(a.ComponentIds, componentId) >= 0)
                {
                    candidates.Add(a);
                }
            }
        }
        else
        {
            // An unlabeled variable considers every archetype that has the component.
            foreach (var a in _world.Archetypes.Values.OrderBy(a => a.Id))
            {
                if (Array.IndexOf(a.ComponentIds, componentId) >= 0)
                {
                    candidates.Add(a);
                }
            }
        }
        return candidates;
    }

    /// <summary>
    /// Scalar property in a type-ambiguous clause: candidates that pin it must pin it uniformly.
    /// </summary>
    private void RequireUniformScalarType(VariableBinding? binding, string propertyName, int componentId)
    {
        // The check applies only when the world has per-archetype type overrides and the property
        // is scalar. Compound properties are covered by RequireUniformLeafType instead.
        if (_world == null || !_world.HasArchetypeTypeOverrides || _world.IsCompoundPropertyUri(componentId))
        {
            return;
        }
        var pinned = new List<(Archetype Archetype, string TypeUri)>();
        foreach (var archetype in CandidateArchetypes(binding, componentId))
        {
            // Archetypes that do not pin a range for this property are left out and cannot cause a
            // conflict.
            var typeUri = _world.TryGetScalarPropertyRange(archetype, componentId);
            if (!string.IsNullOrEmpty(typeUri))
            {
                pinned.Add((archetype, typeUri!));
            }
        }
        ThrowIfPinnedDifferently(propertyName, pinned);
    }

    /// <summary>
    /// Rejects a property chain when any two candidates pin its leaf at different types.
    /// </summary>
    private void RequireUniformLeafType(VariableBinding? binding, List<PropertyAccessExpression> chain, int compoundComponentId)
    {
        // A chain of one segment has no field access, so there is no leaf to compare.
        if (_world == null || !_world.HasArchetypeTypeOverrides || chain.Count < 2)
        {
            return;
        }
        var pinned = new List<(Archetype Archetype, string TypeUri)>();
        foreach (var archetype in CandidateArchetypes(binding, compoundComponentId))
        {
            // Each candidate archetype may carry its own compound descriptor for the same
            // component, and that is where leaf types can diverge.
            var desc = _world.GetCompoundPropertyType(archetype, compoundComponentId);
            CompoundFieldDescriptor? leaf = null;
            for (int i = 1; i < chain.Count && desc != null; i++)
            {
                // An archetype whose descriptor lacks the path is skipped here. Missing fields are
                // reported by ValidateNestedPropertyAccess.
                if (!desc.FieldIndex.TryGetValue(chain[i].PropertyName, out int fi))
                {
                    leaf = null;
                    break;
                }
                leaf = desc.Fields[fi];
                desc = leaf.NestedCompound;
            }
            if (leaf == null)
            {
                continue;
            }
            // Pin identity includes the shape: a nested compound leaf pins the types of
            // all its leaves; a scalar leaf pins its own type URI.
            string sig;
            var nested = leaf.NestedCompound;
            if (nested != null)
            {
                // Example: a nested leaf with fields amount and currency gives a signature such as
                // "amount=T1;currency=T2", so two compounds differing in any single leaf type
                // count as different pins.
                sig = string.Join(";", nested.EnumerateLeaves()
                    .Select(l => string.Join(".", l.Path) + "=" + l.Leaf.TypeUri));
            }
            else
            {
                sig = leaf.TypeUri;
            }
            if (!string.IsNullOrEmpty(sig))
            {
                pinned.Add((archetype, sig));
            }
        }
        // The reported property name is the dotted chain without its variable, for example
        // "rates.history".
        ThrowIfPinnedDifferently(string.Join(".", chain.Select(c => c.PropertyName)), pinned);
    }

    private static void ThrowIfPinnedDifferently(
        string propertyName, List<(Archetype Archetype, string TypeUri)> types)
    {
        // Fewer than two distinct pins pass. For example, [(Bond, decimal), (Equity, decimal)] has
        // one distinct value and returns, while adding (Fund, integer) makes two and throws,
        // listing all three candidates.
        if (types.Select(t => t.TypeUri).Distinct(StringComparer.Ordinal).Count() < 2)
        {
            return;
        }
        string detail = string.Join(", ", types.Select(t => $"{ShortName(t.Archetype.Name)} pins {ShortName(t.TypeUri)}"));
        throw new SemanticException(
            $"Property '{propertyName}' is pinned differently across the types this pattern matches: {detail}. " +
            "Add a label that selects one type.");
    }

    internal static string ShortName(string uri)
    {
        // Keeps the text after the last '#', '/' or ':'. For "ex:Rate" that gives "Rate". A URI
        // with no separator, or one ending in a separator such as "ex:", is returned whole.
        int i = uri.LastIndexOfAny(new[] { '#', '/', ':' });
        return i < 0 || i >= uri.Length - 1 ? uri : uri.Substring(i + 1);
    }

    /// <summary>
    /// Merged name table across multiple labels for untyped variables
    /// (matching any label in the tuple). Multi-label dispatch unions
    /// every label's universe into one table.
    /// </summary>
    private IReadOnlyDictionary<string, PropertyLookupEntry>? BuildPropertyTableForLabels(IReadOnlyList<string> labels)
    {
        if (_world == null || labels.Count == 0)
        {
            return null;
        }

        // A single label returns the world's own table for that label directly, without merging.
        if (labels.Count == 1)
        {
            return _world.GetPropertyNameTable(labels[0]);
        }

        // Multi-label merge: concatenate visible-name → URI tables.
        // On a collision between two different URIs, mark BOTH entries as
        // Ambiguous — TryResolvePropertyComponent rejects any query
        // that actually references the shared name, rather than letting it
        // silently pick one. We merge the ambiguity candidate
        // lists so diagnostics can name every colliding URI, not just
        // the first two.
        var merged = new Dictionary<string, PropertyLookupEntry>(StringComparer.Ordinal);
        foreach (var label in labels)
        {
            var perLabel = _world.GetPropertyNameTable(label);
            if (perLabel == null)
            {
                continue;
            }
            // Names are merged label by label. The first occurrence wins, and only a later
            // occurrence with a different URI changes the entry.
            foreach (var (name, entry) in perLabel)
            {
                if (!merged.TryGetValue(name, out var existing))
                {
                    merged[name] = entry;
                    continue;
                }
                // The same name mapping to the same URI under several labels is not a conflict.
                if (existing.PropertyUri == entry.PropertyUri)
                {
                    continue;
                }

                // Candidates are accumulated without duplicates. If A maps "rate" to u1, B to u2
                // and C to u2, the entry holds [u1, u2] after B and stays [u1, u2] after C.
                var candidates = new List<string>();
                if (existing.AmbiguityCandidates != null)
                {
                    candidates.AddRange(existing.AmbiguityCandidates);
                }
                else
                {
                    candidates.Add(existing.PropertyUri);
                }

                if (entry.AmbiguityCandidates != null)
                {
                    foreach (var c in entry.AmbiguityCandidates)
                    {
                        if (!candidates.Contains(c))
                        {
                            candidates.Add(c);
                        }
                    }
                }
                else if (!candidates.Contains(entry.PropertyUri))
                {
                    candidates.Add(entry.PropertyUri);
                }

                // The replacement keeps the first-seen URI and component id and attaches the
                // combined candidate list that TryResolvePropertyComponent reports.
                merged[name] = new PropertyLookupEntry(
                    existing.PropertyUri,
                    existing.ComponentId,
                    candidates);
            }
        }

        // A merge that found nothing returns null, so lookups fall back to direct component names.
        return merged.Count > 0 ? merged : null;
    }

    /// <summary>
    /// Analyzes a UNION query by analyzing each branch.
    /// </summary>
    private AnalyzedQuery AnalyzeUnionQuery(UnionQuery union)
    {
        // An empty branch list is rejected before any analysis.
        if (union.Branches.Count == 0)
        {
            throw new SemanticException("UNION query must have at least one branch");
        }

        // Analyze each branch
        var analyzedBranches = union.Branches
            .Select(AnalyzeSingleQuery)
            .ToList();

        // Validate all branches have same return column count
        var returnColumnCounts = analyzedBranches.Select(r => r.ReturnColumns.Count).Distinct().ToList();
        // Only column counts are compared. Branches returning (a, b) and (x, y) pass, while (a)
        // against (a, b) is rejected and reports the counts 1, 2.
        if (returnColumnCounts.Count > 1)
        {
            throw new SemanticException(
                "All UNION branches must return the same number of columns. " +
                "Got: " + string.Join(", ", returnColumnCounts));
        }

        // Return with combined scope from first branch
        // (All branches must have compatible columns, verified above)
        var rebuiltUnion = union with
        {
            Branches = analyzedBranches.Select(r => (CypherQuery)r.Query).ToList()
        };

        // Variable info and column names come from the first branch only. Names bound only in
        // later branches are not reported.
        return new AnalyzedQuery(
            rebuiltUnion,
            analyzedBranches[0].Variables,
            analyzedBranches[0].ReturnColumns);
    }

    private void AnalyzeMatch(MatchClause match, VariableScope scope)
    {
        foreach (var pattern in match.Patterns)
        {
            AnalyzePatternPath(pattern, scope);
        }
    }

    private void AnalyzePatternPath(PatternPath path, VariableScope scope)
    {
        // Shortest-path patterns must have the form node–relationship–node, so exactly three
        // elements.
        if (path.Algorithm != PathAlgorithm.None)
        {
            if (path.Elements.Count != 3)
            {
                throw new SemanticException(
                    "shortestPath/allShortestPaths requires exactly one relationship pattern: (node)-[*]->(node)");
            }

            // A plain [r] has neither bound set and is rejected. [*], [*..5] and [*1..5] pass this
            // check.
            if (path.Elements[1] is not RelationshipPattern shortestPathRel ||
                (shortestPathRel.MinHops == null && shortestPathRel.MaxHops == null))
            {
                throw new SemanticException("shortestPath/allShortestPaths requires a variable-length relationship [*]");
            }

            // *0.. and *1.. are allowed; *2.. and above fail.
            if (shortestPathRel.MinHops is { } shortestPathMin && shortestPathMin > 1)
            {
                // Bounded BFS only — there is no T-layer implementation that
                // respects a minimum length floor, so fail at analysis time
                // rather than silently returning a sub-floor path.
                throw new SemanticException(
                    $"shortestPath/allShortestPaths does not support a minimum hop count above 1 (got *{shortestPathMin}..); use a plain variable-length MATCH if you need a length floor.");
            }
        }

        foreach (var element in path.Elements)
        {
            switch (element)
            {
                case NodePattern node:
                    // Anonymous nodes bind nothing, but their labels are not checked here.
                    if (node.Variable != null)
                    {
                        scope.Define(
                            node.Variable,
                            VariableKind.Node,
                            "MATCH",
                            BuildPropertyTableForLabels(node.Labels),
                            BuildArchetypeIdsForLabels(node.Labels));
                    }
                    break;

                case RelationshipPattern rel:
                    // Bounds are checked for every relationship, named or anonymous.
                    ValidateVariableLengthBounds(rel);
                    if (rel.Variable != null)
                    {
                        // Any bound makes the variable a list. [r*1..3] gives RelationshipList,
                        // while [r] gives Relationship.
                        var kind = (rel.MinHops != null || rel.MaxHops != null)
                            ? VariableKind.RelationshipList
                            : VariableKind.Relationship;
                        // Relationship types play the role of labels here, so property tables and
                        // archetype ids come from the type names.
                        scope.Define(
                            rel.Variable,
                            kind,
                            "MATCH",
                            BuildPropertyTableForLabels(rel.Types),
                            BuildArchetypeIdsForLabels(rel.Types));
                    }
                    break;
            }
        }

        if (path.Variable != null)
        {
            // Path variables carry no property table or archetype ids.
            scope.Define(path.Variable, VariableKind.Path, "MATCH");
        }
    }

    /// <summary>
    /// Rejects variable-length bounds the engine cannot execute, at plan time.
    /// Bounds past the 100-hop cap are a hard error.
    /// </summary>
    private static void ValidateVariableLengthBounds(RelationshipPattern rel)
    {
        // Example: [*..150] and [*101..] are rejected, while [*5..100] passes.
        const int maximumSupportedVariableLengthHops = 100;
        if (rel.MaxHops is int upper && upper > maximumSupportedVariableLengthHops)
        {
            throw new SemanticException(
                $"Variable-length upper bound {upper} exceeds the engine maximum of {maximumSupportedVariableLengthHops} hops.");
        }
        // A lower bound past the cap can never match: no walk is allowed to reach it.
        if (rel.MinHops is int lower && lower > maximumSupportedVariableLengthHops)
        {
            throw new SemanticException(
                $"Variable-length lower bound {lower} exceeds the engine maximum of {maximumSupportedVariableLengthHops} hops — no path can satisfy it.");
        }
    }

    /// <summary>
    /// Checks the WITH items against the incoming scope, then builds a new scope holding only the
    /// projected names, and finally checks the WITH's WHERE against that new scope.
    /// </summary>
    private VariableScope AnalyzeWith(WithClause with, VariableScope scope)
    {
        // Validate aggregation semantics
        ValidateAggregation(with.Items, scope, "WITH");

        // Analyze expressions
        foreach (var item in with.Items)
        {
            AnalyzeExpression(item.Expression, scope);
        }

        // Create new scope after WITH
        var newScope = new VariableScope();
        foreach (var item in with.Items)
        {
            // The name is the alias, or the derived text for unaliased items, so "WITH n.price"
            // binds the name "n.price".
            var name = GetProjectedName(item);

            // Plain variable projection keeps the kind of the projected
            // variable. Any other expression (aggregate, function call,
            // property access, literal) becomes a Projection.
            if (item.Expression is VariableExpression varExpr)
            {
                var originalVar = scope.TryGet(varExpr.Name);
                if (originalVar != null)
                {
                    // originalVar.PropertyNames / ArchetypeIds are shared
                    // by reference, so the renamed slot keeps property
                    // access resolution valid after the WITH boundary.
                    newScope.Define(
                        name,
                        originalVar.Kind,
                        "WITH",
                        originalVar.PropertyNames,
                        originalVar.ArchetypeIds);
                }
                else
                {
                    newScope.Define(name, VariableKind.Projection, "WITH");
                }
            }
            else
            {
                newScope.Define(name, VariableKind.Projection, "WITH");
            }
        }

        // HAVING filter
        if (with.Where != null)
        {
            // The filter can only use projected names. WITH n.x AS x WHERE x > 1 passes, while
            // WHERE n.y > 1 fails because n is gone.
            AnalyzeExpression(with.Where.Predicate, newScope);
        }

        return newScope;
    }

    private List<string> AnalyzeReturn(ReturnClause ret, VariableScope scope)
    {
        // Validate aggregation semantics
        ValidateAggregation(ret.Items, scope, "RETURN");

        // Analyze expressions
        var columns = new List<string>();
        foreach (var item in ret.Items)
        {
            // Each item is checked before its alias is defined, so an item cannot reference its
            // own alias.
            AnalyzeExpression(item.Expression, scope);

            var columnName = GetReturnColumnName(item);
            // The column name is the alias or the derived text, for example "count(*)" or "n.a".
            columns.Add(columnName);

            if (item.Alias != null)
            {
                // Defined inside the loop, so later items and a following ORDER BY can use the
                // alias: RETURN n.a AS a, a + 1 passes.
                scope.Define(item.Alias, VariableKind.Projection, "RETURN");
            }
        }

        return columns;
    }

    private void AnalyzeOrderBy(OrderByClause orderBy, VariableScope scope)
    {
        foreach (var item in orderBy.Items)
        {
            // ORDER BY sees the current scope, which includes any RETURN aliases defined earlier
            // in the same query.
            AnalyzeExpression(item.Expression, scope);
        }
    }

    /// <summary>
    /// True if <paramref name="expr"/> refers to a relationship-list variable
    /// (bound by a variable-length pattern). Such a variable carries the list of
    /// traversed edges, so it can only be read through <c>[x IN list | x.{prop}]</c>
    /// or filtered with <c>all(x IN list WHERE …)</c> — never as a single carrier.
    /// </summary>
    private static bool IsRelationshipList(CypherExpression expr, VariableScope scope, out string name)
    {
        // Only a bare variable whose binding has the RelationshipList kind matches; a property or
        // function over it does not.
        if (expr is VariableExpression v
            && scope.TryGet(v.Name)?.Kind == VariableKind.RelationshipList)
        {
            name = v.Name;
            return true;
        }
        name = string.Empty;
        return false;
    }

    /// <summary>
    /// Walks an expression tree recursively, checking that every referenced variable is bound and
    /// applying property-chain, relationship-list and valueAt rules. Expression kinds not listed,
    /// such as CountStarExpression, pass without checks.
    /// </summary>
    private void AnalyzeExpression(CypherExpression expr, VariableScope scope)
    {
        switch (expr)
        {
            case VariableExpression varExpr:
                // Lookup failures throw on the first undefined name met in depth-first,
                // left-to-right order.
                if (!scope.IsDefined(varExpr.Name))
                {
                    throw new SemanticException($"Variable \"{varExpr.Name}\" is not defined");
                }
                break;

            case PropertyAccessExpression propExpr:
                // The object is checked first, so an undefined root is reported before any list or
                // nested-field error.
                AnalyzeExpression(propExpr.Object, scope);
                // A relationship list has no single carrier to project a property off
                // — each traversed edge carries its own properties, so this is a
                // closed error rather than a per-edge broadcast.
                if (IsRelationshipList(propExpr.Object, scope, out string relListProp))
                {
                    throw new SemanticException(
                        $"'{relListProp}' is a list of relationships on a variable-length pattern. " +
                        $"Read a property per edge with [x IN {relListProp} | x.prop], " +
                        $"or filter with all(x IN {relListProp} WHERE x.prop > 1.0).");
                }
                // Runs for every property access, including each inner link of a chain, since the
                // object above is analyzed recursively.
                ValidateNestedPropertyAccess(propExpr, scope);
                break;

            case ComparisonExpression compExpr:
                AnalyzeExpression(compExpr.Left, scope);
                AnalyzeExpression(compExpr.Right, scope);
                break;

            case AndExpression andExpr:
                AnalyzeExpression(andExpr.Left, scope);
                AnalyzeExpression(andExpr.Right, scope);
                break;

            case OrExpression orExpr:
                AnalyzeExpression(orExpr.Left, scope);
                AnalyzeExpression(orExpr.Right, scope);
                break;

            case NotExpression notExpr:
                AnalyzeExpression(notExpr.Operand, scope);
                break;

            case IsNullExpression isNull:
                AnalyzeExpression(isNull.Operand, scope);
                break;

            case IsNotNullExpression isNotNull:
                AnalyzeExpression(isNotNull.Operand, scope);
                break;

            case StartsWithExpression startsWith:
                AnalyzeExpression(startsWith.Value, scope);
                AnalyzeExpression(startsWith.Pattern, scope);
                break;

            case EndsWithExpression endsWith:
                AnalyzeExpression(endsWith.Value, scope);
                AnalyzeExpression(endsWith.Pattern, scope);
                break;

            case ContainsExpression contains:
                AnalyzeExpression(contains.Value, scope);
                AnalyzeExpression(contains.Pattern, scope);
                break;

            case InExpression inExpr:
                AnalyzeExpression(inExpr.Value, scope);
                AnalyzeExpression(inExpr.List, scope);
                break;

            case ArithmeticExpression arith:
                AnalyzeExpression(arith.Left, scope);
                AnalyzeExpression(arith.Right, scope);
                break;

            case UnaryMinusExpression unaryMinus:
                AnalyzeExpression(unaryMinus.Operand, scope);
                break;

            case FunctionCallExpression func:
                foreach (var arg in func.Arguments)
                {
                    AnalyzeExpression(arg, scope);
                }
                // type()/id()/startNode()/endNode() take a relationship or
                // node — never a list of them. Catch the variable-length
                // shape at plan time so the failure mode is a clear closed
                // error rather than a downstream evaluator type-mismatch.
                if ((func.FunctionName.ToLowerInvariant() is "type" or "id"
                        or "startnode" or "endnode")
                    && func.Arguments.Count == 1
                    && IsRelationshipList(func.Arguments[0], scope, out string listName))
                {
                    throw new SemanticException(
                        $"'{listName}' is a list of relationships on a variable-length pattern, " +
                        $"so {func.FunctionName}({listName}) has no single edge to read. " +
                        $"Use [x IN {listName} | {func.FunctionName}(x)].");
                }
                break;

            case ListExpression list:
                foreach (var element in list.Elements)
                {
                    AnalyzeExpression(element, scope);
                }
                break;

            case CaseExpression caseExpr:
                // A simple CASE has a subject; a searched CASE has only conditions.
                if (caseExpr.Subject != null)
                {
                    AnalyzeExpression(caseExpr.Subject, scope);
                }
                foreach (var (condition, result) in caseExpr.Alternatives)
                {
                    AnalyzeExpression(condition, scope);
                    AnalyzeExpression(result, scope);
                }
                if (caseExpr.Else != null)
                {
                    AnalyzeExpression(caseExpr.Else, scope);
                }
                break;

            case RegexExpression regex:
                AnalyzeExpression(regex.Value, scope);
                AnalyzeExpression(regex.Pattern, scope);
                break;

            case ListComprehensionExpression comprehension:
                // The list is checked against the outer scope, before the element variable exists.
                AnalyzeExpression(comprehension.List, scope);

                // Element variable is bound inside the comprehension
                // (predicate + projection contexts). Uses a child scope
                // so the binding doesn't leak.
                var compScope = scope.CreateChild();
                compScope.Define(comprehension.Variable, VariableKind.Projection, "list comprehension");
                if (comprehension.Predicate != null)
                {
                    AnalyzeExpression(comprehension.Predicate, compScope);
                }
                if (comprehension.Projection != null)
                {
                    AnalyzeExpression(comprehension.Projection, compScope);
                }
                break;

            case ListPredicateExpression predicate:
                AnalyzeExpression(predicate.List, scope);

                // As with comprehensions, the element variable lives only in a child scope that is
                // dropped afterwards.
                var predScope = scope.CreateChild();
                predScope.Define(predicate.Variable, VariableKind.Projection, "list predicate");
                AnalyzeExpression(predicate.Predicate, predScope);
                break;

            case ValueAtExpression vae:
                // The entity, property and binding checks run before the timestamp expression is
                // analyzed.
                ValidateValueAt(vae, scope);
                AnalyzeExpression(vae.TimestampExpression, scope);
                break;

            case LabelPredicateExpression lbl:
                // Only the operand is checked; label names are not validated against the world.
                AnalyzeExpression(lbl.Operand, scope);
                break;

            case LiteralExpression:
            case ParameterExpression:
                // No validation needed
                break;
        }
    }

    /// <summary>
    /// Refuses a <c>valueAt</c> whose target can't carry history: the property
    /// must be a bound compound property that is not static-stored.
    /// </summary>
    private void ValidateValueAt(ValueAtExpression vae, VariableScope scope)
    {
        // This check runs even without a world, so an undefined entity variable is always caught.
        if (!scope.IsDefined(vae.EntityVariable))
        {
            throw new SemanticException(
                $"valueAt references undefined variable '{vae.EntityVariable}'.");
        }

        if (_world == null)
        {
            return;
        }

        // A synthetic variable expression lets the shared resolver apply label tables, ambiguity
        // errors and type pinning.
        if (!TryResolvePropertyComponent(scope, new VariableExpression(vae.EntityVariable),
            vae.PropertyName, out int componentId))
        {
            throw new SemanticException(
                $"valueAt references unknown property '{vae.PropertyName}' on '{vae.EntityVariable}'.");
        }

        // Only bound compound properties qualify; a scalar or unbound compound is rejected.
        if (!_world.TryGetCompoundPropertyBinding(componentId, out var binding) || binding == null)
        {
            throw new SemanticException(
                $"valueAt requires a bound-compound property. " +
                $"'{vae.PropertyName}' is not a compound property.");
        }
        if (binding.IsStaticStored)
        {
            throw new SemanticException(
                $"valueAt requires a bound or calculated compound property. " +
                $"'{vae.PropertyName}' is static-stored — it has no temporal history.");
        }
    }

    /// <summary>
    /// Requires every imported name to exist outside the subquery and analyzes the subquery against
    /// a scope holding only those imports. It then defines the export aliases in the outer scope
    /// and returns the call with its analyzed inner query.
    /// </summary>
    private CallSubqueryClause AnalyzeCallSubquery(CallSubqueryClause call, VariableScope scope)
    {
        // Validate every imported variable is in the outer scope.
        foreach (string importedName in call.ImportedVariables)
        {
            // All imports are validated before the inner scope is built, so an error names the
            // first undefined import.
            if (!scope.IsDefined(importedName))
            {
                throw new SemanticException(
                    $"CALL {{ ... }} imports undefined variable '{importedName}'.");
            }
        }

        // The inner query sees a fresh scope holding only the imported variables.
        var inner = new VariableScope();
        foreach (string importedName in call.ImportedVariables)
        {
            var outerBinding = scope.TryGet(importedName);
            // Imported bindings keep their kind, property table and archetype ids, so property
            // resolution inside the subquery matches the outer query.
            inner.Define(
                importedName,
                outerBinding?.Kind ?? VariableKind.Projection,
                "CALL import",
                outerBinding?.PropertyNames,
                outerBinding?.ArchetypeIds);
        }

        // WITH clauses inside the subquery reassign only the inner scope. The outer scope changes
        // only through the exports below.
        var analyzedInner = AnalyzeSingleQueryWithScope(call.InnerQuery, inner);

        // Export aliases become Projection-kind bindings in the outer scope.
        foreach (string alias in call.ExportAliases)
        {
            // Aliases are defined without comparing them to the inner RETURN columns.
            scope.Define(alias, VariableKind.Projection, "CALL export");
        }

        // Replaces only the inner query; imports and exports are carried over from the original
        // clause.
        return call with { InnerQuery = (CypherQuery)analyzedInner.Query };
    }

    /// <summary>
    /// Variant of <see cref="AnalyzeSingleQuery"/> that seeds the scope with
    /// caller-provided bindings instead of starting from an empty scope.
    /// Carries the inner query's RETURN columns back to the caller.
    /// </summary>
    private AnalyzedQuery AnalyzeSingleQueryWithScope(CypherQuery query, VariableScope scope)
    {
        // Clause handling matches AnalyzeSingleQuery case for case, so a new clause kind must be
        // added to both loops.
        List<string> returnColumns = [];
        var analyzedClauses = new List<CypherClause>(query.Clauses.Count);

        foreach (var clause in query.Clauses)
        {
            CypherClause annotatedClause = clause;
            switch (clause)
            {
                case MatchClause match:
                    AnalyzeMatch(match, scope);
                    break;

                case UnwindClause unwind:
                    AnalyzeExpression(unwind.List, scope);
                    scope.Define(unwind.Variable, VariableKind.Projection, "UNWIND");
                    // The same annotation runs inside subqueries and resolves against the imported
                    // bindings as well.
                    annotatedClause = AnnotateRangeUnwind(unwind, scope);
                    break;

                case CallSubqueryClause nested:
                    annotatedClause = AnalyzeCallSubquery(nested, scope);
                    break;

                case WhereClause where:
                    AnalyzeExpression(where.Predicate, scope);
                    break;

                case WithClause with:
                    scope = AnalyzeWith(with, scope);
                    break;

                case ReturnClause ret:
                    returnColumns = AnalyzeReturn(ret, scope);
                    break;

                case OrderByClause orderBy:
                    AnalyzeOrderBy(orderBy, scope);
                    break;

                case SkipClause skip:
                    AnalyzeExpression(skip.Count, scope);
                    break;

                case LimitClause limit:
                    AnalyzeExpression(limit.Count, scope);
                    break;
            }
            analyzedClauses.Add(annotatedClause);
        }

        var analyzedQuery = new CypherQuery(analyzedClauses);
        // The reported variables are those of the inner scope after its last clause, imports
        // included.
        return new AnalyzedQuery(analyzedQuery, scope.All, returnColumns);
    }

    /// <summary>
    /// Walks a chained PropertyAccessExpression (n.p.subfield, possibly any
    /// depth) and resolves each intermediate property's compound type.
    /// Throws an actionable SemanticException when:
    ///   - An intermediate property has no bound compound type but is being
    ///     subsequently field-accessed (the user did e.g. n.Amount.Magnitude
    ///     where n.Amount is scalar).
    ///   - A named compound type has no field with the requested name.
    /// </summary>
    private void ValidateNestedPropertyAccess(PropertyAccessExpression propExpr, VariableScope scope)
    {
        // Checks a property-access chain such as n.amount.magnitude. It resolves the first segment
        // through the variable's bindings, applies the leaf type-pinning check, and then descends
        // through compound descriptors one segment at a time, rejecting field access on scalars
        // and unknown field names.
        if (_world == null)
        {
            return;
        }

        // Same outer-to-inner collection and reversal as in AnnotateRangeUnwind, so chain[0] is
        // the property read directly off the root variable.
        var chain = new List<PropertyAccessExpression>();
        CypherExpression cur = propExpr;
        while (cur is PropertyAccessExpression pa)
        {
            chain.Add(pa);
            cur = pa.Object;
        }
        chain.Reverse();

        if (cur is not VariableExpression root)
        {
            return;
        }

        string firstPropName = chain[0].PropertyName;
        // A first segment that cannot be resolved passes silently, so unknown property names do
        // not fail here.
        if (!TryResolvePropertyComponent(scope, root, firstPropName, out int currentComponentId))
        {
            return;
        }

        CompoundTypeDescriptor? currentDescriptor = _world.GetCompoundPropertyType(currentComponentId);
        // Runs before the descent, so conflicting per-archetype leaf types are reported even when
        // the default descriptor would accept the path.
        RequireUniformLeafType(scope.TryGet(root.Name), chain, currentComponentId);

        // A property bound through a composite entity has no compound type of its
        // own; use the binding's descriptor so field access can descend into it.
        if (currentDescriptor == null
            && _world.TryGetCompositeEntityBinding(currentComponentId, out var compositeBinding)
            && compositeBinding != null)
        {
            currentDescriptor = compositeBinding.Descriptor;
        }

        for (int i = 1; i < chain.Count; i++)
        {
            var field = chain[i];

            // For n.amount.magnitude where amount resolves to a scalar, the descriptor is null and
            // the access is rejected.
            if (currentDescriptor == null)
            {
                throw new SemanticException(
                    $"Cannot access field '{field.PropertyName}' on scalar-typed expression.");
            }

            if (!currentDescriptor.FieldIndex.TryGetValue(field.PropertyName, out int fieldIdx))
            {
                throw new SemanticException(
                    $"Compound type '{currentDescriptor.Uri}' has no field named '{field.PropertyName}'.");
            }

            // A scalar field yields a null descriptor, so any further segment after it fails on
            // the next iteration.
            currentDescriptor = currentDescriptor.Fields[fieldIdx].NestedCompound;
        }
    }

    private void ValidateAggregation(
        IReadOnlyList<ReturnItem> items,
        VariableScope scope,
        string clauseName)
    {
    }

    /// <summary>
    /// Aggregates are the listed function names, matched case-insensitively, plus count(*).
    /// </summary>
    private bool IsAggregateExpression(CypherExpression expr)
    {
        return expr switch
        {
            FunctionCallExpression func => AggregationFunctions.Contains(func.FunctionName),
            CountStarExpression => true,
            _ => false
        };
    }

    private string GetProjectedName(ReturnItem item)
    {
        // Matches GetReturnColumnName, so a WITH binding and a RETURN column derived from the same
        // item get the same name.
        return item.Alias ?? DeriveExpressionName(item.Expression);
    }

    private string GetReturnColumnName(ReturnItem item)
    {
        return item.Alias ?? DeriveExpressionName(item.Expression);
    }

    private string DeriveExpressionName(CypherExpression expr)
    {
        // Derived names rebuild dotted paths and function calls from the expression: n.a.b gives
        // "n.a.b", and sum(DISTINCT n.x) gives "sum(DISTINCT n.x)". Other expressions fall back to
        // ToString.
        return expr switch
        {
            VariableExpression var => var.Name,
            PropertyAccessExpression prop => DeriveExpressionName(prop.Object) + "." + prop.PropertyName,
            FunctionCallExpression func => FormatFunctionName(func),
            CountStarExpression => "count(*)",
            _ => expr.ToString() ?? "expr"
        };
    }

    private string FormatFunctionName(FunctionCallExpression func)
    {
        // Arguments are named recursively, so nested calls render as, for example,
        // "max(size(n.tags))".
        var args = string.Join(", ", func.Arguments.Select(DeriveExpressionName));
        var distinct = func.Distinct ? "DISTINCT " : "";
        return $"{func.FunctionName}({distinct}{args})";
    }

    /// <summary>
    /// Set of Cypher aggregation function names.
    /// </summary>
    private static readonly HashSet<string> AggregationFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "count", "sum", "avg", "min", "max", "collect",
        "stDev", "stDevP", "percentileDisc", "percentileCont"
    };

    /// <summary>
    /// Mutable state shared by one provenance walk. It holds the active DFS path as a set for cycle
    /// checks, the same path as ordered labels for messages, and the set of nodes already
    /// validated.
    /// </summary>
    private sealed class ProvenanceWalkState
    {
        /// <summary>
        /// Holds exactly the nodes on the current recursion path; WalkPropertyChain adds a node on
        /// entry and removes it in its finally block.
        /// </summary>
        public HashSet<(string InstanceUri, string PropertyUri)> OnPath { get; } = new();
        /// <summary>
        /// Kept in step with OnPath, pushed and popped together, so its last element is always the
        /// current node's label.
        /// </summary>
        public List<string> PathOrder { get; } = new();
        /// <summary>
        /// Only grows during a walk. A node is added once it and everything below it have
        /// validated.
        /// </summary>
        public HashSet<(string InstanceUri, string PropertyUri)> Proven { get; } = new();
    }
}
