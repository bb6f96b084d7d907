/*
 * Turns an analyzed Cypher query into a tree of physical operators that execution pulls rows
 * through, and returns it with the PlanContext that maps each variable name to a row slot. Clauses
 * are planned left to right: each planning method takes the operator built so far as input, wraps
 * it in a new operator, and assigns slots in the shared context so expressions compiled later can
 * find their variables. MATCH and RETURN may absorb the WHERE, ORDER BY, SKIP and LIMIT clauses
 * that follow them by advancing the clause index they receive by reference. UNION branches and
 * CALL subqueries each get a new planner, and so their own slot numbering; a CALL body is planned
 * once up front to size its rows and again for each outer row at run time.
 */
using Selravo.Atlas.QueryEngine.Analysis;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Execution.Operators;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Model;
using ExecutionContext = Selravo.Atlas.QueryEngine.Execution.ExecutionContext;

namespace Selravo.Atlas.QueryEngine.Planning;

/// <summary>
/// One instance plans one query body, because planning changes the slot table in its context;
/// nested bodies (UNION branches, CALL subqueries, slot probes) always create their own planner.
/// </summary>
public class QueryPlanner
{
    /// <summary>
    /// Aggregate names, matched case-insensitively, so "COUNT(x)" and "count(x)" both take the
    /// aggregation path. BuildAggregator has a case for each of these names; a name added here
    /// without one there throws NotSupportedException while planning.
    /// </summary>
    private static readonly HashSet<string> AggregationFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "count", "sum", "avg", "min", "max", "collect"
    };

    /// <summary>
    /// Slot table shared by every planning step. Expressions are compiled against a copy taken when
    /// they are compiled (GetVariableSlotsCopy), so slots assigned or forced later do not change an
    /// expression already compiled.
    /// </summary>
    private readonly PlanContext _ctx;
    private readonly ExpressionCompiler _exprCompiler;
    /// <summary>
    /// Parameter values, read here only to turn a parameter SKIP or LIMIT into a number, and handed
    /// on to each nested planner. When null, any parameter SKIP or LIMIT throws
    /// NotSupportedException.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object>? _parameters;

    public QueryPlanner(World world, IReadOnlyDictionary<string, object>? parameters = null)
    {
        _ctx = new PlanContext(world);
        _exprCompiler = new ExpressionCompiler(world);
        _parameters = parameters;
    }

    /// <summary>
    /// Entry point. Callers get the root operator and the context whose slot table and slot count
    /// describe the rows that root produces. Any query shape other than a single query or a union
    /// throws.
    /// </summary>
    public (PhysicalOperator Plan, PlanContext Context) Plan(AnalyzedQuery query)
    {
        return query.Query switch
        {
            CypherQuery q => PlanSingleQuery(q),
            UnionQuery u => PlanUnionQuery(u),
            _ => throw new NotSupportedException(
                $"Unexpected query type: {query.Query.GetType().Name}")
        };
    }

    /// <summary>
    /// The clause index is passed by reference into PlanMatch and PlanReturnWithTrailing, which
    /// move it forward past the clauses they absorb. A clause type matched by no branch below
    /// leaves the plan unchanged.
    /// </summary>
    private (PhysicalOperator, PlanContext) PlanSingleQuery(CypherQuery query)
    {
        PhysicalOperator? currentOp = null;

        var clauses = query.Clauses;
        for (var i = 0; i < clauses.Count; i++)
        {
            var clause = clauses[i];

            // A RETURN, WITH or CALL with no input, such as "RETURN 1", needs one empty row to evaluate
            // against. Without it the query would produce no rows at all.
            if (currentOp == null && clause is (ReturnClause or WithClause or CallSubqueryClause))
                currentOp = new SingleRowSourceOperator();

            // The order of these checks does not matter, as each clause matches exactly one
            // pattern type.
            if (clause is MatchClause m)
                currentOp = PlanMatch(m, currentOp, clauses, ref i);
            else if (clause is UnwindClause u)
                currentOp = PlanUnwind(u, currentOp);
            else if (clause is CallSubqueryClause cs)
                currentOp = PlanCallSubquery(cs, currentOp);
            else if (clause is WhereClause w)
                currentOp = PlanWhere(w, currentOp);
            else if (clause is ReturnClause r)
                currentOp = PlanReturnWithTrailing(r, currentOp, clauses, ref i);
            else if (clause is WithClause with)
                currentOp = PlanWith(with, currentOp);
            else if (clause is OrderByClause o)
                currentOp = PlanOrderBy(o, currentOp);
            else if (clause is SkipClause s)
                currentOp = PlanSkip(s, currentOp);
            else if (clause is LimitClause l)
                currentOp = PlanLimit(l, currentOp);
        }

        // This planner's own context is returned; its SlotCount is the row width the plan writes.
        return (currentOp!, _ctx);
    }

    /// <summary>
    /// Plans a correlated CALL { ... }. Imported names are resolved to outer slots now, export
    /// aliases get new outer slots, and the inner plan is rebuilt for each outer row by InnerMaker.
    /// Example: importing a (outer slot 3) and b (outer slot 0) gives importOuterSlots [3, 0], so
    /// each seed row gets seed[0] = outer[3] and seed[1] = outer[0].
    /// </summary>
    private PhysicalOperator PlanCallSubquery(CallSubqueryClause call, PhysicalOperator outer)
    {
        var importedVars = call.ImportedVariables;
        var importOuterSlots = new int[importedVars.Count];
        for (var i = 0; i < importedVars.Count; i++)
        {
            // An import must already be bound in the outer query; otherwise planning fails here,
            // before anything runs.
            if (!_ctx.VariableSlots.TryGetValue(importedVars[i], out var outerSlot))
                throw new InvalidOperationException(
                    $"CALL {{ ... }} imports undefined variable '{importedVars[i]}'.");
            importOuterSlots[i] = outerSlot;
        }

        var exportAliases = call.ExportAliases;
        var exportSlots = new int[exportAliases.Count];
        // Export slots are assigned after every existing outer slot, so they widen the outer row
        // without moving any binding already planned.
        for (var i = 0; i < exportAliases.Count; i++)
            exportSlots[i] = _ctx.AssignSlot(exportAliases[i]);

        var importCount = importedVars.Count;
        // Computed once per CALL clause, not per row: every inner plan built below allocates the
        // same slots in the same order, so one count fits them all.
        var innerSlotCount = ComputeInnerSlotCount(call, importedVars);

        // The seed layout relies on PrimeImports giving the imported names the first slots of a
        // new context in import order, which is also how ComputeInnerSlotCount sized the row.
        PhysicalOperator InnerMaker(Row outerRow)
        {
            var seed = new Row(innerSlotCount);
            for (var i = 0; i < importCount; i++)
                seed[i] = outerRow[importOuterSlots[i]];

            // A new planner restarts slot numbering, so the inner plan built for this row uses the
            // same slot numbers as the probe planning did.
            var innerPlanner = new QueryPlanner(_ctx.World, _parameters);
            return innerPlanner.PlanSubqueryBody(call.InnerQuery, importedVars, seed);
        }

        return new SubqueryOperator(outer, InnerMaker, exportSlots, exportAliases.Count, innerSlotCount);
    }

    /// <summary>
    /// Determines the inner plan's slot count without running it. Planning allocates every slot the
    /// inner plan writes (imports first, in import order, then pattern/UNWIND/aggregation/rename
    /// slots as the plan is built), so planning against a single dummy seed row reveals the exact
    /// count needed. The discarded operator tree is lightweight (scan/join/projection shells).
    /// </summary>
    private int ComputeInnerSlotCount(CallSubqueryClause call, IReadOnlyList<string> importedVars)
    {
        var probe = new QueryPlanner(_ctx.World, _parameters);
        // The seed row's values are never looked at; only the slots the probe's planning allocates
        // in probe._ctx matter here.
        var seed = new SeedRowOperator(new Row(importedVars.Count));
        probe.PrimeImports(importedVars);
        probe.PlanSingleQueryFromSeed(call.InnerQuery, seed);
        return probe._ctx.SlotCount;
    }

    /// <summary>
    /// Plans a correlated subquery body against a seed row whose first <paramref name="importedVars"/>.Count
    /// slots already hold the imported values. Slots for imports are pre-assigned identically to those in
    /// <see cref="ComputeInnerSlotCount"/> so the materialized plan keeps those slot assignments.
    /// </summary>
    public PhysicalOperator PlanSubqueryBody(CypherQuery inner, IReadOnlyList<string> importedVars, Row seedRow)
    {
        // The imports must be assigned before any clause is planned so that they take the first
        // slots, matching the positions the caller filled in the seed row.
        PrimeImports(importedVars);

        var seed = new SeedRowOperator(seedRow);
        return PlanSingleQueryFromSeed(inner, seed);
    }

    /// <summary>
    /// Assigns slots in list order; nothing else may be assigned in this context beforehand if
    /// imports are to keep positions 0 to Count-1.
    /// </summary>
    private void PrimeImports(IReadOnlyList<string> importedVars)
    {
        foreach (var name in importedVars)
            _ctx.AssignSlot(name);
    }

    /// <summary>
    /// Plans a single Cypher query body against a seed row (used for correlated CALL { ... } subqueries).
    /// The seed row's slots must already be populated positionally by the caller before execution.
    /// </summary>
    private PhysicalOperator PlanSingleQueryFromSeed(CypherQuery query, PhysicalOperator seed)
    {
        // Unlike PlanSingleQuery, the current operator starts as the seed rather than null, so no
        // single-row source is inserted and a leading MATCH is planned against rows that already
        // carry the imported bindings.
        PhysicalOperator currentOp = seed;

        var clauses = query.Clauses;
        for (var i = 0; i < clauses.Count; i++)
        {
            var clause = clauses[i];

            if (clause is MatchClause m)
                currentOp = PlanMatch(m, currentOp, clauses, ref i);
            else if (clause is UnwindClause u)
                currentOp = PlanUnwind(u, currentOp);
            else if (clause is CallSubqueryClause cs)
                currentOp = PlanCallSubquery(cs, currentOp);
            else if (clause is WhereClause w)
                currentOp = PlanWhere(w, currentOp);
            else if (clause is ReturnClause r)
                currentOp = PlanReturnWithTrailing(r, currentOp, clauses, ref i);
            else if (clause is WithClause with)
                currentOp = PlanWith(with, currentOp);
            else if (clause is OrderByClause o)
                currentOp = PlanOrderBy(o, currentOp);
            else if (clause is SkipClause s)
                currentOp = PlanSkip(s, currentOp);
            else if (clause is LimitClause l)
                currentOp = PlanLimit(l, currentOp);
        }

        return currentOp;
    }

    /// <summary>
    /// Each branch is planned by its own planner and so has its own slot numbering. The context
    /// returned is the widest branch's: with branches of 3 and 5 slots the 5-slot context is used.
    /// Without ALL, the concatenation of all branches is wrapped in a UnionOperator.
    /// </summary>
    private (PhysicalOperator, PlanContext) PlanUnionQuery(UnionQuery union)
    {
        var branches = new List<PhysicalOperator>();
        PlanContext? unionCtx = null;

        foreach (var branch in union.Branches)
        {
            var branchPlanner = new QueryPlanner(_ctx.World, _parameters);
            var (op, branchCtx) = branchPlanner.PlanSingleQuery(branch);
            branches.Add(op);

            if (unionCtx == null || branchCtx.SlotCount > unionCtx.SlotCount)
                unionCtx = branchCtx;
        }

        var unionAll = new UnionAllOperator(branches);
        PhysicalOperator result = union.All ? unionAll : new UnionOperator(unionAll);
        return (result, unionCtx!);
    }

    /// <summary>
    /// Plans each comma-separated pattern of one MATCH on top of the result of the previous one,
    /// through the shared slot table. The optional path is taken only when rows already flow in; an
    /// OPTIONAL MATCH with nothing before it is planned like a plain MATCH.
    /// </summary>
    private PhysicalOperator PlanMatch(MatchClause match, PhysicalOperator? existing,
        IReadOnlyList<CypherClause> allClauses, ref int matchIndex)
    {
        PhysicalOperator? result = existing;
        
        // Check if next clause is a WHERE clause (for schema-optimized scans)
        var nextWhere = matchIndex + 1 < allClauses.Count ? allClauses[matchIndex + 1] as WhereClause : null;

        foreach (var pattern in match.Patterns)
        {
            // Throws SemanticException on the first label the model cannot resolve, before any
            // operator or slot is created for this pattern.
            RequireKnownLabels(pattern);
            if (match.IsOptional && existing != null)
            {
                // Holds every name bound before this pattern, including names bound by earlier
                // patterns of the same MATCH, since they share the context.
                var outerScope = new HashSet<string>(_ctx.VariableSlots.Keys);
                // New slots are assigned first so that the snapshot taken below contains every
                // variable of the pattern; the expand chain built per row then finds all its slots
                // in the snapshot.
                var nullFillSlots = AssignAndCollectPatternSlots(pattern, outerScope);
                var boundTargetSlots = AssignBoundTargetSlots(pattern, outerScope);
                var nodeLabelIds = ResolveNodeLabelIds(pattern);
                var slotSnapshot = _ctx.GetVariableSlotsCopy();
                // Anonymous nodes get their slots now, keyed by element position in this snapshot
                // only, so every input row writes the same planned slots.
                for (var e = 0; e < pattern.Elements.Count; e++)
                    if (pattern.Elements[e] is NodePattern { Variable: null })
                        slotSnapshot[$"__anon_elem_{e}"] = _ctx.AssignSlot($"__anon_{_ctx.SlotCount}");

                Func<Row, ExecutionContext, ValueTask<bool>>? innerFilter = null;
                // The WHERE is compiled into the optional branch itself. A row with no match is
                // then null-filled, not dropped. It goes into the last pattern's branch, where
                // every pattern's variables are bound.
                if (nextWhere != null && ReferenceEquals(pattern, match.Patterns[match.Patterns.Count - 1]))
                {
                    var compId = BuildPropertyComponentIds(nextWhere.Predicate);
                    innerFilter = _exprCompiler.CompilePredicate(
                        nextWhere.Predicate, slotSnapshot, compId, _ctx.NonEntityVariables);
                    // Moves the clause index past the WHERE so the clause loop does not plan it a
                    // second time as a filter over the optional output.
                    matchIndex++;
                }

                // The factory runs once per input row and builds a fresh expand chain seeded with
                // that row; nullFillSlots are the slots filled when the chain yields no row.
                result = new OptionalOperator(result!, inputRow =>
                    BuildExpandChainForOptional(pattern, inputRow, outerScope,
                        slotSnapshot, boundTargetSlots, nodeLabelIds, innerFilter),
                    nullFillSlots);
            }
            else
            {
                // For a plain pattern the WHERE is only peeked to pick a scan; the clause index is
                // left unchanged, so the WHERE is still planned as its own clause.
                result = PlanPatternPath(pattern, result, nextWhere);
            }
        }

        // A MATCH with no patterns returns its input unchanged.
        return result!;
    }

    /// <summary>
    /// Rejects a pattern whose node labels match no class in the compiled model.
    /// <para>
    /// Query label vocabulary is as open as the gateway URI (a local name, a full URI, or a model
    /// prefix) while a compiled model addresses archetypes by their resolved anchor URI, so a name
    /// with no match is ambiguous between "a type the model defines" and "a typo" — and silently
    /// treating it as matching nothing would return a wrong answer rather than an error. The
    /// compiled model is authoritative; an unknown label is a semantic error.
    /// </para>
    /// </summary>
    private void RequireKnownLabels(PatternPath path)
    {
        foreach (var node in path.Elements.OfType<NodePattern>())
            ResolveLabelIds(node.Labels);
    }

    /// <summary>
    /// Walks the elements as node, relationship, node, ..., keeping sourceSlot as the slot the next
    /// expansion starts from. The choice of schema mode is made only at the first node and then
    /// applies to every expansion of this path.
    /// </summary>
    private PhysicalOperator PlanPatternPath(PatternPath path, PhysicalOperator? existing, WhereClause? nextWhere = null)
    {
        // Shortest-path patterns are planned by a separate method that expects exactly one node,
        // relationship, node triple.
        if (path.Algorithm != PathAlgorithm.None)
            return PlanShortestPath(path, existing);

        PhysicalOperator? current = existing;
        var sourceSlot = -1;
        var schemaMode = false;

        // A named path variable gets its own slot, which every expansion of the chain records into.
        var pathSlot = path.Variable != null ? (int?)_ctx.AssignSlot(path.Variable) : null;

        for (var i = 0; i < path.Elements.Count; i++)
        {
            var element = path.Elements[i];

            if (element is NodePattern node)
            {
                if (current == null)
                {
                    // First node — full scan. The WHERE that follows the MATCH is only peeked
                    // here; it is still planned as its own clause.
                    var targetSlot = AssignNodeSlot(node);
                    sourceSlot = targetSlot;
                    // Schema mode is chosen when the WHERE tests this node's variable with IS TYPE
                    // in a top-level AND chain, e.g. MATCH (c:Class) WHERE c IS TYPE ... gives a
                    // SchemaScanOperator on Class.
                    if (node.Labels.Count > 0)
                        schemaMode = IsTypeScan(node, nextWhere);
                    // One scan, not two — the scan already filters on the first label.
                    current = node.Labels.Count > 0
                        ? (schemaMode
                            ? new SchemaScanOperator(node.Labels[0], targetSlot)
                            : new LabelScanOperator(node.Labels[0], targetSlot))
                        : new AllNodesScanOperator(targetSlot);
                    // Labels after the first become one archetype-id filter; for (n:A:B) the scan
                    // is on A and the filter keeps ids in the resolved set of B.
                    current = LabelFilter(current, targetSlot, node.Labels.Skip(1));
                }
                else if (i == 0)
                {
                    // The pattern opens with a node while rows already flow in: an unbound node
                    // joins as its own scan, a bound one is only label-checked.
                    var bound = node.Variable != null && _ctx.VariableSlots.ContainsKey(node.Variable);
                    if (bound) RequireEntityVariable(node.Variable!);

                    var targetSlot = AssignNodeSlot(node);
                    sourceSlot = targetSlot;
                    if (!bound)
                    {
                        PhysicalOperator scan = node.Labels.Count > 0
                            ? (IsTypeScan(node, nextWhere)
                                ? new SchemaScanOperator(node.Labels[0], targetSlot)
                                : new LabelScanOperator(node.Labels[0], targetSlot))
                            : new AllNodesScanOperator(targetSlot);
                        scan = LabelFilter(scan, targetSlot, node.Labels.Skip(1));
                        current = new NestedLoopJoinOperator(current, scan);
                    }
                    else
                    {
                        // No scan has applied any label to a bound node, so all of its labels are
                        // checked, the first included.
                        current = LabelFilter(current, targetSlot, node.Labels);
                    }
                }
            }
            else if (element is RelationshipPattern rel)
            {
                // A relationship element is taken to be followed by a node; the cast throws if it
                // is not.
                var nodeAfter = (NodePattern)path.Elements[i + 1];

                // Example: MATCH (a)-[:R]->(b)-[:S]->(a). At the final hop a is bound, so the
                // expansion writes into a new anonymous slot and a filter keeps only rows where
                // that slot holds the same entity as a.
                if (nodeAfter.Variable != null && _ctx.VariableSlots.TryGetValue(nodeAfter.Variable, out var boundSlot))
                {
                    // Terminal node already bound (closed cycle) — expand anon → match against existing
                    RequireEntityVariable(nodeAfter.Variable);
                    // Using the current slot count in the synthetic name gives each anonymous slot
                    // a distinct key in the slot table.
                    var anonSlot = _ctx.AssignSlot($"__anon_{_ctx.SlotCount}");
                    var slot2 = AssignRelSlot(rel);
                    current = BuildExpandOperator(current!, sourceSlot, anonSlot, slot2, rel, pathSlot, schemaMode);
                    current = BoundTargetFilter(current, anonSlot, boundSlot);
                    current = LabelFilter(current, boundSlot, nodeAfter.Labels);
                    sourceSlot = boundSlot;
                }
                else
                {
                    var targetSlot = AssignNodeSlot(nodeAfter);
                    var slot2 = AssignRelSlot(rel);
                    current = BuildExpandOperator(current!, sourceSlot, targetSlot, slot2, rel, pathSlot, schemaMode);
                    // The relationship type does not guarantee the class of the entity at its end;
                    // the label test is what guarantees "(c:Class)" really is an instance of Class.
                    current = LabelFilter(current, targetSlot, nodeAfter.Labels);
                    sourceSlot = targetSlot;
                }

                // The node just consumed as the expansion target must not be visited again as an
                // opening node.
                i++; // skip node after relationship (already processed)
            }
        }

        return current!;
    }

    /// <summary>
    /// Source and target are each scanned unless already bound, joined into every source-target
    /// pair, label-filtered, and then handed to the shortest-path operator. A path slot is always
    /// assigned, with a synthetic name when the path is unnamed. These scans never use schema mode.
    /// </summary>
    private PhysicalOperator PlanShortestPath(PatternPath path, PhysicalOperator? existing)
    {
        var sourceNode = (NodePattern)path.Elements[0];
        var rel = (RelationshipPattern)path.Elements[1];
        var targetNode = (NodePattern)path.Elements[2];

        var pathSlot = path.Variable != null
            ? _ctx.AssignSlot(path.Variable)
            : _ctx.AssignSlot($"__anon_path_{_ctx.SlotCount}");

        // Both bound checks run before the matching AssignNodeSlot call, because assignment makes
        // the variable appear as bound.
        var sourceBound = sourceNode.Variable != null && _ctx.VariableSlots.ContainsKey(sourceNode.Variable);
        var sourceSlot = AssignNodeSlot(sourceNode);
        var targetBound = targetNode.Variable != null && _ctx.VariableSlots.ContainsKey(targetNode.Variable);
        var targetSlot = AssignNodeSlot(targetNode);
        var relSlot = AssignRelSlot(rel);

        var (typeIds, direction) = ResolveTypesAndDirection(rel);

        PhysicalOperator current;
        if (existing != null)
        {
            current = existing;
            if (!sourceBound)
            {
                PhysicalOperator sourceScan = sourceNode.Labels.Count > 0
                    ? new LabelScanOperator(sourceNode.Labels[0], sourceSlot)
                    : new AllNodesScanOperator(sourceSlot);
                current = new NestedLoopJoinOperator(current, sourceScan);
            }
        }
        else
        {
            current = sourceNode.Labels.Count > 0
                ? new LabelScanOperator(sourceNode.Labels[0], sourceSlot)
                : new AllNodesScanOperator(sourceSlot);
        }

        if (!targetBound)
        {
            PhysicalOperator targetScan = targetNode.Labels.Count > 0
                ? new LabelScanOperator(targetNode.Labels[0], targetSlot)
                : new AllNodesScanOperator(targetSlot);
            // The nested-loop join pairs every incoming row with every target candidate, so the
            // row count is sources times targets before filtering.
            current = new NestedLoopJoinOperator(current, targetScan);
        }

        // A scanned node already satisfies its first label, so only the rest are filtered; a bound
        // node had no scan, so all of its labels are filtered.
        current = LabelFilter(LabelFilter(current, sourceSlot, sourceBound ? sourceNode.Labels : sourceNode.Labels.Skip(1)),
            targetSlot, targetBound ? targetNode.Labels : targetNode.Labels.Skip(1));

        var allShortestPaths = path.Algorithm == PathAlgorithm.AllShortestPaths;
        // Only the upper hop bound is passed; the lower bound of the pattern is not given to the
        // shortest-path operator.
        var maxHops = rel.MaxHops;  // null = unbounded
        return new ShortestPathOperator(current, sourceSlot, targetSlot, pathSlot,
            relSlot, typeIds, direction, maxHops, allShortestPaths);
    }

    /// <summary>
    /// Builds the expand chain hanging off an Optional's synthetic single-row source, using
    /// OUTER slot ids for entities already bound by an earlier MATCH clause and fresh slots
    /// for the inner-only entities.
    /// </summary>
    private PhysicalOperator BuildExpandChainForOptional(
        PatternPath path,
        Row inputRow,
        HashSet<string> outerScope,
        Dictionary<string, int> slotSnapshot,
        Dictionary<int, int> boundTargetSlots,
        Dictionary<int, HashSet<int>> nodeLabelIds,
        Func<Row, ExecutionContext, ValueTask<bool>>? innerFilter)
    {
        // The chain starts from this one outer row, so every expansion below sees the outer
        // bindings in their outer slots.
        PhysicalOperator current = new SingleRowOperator(inputRow);
        var sourceSlot = -1;

        for (var i = 0; i < path.Elements.Count; i++)
        {
            var element = path.Elements[i];

            if (element is NodePattern node)
            {
                // Anonymous nodes are found by the element-position key PlanMatch placed in the
                // snapshot.
                if (slotSnapshot.TryGetValue(node.Variable ?? $"__anon_elem_{i}", out var slot))
                {
                    sourceSlot = slot;

                    // Outer-bound entities already arrive in the input row — emit a scan only
                    // for inner-only entities. An outer-bound node still gets the label filter,
                    // so a labeled pattern node never binds an entity of the wrong archetype.
                    var isOuterBound = node.Variable != null && outerScope.Contains(node.Variable);
                    if (!isOuterBound)
                    {
                        PhysicalOperator scan = node.Labels.Count > 0
                            ? new LabelScanOperator(node.Labels[0], slot)
                            : new AllNodesScanOperator(slot);
                        current = new NestedLoopJoinOperator(current, scan);
                    }

                    // An inner scan already holds the first label, so a filter is added only for
                    // more labels; an outer-bound node had no scan and always gets the filter. The
                    // filter applies the element's full intersected id set.
                    if (isOuterBound || node.Labels.Count > 1)
                        current = LabelFilter(current, slot, nodeLabelIds, i);
                }

                continue;
            }

            if (element is RelationshipPattern rel)
            {
                var nodeAfter = (NodePattern)path.Elements[i + 1];

                // The node after this relationship is a revisited variable: the expansion writes
                // into its dedicated slot and the result is compared with the slot that holds the
                // earlier binding.
                if (boundTargetSlots.TryGetValue(i + 1, out var boundTargetSlot))
                {
                    var anonTargetSlot = boundTargetSlot;
                    RegisterRelLabel(rel);
                    var relSlot = rel.Variable != null
                        ? (slotSnapshot.TryGetValue(rel.Variable, out var relSlot0) ? relSlot0 : _ctx.AssignSlot(rel.Variable))
                        : (int?)null;
                    current = BuildExpandOperator(current, sourceSlot, anonTargetSlot, relSlot, rel);
                    var boundSlot = slotSnapshot[nodeAfter.Variable!];
                    current = BoundTargetFilter(current, anonTargetSlot, boundSlot);
                    current = LabelFilter(current, boundSlot, nodeLabelIds, i + 1);
                    sourceSlot = boundSlot;
                }
                else
                {
                    int targetSlot;
                    if (nodeAfter.Variable == null)
                        targetSlot = slotSnapshot[$"__anon_elem_{i + 1}"];
                    else if (!slotSnapshot.TryGetValue(nodeAfter.Variable, out targetSlot))
                        targetSlot = _ctx.AssignSlot(nodeAfter.Variable);

                    RegisterRelLabel(rel);
                    var relSlot = rel.Variable != null
                        ? (slotSnapshot.TryGetValue(rel.Variable, out var relSlot0) ? relSlot0 : _ctx.AssignSlot(rel.Variable))
                        : (int?)null;
                    current = BuildExpandOperator(current, sourceSlot, targetSlot, relSlot, rel);
                    current = LabelFilter(current, targetSlot, nodeLabelIds, i + 1);
                    sourceSlot = targetSlot;
                }

                i++;
            }
        }

        // The absorbed WHERE runs last, after every expansion of the branch has bound its
        // variables.
        if (innerFilter is not null)
            current = new FilterOperator(current, innerFilter);

        return current;
    }

    /// <summary>
    /// Resolves node labels to a set of archetype ids, for runtime element-class filtering.
    /// Returns null when no labels are present (no filter needed).
    /// </summary>
    private HashSet<int>? ResolveLabelIds(IEnumerable<string> labels)
    {
        HashSet<int>? result = null;
        foreach (var label in labels)
        {
            // A label matching no class in the compiled model is a semantic error, exactly as
            // RequireKnownLabels says for pattern labels: query vocabulary is as open as the gateway
            // URI (local name, full URI or model prefix), so an unmatched name is ambiguous between
            // "a type the model defines" and a typo — silently filtering it away would return a
            // wrong answer rather than an error.
            var archetypes = _ctx.ResolveLabel(label)
                ?? throw new SemanticException($"Unknown label '{label}': no class in the compiled model matches it by URI or local name.");
            // Several labels on one node narrow by intersection: if A resolves to archetypes {1,
            // 2, 3} and B to {2, 5}, (n:A:B) keeps only {2}, and an empty intersection lets no
            // entity through.
            var types = new HashSet<int>(archetypes.Select(a => a.Id));
            if (result == null)
                result = types;
            else
                result.IntersectWith(types);
        }

        return result;
    }

    /// <summary>
    /// Builds per-element label-id sets for a path, indexed by pattern element position.
    /// Only node elements that carry labels get an entry.
    /// </summary>
    private Dictionary<int, HashSet<int>> ResolveNodeLabelIds(PatternPath path)
    {
        var result = new Dictionary<int, HashSet<int>>();
        for (var i = 0; i < path.Elements.Count; i++)
        {
            if (path.Elements[i] is not NodePattern node) continue;
            var ids = ResolveLabelIds(node.Labels);
            // Unlabeled nodes resolve to null and get no entry, so LabelFilter finds nothing for
            // them and adds no filter.
            if (ids != null) result[i] = ids;
        }

        return result;
    }

    /// <summary>
    /// Labels are resolved now, at plan time, so an unknown label throws while planning rather than
    /// while running; no labels leave the operator unchanged.
    /// </summary>
    private PhysicalOperator LabelFilter(PhysicalOperator op, int slot, IEnumerable<string> labels)
    {
        var ids = ResolveLabelIds(labels);
        return ids == null ? op : LabelFilter(op, slot, ids);
    }

    /// <summary>
    /// Looks up a per-element id set built ahead of time by ResolveNodeLabelIds; an element without
    /// an entry gets no filter.
    /// </summary>
    private static PhysicalOperator LabelFilter(
        PhysicalOperator op, int slot, Dictionary<int, HashSet<int>> nodeLabelIds, int elementIdx)
    {
        var ids = nodeLabelIds.TryGetValue(elementIdx, out var set) ? set : null;
        return ids == null ? op : LabelFilter(op, slot, ids);
    }

    /// <summary>
    /// The filter reads the archetype id from an entity or an archetype reference in the slot; any
    /// other value, null included, is looked up as -1.
    /// </summary>
    private static PhysicalOperator LabelFilter(PhysicalOperator op, int slot, HashSet<int> archetypeIds)
    {
        return new FilterOperator(op, (row, _) =>
        {
            var archetypeId = row[slot] switch
            {
                EntityRef e => e.ArchetypeId,
                ArchetypeRef a => a.ArchetypeId,
                _ => -1
            };
            return new ValueTask<bool>(archetypeIds.Contains(archetypeId));
        });
    }

    /// <summary>
    /// Variables marked non-entity, such as UNWIND variables, variable-length relationship
    /// variables and non-entity WITH outputs, may not stand as pattern nodes.
    /// </summary>
    private void RequireEntityVariable(string name)
    {
        if (_ctx.NonEntityVariables.Contains(name))
            throw new SemanticException(
                $"Variable '{name}' is not a node and cannot be used as a pattern node.");
    }

    private static PhysicalOperator BoundTargetFilter(PhysicalOperator expand, int expandedSlot, int boundSlot)
    {
        return new FilterOperator(expand, (row, _) =>
            new ValueTask<bool>(SameEntity(row[expandedSlot], row[boundSlot])));
    }

    /// <summary>
    /// Entities are compared by entity id and archetype references by archetype id; a mixed pair or
    /// a null on either side never matches.
    /// </summary>
    private static bool SameEntity(object a, object b) => (a, b) switch
    {
        (EntityRef x, EntityRef y) => x.EntityId == y.EntityId,
        (ArchetypeRef x, ArchetypeRef y) => x.ArchetypeId == y.ArchetypeId,
        _ => false
    };

    /// <summary>
    /// Only the first label is registered for the variable; the label registered is what
    /// ResolveComponentForVariable can use later when a property of the variable is looked up.
    /// </summary>
    private int AssignNodeSlot(NodePattern node)
    {
        if (node.Variable != null && node.Labels.Count > 0)
            _ctx.RegisterVariableLabel(node.Variable, node.Labels[0]);

        return node.Variable != null
            ? _ctx.AssignSlot(node.Variable)
            : _ctx.AssignSlot($"__anon_{_ctx.SlotCount}");
    }

    private void RegisterRelLabel(RelationshipPattern rel)
    {
        if (rel.Variable != null && rel.Types.Count > 0)
            _ctx.RegisterVariableLabel(rel.Variable, rel.Types[0]);
    }

    /// <summary>
    /// A variable-length relationship variable is marked non-entity, so it cannot later be used as
    /// a pattern node. An unnamed relationship gets no slot and the expand operator receives null.
    /// </summary>
    private int? AssignRelSlot(RelationshipPattern rel)
    {
        RegisterRelLabel(rel);
        if (rel.Variable != null && (rel.MinHops != null || rel.MaxHops != null))
            _ctx.MarkNonEntity(rel.Variable);
        return rel.Variable != null
            ? _ctx.AssignSlot(rel.Variable)
            : null;
    }

    /// <summary>
    /// Schema mode takes precedence: a schema expand is built even for a variable-length
    /// relationship and receives neither hop bounds nor the path slot. Otherwise a missing lower
    /// bound defaults to 1, so *..3 expands 1 to 3 hops and * expands from 1 hop with no upper
    /// bound.
    /// </summary>
    private PhysicalOperator BuildExpandOperator(
        PhysicalOperator input,
        int sourceSlot,
        int targetSlot,
        int? relSlot,
        RelationshipPattern rel,
        int? pathSlot = null,
        bool schemaMode = false)
    {
        var (typeIds, direction) = ResolveTypesAndDirection(rel);

        var isVariableLength = rel.MinHops != null || rel.MaxHops != null;

        if (schemaMode)
            return new SchemaExpandOperator(input, sourceSlot, targetSlot, relSlot, typeIds, direction);

        if (isVariableLength)
        {
            var minHops = rel.MinHops ?? 1;
            var maxHops = rel.MaxHops; // null = unbounded

            return new ExpandAllOperator(
                input, sourceSlot, targetSlot, relSlot,
                typeIds, direction, minHops, maxHops, pathSlot);
        }

        return new ExpandOperator(
            input, sourceSlot, targetSlot, relSlot,
            typeIds, direction, pathSlot);
    }

    /// <summary>
    /// Resolves every listed type name to ids and unions them. A pattern with no type returns a
    /// null set and its written direction.
    /// </summary>
    private (HashSet<int>? TypeIds, RelationshipDirection Direction) ResolveTypesAndDirection(RelationshipPattern rel)
    {
        if (rel.Types.Count == 0)
            return (null, rel.Direction);

        var typeIdSet = new HashSet<int>();
        bool? anyInverted = null;

        foreach (var typeName in rel.Types)
        {
            // Type-NAME identity is as wide as the gateway URI itself: a local name, an
            // inverse name or a full model URI all name the type. Unknowns throw, never silently
            // drop edges — a typo changing match results would be invisible.
            var match = _ctx.ResolveRelTypes(typeName)
                ?? throw new SemanticException(
                    $"Unknown relationship type '{typeName}': no relationship type in the compiled model matches it by URI, local name or inverse name.");

            // All types of one pattern must agree on being forward or inverse, since a single
            // direction flip has to serve the whole set.
            if (anyInverted.HasValue && anyInverted.Value != match.Inverted)
                throw new SemanticException("cannot mix a relationship type and an inverse type in a single pattern");

            anyInverted = match.Inverted;
            typeIdSet.UnionWith(match.Ids);
        }

        // An inverse-type reference ("<-[:Prn]-") is the same as a forward-type edge filter
        // with the direction flipped.
        var effectiveDirection = anyInverted == true
            ? FlipDirection(rel.Direction)
            : rel.Direction;

        return (typeIdSet, effectiveDirection);
    }

    /// <summary>
    /// Any direction other than incoming or outgoing, such as an undirected one, is returned as is.
    /// </summary>
    private static RelationshipDirection FlipDirection(RelationshipDirection direction) => direction switch
    {
        RelationshipDirection.Outgoing => RelationshipDirection.Incoming,
        RelationshipDirection.Incoming => RelationshipDirection.Outgoing,
        _ => direction
    };

    /// <summary>
    /// The UNWIND variable gets its slot first and is always marked non-entity, so it can be
    /// projected or filtered but not used as a pattern node.
    /// </summary>
    private PhysicalOperator PlanUnwind(UnwindClause unwind, PhysicalOperator? input)
    {
        var slot = _ctx.AssignSlot(unwind.Variable);
        _ctx.MarkNonEntity(unwind.Variable);

        // Range-capable source: pushdown-typed UNWIND of a literal list on a node's
        // temporal/numeric property → read the column directly in slots over the range.
        if (unwind.RangeInfo is { } rangeInfo)
        {
            // The range form reads a property of an entity in the incoming rows, so it needs both
            // incoming rows and the entity variable bound in them.
            if (input == null)
                throw new InvalidOperationException(
                    "UNWIND over a range-capable property requires a preceding MATCH to bind the entity.");
            if (!_ctx.VariableSlots.TryGetValue(rangeInfo.EntityVariable, out var entitySlot))
                throw new InvalidOperationException(
                    $"UNWIND source references unbound variable '{rangeInfo.EntityVariable}'.");
            return new UnwindPropertyOperator(input, entitySlot, slot,
                rangeInfo.ComponentId, rangeInfo.Pushdown);
        }

        // The list expression is compiled against a slot copy taken after the UNWIND variable's
        // own slot was assigned.
        var variableSlots = _ctx.GetVariableSlotsCopy();
        var componentIds = BuildPropertyComponentIds(unwind.List);
        var listExpr = _exprCompiler.Compile(unwind.List, variableSlots, componentIds, _ctx.NonEntityVariables);
        return new UnwindOperator(input!, listExpr, slot);
    }

    /// <summary>
    /// When an OPTIONAL MATCH pattern revisits a node variable that an outer MATCH bound,
    /// allocate a fresh inner slot for the expand target so the final slice projects
    /// the outer EntityRef, not the inner-bound EntityRef. The post-expand filter then
    /// compares the two by entity id.
    /// <para>
    /// Also throws SemanticException when an outer-bound variable of the pattern is non-entity
    /// (e.g. an UNWIND-bound value).
    /// </para>
    /// </summary>
    private Dictionary<int, int> AssignBoundTargetSlots(PatternPath pattern, HashSet<string> outerScope)
    {
        var result = new Dictionary<int, int>();
        var seen = new HashSet<string>();
        for (var i = 0; i < pattern.Elements.Count; i++)
        {
            if (pattern.Elements[i] is not NodePattern node || node.Variable == null)
                continue;
            if (outerScope.Contains(node.Variable))
                RequireEntityVariable(node.Variable);
            var isRevisited = i > 0 && pattern.Elements[i - 1] is RelationshipPattern;
            if (isRevisited && (outerScope.Contains(node.Variable) || seen.Contains(node.Variable)))
                result[i] = _ctx.AssignSlot($"__anon_{_ctx.SlotCount}");
            seen.Add(node.Variable);
        }

        return result;
    }

    /// <summary>
    /// Assigns slots to existing variables and allocates new slots for newly-bound variables.
    /// Returns the list of newly-bound slots in pattern order — those are what an Optional's
    /// runtime null-fill must populate (existing variables already carry their binding and
    /// must be left intact).
    /// </summary>
    private int[] AssignAndCollectPatternSlots(PatternPath pattern, HashSet<string> outerScope)
    {
        var newSlots = new List<int>();
        foreach (var element in pattern.Elements)
        {
            switch (element)
            {
                case NodePattern node when node.Variable != null:
                    if (outerScope.Contains(node.Variable))
                    {
                        _ctx.AssignSlot(node.Variable);
                    }
                    else
                    {
                        newSlots.Add(_ctx.AssignSlot(node.Variable));
                    }

                    break;
                case RelationshipPattern { Variable: not null } rel:
                    RegisterRelLabel(rel);
                    var slot = _ctx.AssignSlot(rel.Variable);
                    newSlots.Add(slot);
                    break;
            }
        }

        return newSlots.ToArray();
    }

    /// <summary>
    /// A WHERE not absorbed by an OPTIONAL MATCH becomes a filter over all rows built so far,
    /// compiled against the slots bound at this point.
    /// </summary>
    private PhysicalOperator PlanWhere(WhereClause where, PhysicalOperator input)
    {
        var variableSlots = _ctx.GetVariableSlotsCopy();
        var componentIds = BuildPropertyComponentIds(where.Predicate);
        var predicate = _exprCompiler.CompilePredicate(where.Predicate, variableSlots, componentIds, _ctx.NonEntityVariables);
        return new FilterOperator(input, predicate);
    }

    /// <summary>
    /// With an aggregate the order is aggregate, sort, project, distinct, skip, limit; without one
    /// it is sort, project, distinct, skip, limit. Sorting before projection lets ORDER BY refer to
    /// variables that the projection does not keep.
    /// </summary>
    private PhysicalOperator PlanReturnWithTrailing(ReturnClause ret, PhysicalOperator input,
        IReadOnlyList<CypherClause> allClauses, ref int currentIndex)
    {
        var hasAggregation = ret.Items.Any(item => IsAggregateExpression(item.Expression));

        PhysicalOperator current = input;

        if (hasAggregation)
        {
            current = PlanAggregation(ret.Items, current);

            OrderByClause? orderBy = null;
            SkipClause? skip = null;
            LimitClause? limit = null;
            ConsumeTrailingClauses(allClauses, ref currentIndex, ref orderBy, ref skip, ref limit);

            if (orderBy != null)
            {
                // Maps projected names to columns of the aggregated row, so the sort can read
                // aggregate results and grouping keys by name.
                var aggSlots = BuildAggregationOutputSlots(ret.Items);
                var emptyCompId = new Dictionary<string, int>();
                var nonEntity = new HashSet<string>();
                // Aggregate results and non-entity projections are compiled as plain values in the
                // sort expressions.
                foreach (var item in ret.Items)
                    if (IsAggregateExpression(item.Expression) || IsNonEntityProjection(item.Expression))
                        nonEntity.Add(GetProjectedName(item));

                // Example: RETURN n.name, count(*) AS c ORDER BY c DESC rewrites c to the
                // projected name c, which the slot map places in column 1.
                var orderExpr = RewriteOrderByForAggregationOutput(orderBy, ret.Items);

                var orderInfos = new List<(Func<Row, ExecutionContext, ValueTask<object?>>, bool)>();
                foreach (var sortItem in orderExpr.Items)
                {
                    var e = _exprCompiler.Compile(sortItem.Expression, aggSlots, emptyCompId, nonEntity);
                    orderInfos.Add((e, sortItem.Ascending));
                }

                current = new SortOperator(current, orderInfos);
            }

            current = PlanAggregationOutputProjection(ret.Items, current);

            // After projection the row holds only the returned items, in item order, so
            // distinctness is judged on columns 0 to Count-1.
            if (ret.Distinct)
            {
                var accessors = new List<Func<Row, ExecutionContext, ValueTask<object?>>>();
                for (var i = 0; i < ret.Items.Count; i++)
                {
                    var idx = i;
                    accessors.Add((row, _) => ValueTask.FromResult<object?>(row[idx]));
                }

                current = new DistinctOperator(current, accessors);
            }

            if (skip != null)
            {
                var skipCount = EvaluateConstantExpression(skip.Count);
                current = new SkipOperator(current, skipCount);
            }

            if (limit != null)
            {
                var limitCount = EvaluateConstantExpression(limit.Count);
                current = new LimitOperator(current, limitCount);
            }
        }
        else
        {
            OrderByClause? orderBy = null;
            SkipClause? skip = null;
            LimitClause? limit = null;
            ConsumeTrailingClauses(allClauses, ref currentIndex, ref orderBy, ref skip, ref limit);

            if (orderBy != null)
            {
                var resolvedOrderBy = ResolveOrderByAliases(orderBy, ret.Items);
                current = PlanOrderBy(resolvedOrderBy, current);
            }

            current = PlanProjection(ret.Items, current);

            if (ret.Distinct)
            {
                var accessors = new List<Func<Row, ExecutionContext, ValueTask<object?>>>();
                for (var i = 0; i < ret.Items.Count; i++)
                {
                    var idx = i;
                    accessors.Add((row, _) => ValueTask.FromResult<object?>(row[idx]));
                }

                current = new DistinctOperator(current, accessors);
            }

            if (skip != null)
            {
                var skipCount = EvaluateConstantExpression(skip.Count);
                current = new SkipOperator(current, skipCount);
            }

            if (limit != null)
            {
                var limitCount = EvaluateConstantExpression(limit.Count);
                current = new LimitOperator(current, limitCount);
            }
        }

        return current;
    }

    /// <summary>
    /// Absorbs every directly following ORDER BY, SKIP and LIMIT in any order; a second clause of
    /// the same kind replaces the first. RETURN x LIMIT 5 SKIP 2 is still planned as skip then
    /// limit.
    /// </summary>
    private static void ConsumeTrailingClauses(
        IReadOnlyList<CypherClause> allClauses,
        ref int currentIndex,
        ref OrderByClause? orderBy,
        ref SkipClause? skip,
        ref LimitClause? limit)
    {
        while (currentIndex + 1 < allClauses.Count)
        {
            var next = allClauses[currentIndex + 1];
            if (next is OrderByClause o) { orderBy = o; currentIndex++; continue; }
            if (next is SkipClause s) { skip = s; currentIndex++; continue; }
            if (next is LimitClause l) { limit = l; currentIndex++; continue; }
            break;
        }
    }

    /// <summary>
    /// Aggregated rows hold the grouping keys first, then the aggregates. For RETURN n.name,
    /// count(*) AS c, n: nScalar is 2, so "n.name" maps to 0, n to 1 and c to 2. A bare variable or
    /// variable.property key is also mapped under its source name, so RETURN n AS m maps both m and
    /// n to the same column.
    /// </summary>
    private Dictionary<string, int> BuildAggregationOutputSlots(IReadOnlyList<ReturnItem> items)
    {
        var result = new Dictionary<string, int>();
        var scalarIdx = 0;
        var aggIdx = 0;
        var nScalar = items.Count(i => !IsAggregateExpression(i.Expression));
        foreach (var item in items)
        {
            var name = GetProjectedName(item);
            if (!IsAggregateExpression(item.Expression))
            {
                result[name] = scalarIdx;
                if (item.Expression is VariableExpression ve)
                    result[ve.Name] = scalarIdx;
                else if (item.Expression is PropertyAccessExpression pae && pae.Object is VariableExpression pve)
                    result[$"{pve.Name}.{pae.PropertyName}"] = scalarIdx;
                scalarIdx++;
            }
            else
            {
                result[name] = nScalar + aggIdx;
                aggIdx++;
            }
        }

        return result;
    }

    /// <summary>
    /// A RETURN projection enriches bare variables; PlanWith calls the overload with enrichment
    /// switched off.
    /// </summary>
    private PhysicalOperator PlanProjection(IReadOnlyList<ReturnItem> items, PhysicalOperator input)
        => PlanProjection(items, input, enrichBareVariables: true);

    private PhysicalOperator PlanProjection(IReadOnlyList<ReturnItem> items, PhysicalOperator input,
        bool enrichBareVariables)
    {
        var variableSlots = _ctx.GetVariableSlotsCopy();
        var projections = new List<Func<Row, ExecutionContext, ValueTask<object?>>>();

        foreach (var item in items)
        {
            var compId = BuildPropertyComponentIds(item.Expression);
            var innerExpr = _exprCompiler.Compile(item.Expression, variableSlots, compId, _ctx.NonEntityVariables);
            Func<Row, ExecutionContext, ValueTask<object?>> projExpr = innerExpr;

            // Enrich only bare-variable projections, and only in the final RETURN — a WITH passes
            // the value on unchanged, while a bare `RETURN n` must surface every property of n.
            if (enrichBareVariables && item.Expression is VariableExpression)
            {
                // The value is first computed by the compiled expression, then a node, archetype
                // or edge reference is replaced by a dictionary of its data; any other value
                // passes through unchanged.
                projExpr = async (row, ctx) =>
                {
                    var value = await innerExpr(row, ctx);

                    return value switch
                    {
                        EntityRef entityRef => EnrichEntityRef(entityRef, ctx.World),
                        ArchetypeRef archetypeRef => EnrichArchetypeRef(archetypeRef, ctx.World),
                        EdgeRef edgeRef => EnrichEdgeRef(edgeRef, ctx.World),
                        _ => value
                    };
                };
            }

            projections.Add(projExpr);
        }

        return new ProjectOperator(input, projections);
    }

    /// <summary>
    /// The label is the text after the last ':' in the archetype name, or the whole name when it
    /// has no colon.
    /// </summary>
    private static Dictionary<string, object?> EnrichArchetypeRef(ArchetypeRef archetypeRef, World world)
    {
        var archetype = world.GetArchetypeById(archetypeRef.ArchetypeId);
        var escapedName = archetype.Name;
        
        var result = new Dictionary<string, object?>
        {
            ["typeId"] = escapedName,
            ["label"] = escapedName.Split(':').Last()
        };
        
        return result;
    }

    private static Dictionary<string, object?> EnrichEntityRef(EntityRef entityRef, World world)
    {
        var (archetype, row) = world.GetEntity(entityRef.EntityId);
        var escapedName = archetype.Name;
        
        var result = new Dictionary<string, object?>
        {
            ["entityId"] = entityRef.EntityId,
            ["typeId"] = escapedName,
            ["row"] = entityRef.Row
        };

        foreach (var (key, value) in NodePropertyReader.ReadEntries(world, archetype, row))
        {
            if (key == "@entity:Uri")
                result["entityId"] = value;
            else if (key == "@entity:Label")
                result["entityLabel"] = value;
            else
                result[key.Split(":").Last()] = value;
        }
        
        return result;
    }

    /// <summary>
    /// An edge with an entity of its own (EdgeEntityId of 0 or more) is enriched like a node;
    /// otherwise a map with a null entityId and the relationship type name is built. Both endpoints
    /// are enriched in full and added as startNode and endNode.
    /// </summary>
    private static Dictionary<string, object?> EnrichEdgeRef(EdgeRef edgeRef, World world)
    {
        var sourceLoc = world.GetLocation(edgeRef.SourceId);
        var targetLoc = world.GetLocation(edgeRef.TargetId);

        var sourceEnriched = EnrichEntityRef(new EntityRef(edgeRef.SourceId, sourceLoc.ArchetypeId, sourceLoc.Row), world);
        var targetEnriched = EnrichEntityRef(new EntityRef(edgeRef.TargetId, targetLoc.ArchetypeId, targetLoc.Row), world);

        var result = edgeRef.EdgeEntityId >= 0
            ? EnrichEntityRef(new EntityRef(edgeRef.EdgeEntityId,
                    world.GetLocation(edgeRef.EdgeEntityId).ArchetypeId,
                    world.GetLocation(edgeRef.EdgeEntityId).Row), world)
            : new Dictionary<string, object?>
            {
                ["entityId"] = null,
                ["typeId"] = world.GetRelTypeName(edgeRef.TypeId)
            };

        result["startNode"] = sourceEnriched;
        result["endNode"] = targetEnriched;

        return result;
    }

    /// <summary>
    /// Reorders the aggregated row (grouping keys, then aggregates) back into RETURN item order.
    /// For RETURN count(*) AS c, n the aggregated row is [n, c], and this projection reads column 1
    /// for c and column 0 for n.
    /// </summary>
    private PhysicalOperator PlanAggregationOutputProjection(IReadOnlyList<ReturnItem> items, PhysicalOperator input)
    {
        var aggSlots = BuildAggregationOutputSlots(items);
        var accessors = new List<Func<Row, ExecutionContext, ValueTask<object?>>>(items.Count);

        foreach (var item in items)
        {
            var name = GetProjectedName(item);
            var slot = aggSlots[name];
            Func<Row, ExecutionContext, ValueTask<object?>> acc;

            // A bare variable projected next to an aggregate is enriched here, just as a bare
            // variable in a plain RETURN is (PlanProjection), so the delivered type is the same.
            if (item.Expression is VariableExpression)
            {
                acc = (row, ctx) =>
                {
                    object? value = row[slot] switch
                    {
                        EntityRef entityRef => EnrichEntityRef(entityRef, ctx.World),
                        ArchetypeRef archetypeRef => EnrichArchetypeRef(archetypeRef, ctx.World),
                        EdgeRef edgeRef => EnrichEdgeRef(edgeRef, ctx.World),
                        var other => other
                    };

                    return ValueTask.FromResult(value);
                };
            }
            else
            {
                acc = (row, _) => ValueTask.FromResult<object?>(row[slot]);
            }

            accessors.Add(acc);
        }

        return new ProjectOperator(input, accessors);
    }

    /// <summary>
    /// Grouping keys and aggregates are each listed in item order, which is the column layout
    /// BuildAggregationOutputSlots assumes.
    /// </summary>
    private PhysicalOperator PlanAggregation(IReadOnlyList<ReturnItem> items, PhysicalOperator input)
    {
        var variableSlots = _ctx.GetVariableSlotsCopy();
        var groupKeys = new List<Func<Row, ExecutionContext, ValueTask<object?>>>();
        var aggregates = new List<(IAggregator, Func<Row, ExecutionContext, ValueTask<object?>>)>();

        foreach (var item in items)
        {
            if (IsAggregateExpression(item.Expression))
            {
                var (agg, valueSelector) = BuildAggregator(item.Expression, variableSlots);
                aggregates.Add((agg, valueSelector));
            }
            else
            {
                var compId = BuildPropertyComponentIds(item.Expression);
                var keySelector = _exprCompiler.Compile(item.Expression, variableSlots, compId, _ctx.NonEntityVariables);
                groupKeys.Add(keySelector);
            }
        }

        return new AggregationOperator(input, groupKeys, aggregates);
    }

    /// <summary>
    /// Returns an aggregator and the selector that feeds it one value per row. count(*) feeds the
    /// constant 1L for each row, count(DISTINCT x) uses a distinct counter, only the first argument
    /// of a call is used, and a call with no arguments is fed null.
    /// </summary>
    private (IAggregator Aggregator, Func<Row, ExecutionContext, ValueTask<object?>> ValueSelector)
        BuildAggregator(CypherExpression expr, Dictionary<string, int> variableSlots)
    {
        if (expr is CountStarExpression)
        {
            var accessor = new Func<Row, ExecutionContext, ValueTask<object?>>((row, _) => ValueTask.FromResult((object?)1L));
            return (new CountStarAggregator(), accessor);
        }

        if (expr is FunctionCallExpression fc)
        {
            var funcName = fc.FunctionName.ToLowerInvariant();

            var argExpr = fc.Arguments.Count > 0 ? fc.Arguments[0] : null;
            Func<Row, ExecutionContext, ValueTask<object?>> valueSelector;
            if (argExpr != null)
            {
                var compId = BuildPropertyComponentIds(argExpr);
                valueSelector = _exprCompiler.Compile(argExpr, variableSlots, compId, _ctx.NonEntityVariables);
            }
            else
            {
                valueSelector = (row, _) => ValueTask.FromResult<object?>(null);
            }

            IAggregator aggregator = funcName switch
            {
                "count" => fc.Distinct ? new CountDistinctAggregator() : new CountAggregator(),
                "sum" => new SumAggregator(),
                "avg" => new AvgAggregator(),
                "min" => new MinAggregator(),
                "max" => new MaxAggregator(),
                "collect" => new CollectAggregator(),
                _ => throw new NotSupportedException($"Aggregation function '{fc.FunctionName}' is not supported")
            };
            return (aggregator, valueSelector);
        }

        throw new NotSupportedException($"Cannot build aggregator for expression type {expr.GetType().Name}");
    }

    /// <summary>
    /// Projects or aggregates the WITH items, optionally removes duplicates, rebinds names to the
    /// output columns, and then applies its own WHERE, which therefore sees only the names the WITH
    /// exports.
    /// </summary>
    private PhysicalOperator PlanWith(WithClause with, PhysicalOperator input)
    {
        PhysicalOperator current;

        if (with.Items.Any(item => IsAggregateExpression(item.Expression)))
        {
            // Aggregating branch: grouping keys first, then aggregate values.
            current = PlanAggregation(with.Items, input);
        }
        else
        {
            // Projection branch: values are passed on as they are, without enrichment.
            current = PlanProjection(with.Items, input, enrichBareVariables: false);
        }

        if (with.Distinct)
        {
            var accessors = new List<Func<Row, ExecutionContext, ValueTask<object?>>>();
            for (var i = 0; i < with.Items.Count; i++)
            {
                var idx = i;
                accessors.Add((row, _) => ValueTask.FromResult<object?>(row[idx]));
            }
            current = new DistinctOperator(current, accessors);
        }

        // Every exported name is bound to its output slot, so later clauses can
        // refer to any name the WITH exports.
        ResetSlotsForWith(with.Items);

        if (with.Where is not null)
        {
            var variableSlots = _ctx.GetVariableSlotsCopy();
            var compId = BuildPropertyComponentIds(with.Where.Predicate);
            var predicate = _exprCompiler.CompilePredicate(with.Where.Predicate, variableSlots, compId, _ctx.NonEntityVariables);
            current = new FilterOperator(current, predicate);
        }

        return current;
    }

    /// <summary>
    /// Example: WITH n, count(*) AS c binds n to column 0 and c to column 1, and marks c non-entity
    /// while n stays an entity if it was one before.
    /// </summary>
    private void ResetSlotsForWith(IReadOnlyList<ReturnItem> items)
    {
        // A bare entity variable stays an entity; everything else, including a non-entity
        // variable, is a non-entity value after the WITH.
        var nonEntityNames = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            var name = GetProjectedName(items[i]);
            if (IsNonEntityProjection(items[i].Expression))
                nonEntityNames.Add(name);
        }

        _ctx.ResetNonEntityVariables(nonEntityNames);
        var aggSlots = items.Any(item => IsAggregateExpression(item.Expression))
            ? BuildAggregationOutputSlots(items)
            : null;

        for (var i = 0; i < items.Count; i++)
        {
            var name = GetProjectedName(items[i]);
            // Each exported name is bound to its output column. A projection keeps item order; an
            // aggregation puts the keys first, then the aggregates.
            _ctx.ForceSlot(name, aggSlots?[name] ?? i);
        }
    }

    /// <summary>
    /// Anything other than a bare variable counts as a non-entity value; a bare variable keeps
    /// whatever it was before.
    /// </summary>
    private bool IsNonEntityProjection(CypherExpression expr)
    {
        if (expr is not VariableExpression v)
            return true;
        return _ctx.NonEntityVariables.Contains(v.Name);
    }

    /// <summary>
    /// Sort keys are compiled against the slots bound now, before any projection narrows the row.
    /// </summary>
    private PhysicalOperator PlanOrderBy(OrderByClause orderBy, PhysicalOperator input)
    {
        var variableSlots = _ctx.GetVariableSlotsCopy();
        var orderInfos = new List<(Func<Row, ExecutionContext, ValueTask<object?>> Expr, bool Ascending)>();

        foreach (var sortItem in orderBy.Items)
        {
            var compId = BuildPropertyComponentIds(sortItem.Expression);
            var expr = _exprCompiler.Compile(sortItem.Expression, variableSlots, compId, _ctx.NonEntityVariables);
            orderInfos.Add((expr, sortItem.Ascending));
        }

        return new SortOperator(input, orderInfos);
    }

    /// <summary>
    /// The count is fixed at plan time from a literal or a parameter; any other expression throws.
    /// </summary>
    private PhysicalOperator PlanSkip(SkipClause skip, PhysicalOperator input)
    {
        var count = EvaluateConstantExpression(skip.Count);
        return new SkipOperator(input, count);
    }

    private PhysicalOperator PlanLimit(LimitClause limit, PhysicalOperator input)
    {
        var count = EvaluateConstantExpression(limit.Count);
        return new LimitOperator(input, count);
    }

    /// <summary>
    /// Only the top-level expression is inspected, so count(x) + 1 is an arithmetic expression here
    /// and is not treated as an aggregate.
    /// </summary>
    internal static bool IsAggregateExpression(CypherExpression expr)
    {
        return expr switch
        {
            FunctionCallExpression fc => AggregationFunctions.Contains(fc.FunctionName),
            CountStarExpression => true,
            _ => false
        };
    }

    /// <summary>
    /// Gathers, for every property an expression reads, the component id the compiler needs, keyed
    /// both by property name and by "variable.property".
    /// </summary>
    private Dictionary<string, int> BuildPropertyComponentIds(CypherExpression expr)
    {
        var result = new Dictionary<string, int>();
        CollectPropertyComponentIds(expr, result);
        return result;
    }

    private void CollectPropertyComponentIds(CypherExpression expr, Dictionary<string, int> result)
    {
        switch (expr)
        {
            // For n.age both "n.age" (resolved through the variable's registered label) and "age"
            // are recorded when they resolve; an unresolved name is left out, and the first entry
            // recorded for a key is kept.
            case PropertyAccessExpression { Object: VariableExpression varExpr } pae:
            {
                var qualKey = $"{varExpr.Name}.{pae.PropertyName}";
                if (!result.ContainsKey(qualKey))
                {
                    var qualComp = _ctx.ResolveComponentForVariable(varExpr.Name, pae.PropertyName);
                    if (qualComp is not null)
                        result[qualKey] = qualComp.Value;
                }

                if (!result.ContainsKey(pae.PropertyName))
                {
                    var compId = _ctx.ResolveComponent(pae.PropertyName);
                    if (compId is not null)
                        result[pae.PropertyName] = compId.Value;
                }

                CollectPropertyComponentIds(pae.Object, result);
                break;
            }
            case PropertyAccessExpression pae:
                if (!result.ContainsKey(pae.PropertyName))
                {
                    var compId = _ctx.ResolveComponent(pae.PropertyName);
                    if (compId is not null)
                        result[pae.PropertyName] = compId.Value;
                }

                CollectPropertyComponentIds(pae.Object, result);
                break;
            case ComparisonExpression cmp:
                CollectPropertyComponentIds(cmp.Left, result);
                CollectPropertyComponentIds(cmp.Right, result);
                break;
            case AndExpression andExpr:
                CollectPropertyComponentIds(andExpr.Left, result);
                CollectPropertyComponentIds(andExpr.Right, result);
                break;
            case OrExpression orExpr:
                CollectPropertyComponentIds(orExpr.Left, result);
                CollectPropertyComponentIds(orExpr.Right, result);
                break;
            case NotExpression notExpr:
                CollectPropertyComponentIds(notExpr.Operand, result);
                break;
            case IsNullExpression isNull:
                CollectPropertyComponentIds(isNull.Operand, result);
                break;
            case IsNotNullExpression isNotNull:
                CollectPropertyComponentIds(isNotNull.Operand, result);
                break;
            case IsTypeExpression isType:
                CollectPropertyComponentIds(isType.Operand, result);
                break;
            case IsInstanceExpression isInstance:
                CollectPropertyComponentIds(isInstance.Operand, result);
                break;
            // IS ANY carries no operand to search, so it adds nothing.
            case IsAnyExpression:
                break;
            case ArithmeticExpression arith:
                CollectPropertyComponentIds(arith.Left, result);
                CollectPropertyComponentIds(arith.Right, result);
                break;
            case UnaryMinusExpression neg:
                CollectPropertyComponentIds(neg.Operand, result);
                break;
            case FunctionCallExpression fc:
                foreach (var arg in fc.Arguments)
                    CollectPropertyComponentIds(arg, result);
                break;
            case StartsWithExpression sw:
                CollectPropertyComponentIds(sw.Value, result);
                CollectPropertyComponentIds(sw.Pattern, result);
                break;
            case EndsWithExpression ew:
                CollectPropertyComponentIds(ew.Value, result);
                CollectPropertyComponentIds(ew.Pattern, result);
                break;
            case ContainsExpression ce:
                CollectPropertyComponentIds(ce.Value, result);
                CollectPropertyComponentIds(ce.Pattern, result);
                break;
            case InExpression @in:
                CollectPropertyComponentIds(@in.Value, result);
                CollectPropertyComponentIds(@in.List, result);
                break;
            case ListExpression list:
                foreach (var elem in list.Elements)
                    CollectPropertyComponentIds(elem, result);
                break;
            case CaseExpression caseExpr:
                if (caseExpr.Subject != null)
                    CollectPropertyComponentIds(caseExpr.Subject, result);
                foreach (var (when, then) in caseExpr.Alternatives)
                {
                    CollectPropertyComponentIds(when, result);
                    CollectPropertyComponentIds(then, result);
                }

                if (caseExpr.Else != null)
                    CollectPropertyComponentIds(caseExpr.Else, result);
                break;
            case RegexExpression regex:
                CollectPropertyComponentIds(regex.Value, result);
                CollectPropertyComponentIds(regex.Pattern, result);
                break;
            case ListComprehensionExpression comp:
                CollectPropertyComponentIds(comp.List, result);
                if (comp.Predicate != null)
                    CollectPropertyComponentIds(comp.Predicate, result);
                if (comp.Projection != null)
                    CollectPropertyComponentIds(comp.Projection, result);
                break;
            case ListPredicateExpression pred:
                CollectPropertyComponentIds(pred.List, result);
                CollectPropertyComponentIds(pred.Predicate, result);
                break;
            // Only the bare property name is recorded here, never a variable-qualified key.
            case ValueAtExpression at:
                if (!result.ContainsKey(at.PropertyName))
                {
                    var compId = _ctx.ResolveComponent(at.PropertyName);
                    if (compId is not null)
                        result[at.PropertyName] = compId.Value;
                }

                CollectPropertyComponentIds(at.TimestampExpression, result);

                break;
        }
    }

    private static bool IsTypeScan(NodePattern node, WhereClause? where)
    {
        if (node.Variable == null || where == null)
            return false;

        return ExpressionContainsIsType(where.Predicate, node.Variable);
    }

    /// <summary>
    /// Only AND chains are searched: WHERE c IS TYPE AND c.x &gt; 1 returns true, while the same
    /// test under OR or NOT returns false.
    /// </summary>
    private static bool ExpressionContainsIsType(CypherExpression expr, string variableName)
    {
        switch (expr)
        {
            case IsTypeExpression { Operand: VariableExpression v } when v.Name == variableName:
                return true;
            case AndExpression andExpr:
                return ExpressionContainsIsType(andExpr.Left, variableName) ||
                       ExpressionContainsIsType(andExpr.Right, variableName);
            default:
                return false;
        }
    }

    /// <summary>
    /// Literals and parameters are the only accepted forms. Doubles are truncated toward zero (2.9
    /// becomes 2), a JSON number is read as Int64 when it fits and truncated from double otherwise,
    /// and any other parameter value goes through Convert.ToInt64.
    /// </summary>
    private long EvaluateConstantExpression(CypherExpression expr) => expr switch
    {
        LiteralExpression lit => lit.Value switch
        {
            long l => l,
            int i => i,
            double d => (long)d,
            _ => throw new NotSupportedException(
                $"SKIP/LIMIT expression must be a constant integer, got literal value type {lit.Value?.GetType().Name ?? "null"}")
        },
        ParameterExpression p =>
            (_parameters is not null && _parameters.TryGetValue(p.Name, out var v))
                ? v switch
                  {
                      long l => l,
                      int i => i,
                      double d => (long)d,
                      System.Text.Json.JsonElement je => je.ValueKind == System.Text.Json.JsonValueKind.Number
                          ? (je.TryGetInt64(out var l2) ? l2 : (long)je.GetDouble())
                          : throw new NotSupportedException(
                                $"SKIP/LIMIT parameter '${p.Name}' must be a numeric value, got JSON {je.ValueKind}"),
                      _ => Convert.ToInt64(v)
                  }
                : throw new NotSupportedException(
                      $"SKIP/LIMIT parameter '${p.Name}' was not provided"),
        _ => throw new NotSupportedException(
            $"SKIP/LIMIT expression must be a constant integer, got {expr.GetType().Name}")
    };

    /// <summary>
    /// An alias in ORDER BY is replaced by its projected name, and an expression equal (by the
    /// AST's Equals) to a returned expression is replaced by that item's projected name, so both
    /// resolve through the aggregated-row slot map. Unmatched sort items are kept as written.
    /// </summary>
    private static OrderByClause RewriteOrderByForAggregationOutput(
        OrderByClause orderBy, IReadOnlyList<ReturnItem> returnItems)
    {
        var aliasToOriginal = new Dictionary<CypherExpression, string>();
        var aliasToProjectionName = new Dictionary<string, string>();
        foreach (var item in returnItems)
        {
            var name = GetProjectedName(item);
            aliasToOriginal[item.Expression] = name;
            if (item.Alias != null)
                aliasToProjectionName[item.Alias] = name;
        }

        var rewritten = new List<SortItem>(orderBy.Items.Count);
        foreach (var sortItem in orderBy.Items)
        {
            var expr = sortItem.Expression;
            if (expr is VariableExpression v && aliasToProjectionName.TryGetValue(v.Name, out var projName))
            {
                expr = new VariableExpression(projName);
            }
            else if (aliasToOriginal.TryGetValue(expr, out var origName))
            {
                expr = new VariableExpression(origName);
            }

            rewritten.Add(new SortItem(expr, sortItem.Ascending));
        }

        return new OrderByClause(rewritten);
    }

    /// <summary>
    /// The non-aggregate sort runs before projection, where aliases do not exist yet, so each alias
    /// is replaced by its expression: RETURN n.name AS nm ORDER BY nm sorts on n.name. With no
    /// aliases the clause itself is returned.
    /// </summary>
    private static OrderByClause ResolveOrderByAliases(OrderByClause orderBy, IReadOnlyList<ReturnItem> returnItems)
    {
        var aliasMap = new Dictionary<string, CypherExpression>();
        foreach (var item in returnItems)
        {
            if (item.Alias != null)
                aliasMap[item.Alias] = item.Expression;
        }

        if (aliasMap.Count == 0)
            return orderBy;

        var rewritten = new List<SortItem>();
        foreach (var sortItem in orderBy.Items)
        {
            if (sortItem.Expression is VariableExpression v && aliasMap.TryGetValue(v.Name, out var resolved))
                rewritten.Add(new SortItem(resolved, sortItem.Ascending));
            else
                rewritten.Add(sortItem);
        }

        return new OrderByClause(rewritten);
    }

    /// <summary>
    /// The name under which an item is exported: its alias, or text derived from its expression,
    /// such as "n.name", "count(n.age)" or "count(*)". Two items with the same name share one key
    /// in every name-keyed map built from these names.
    /// </summary>
    private static string GetProjectedName(ReturnItem item)
    {
        if (item.Alias is not null)
            return item.Alias;

        return item.Expression switch
        {
            VariableExpression v => v.Name,
            PropertyAccessExpression p => GetExpressionName(p.Object) + "." + p.PropertyName,
            FunctionCallExpression fc => fc.FunctionName + "(" +
                                         string.Join(", ", fc.Arguments.Select(GetExpressionName)) + ")",
            CountStarExpression => "count(*)",
            _ => item.Expression.ToString() ?? "expr"
        };
    }

    private static string GetExpressionName(CypherExpression expr) => expr switch
    {
        VariableExpression v => v.Name,
        PropertyAccessExpression p => GetExpressionName(p.Object) + "." + p.PropertyName,
        _ => expr.ToString() ?? "expr"
    };
}
