using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine;

public sealed class CalculatedRangeResolver
{
    private readonly World                   _world;
    private readonly IFunctionRegistry       _functionRegistry;
    private readonly IPropertyRetrievalService _retrieval;

    /// <summary>
    /// Logical <c>field</c> name used by the synthetic per-sample point
    /// when we wrap a scalar strategy output as a compound (see the
    /// scalar-wrap branch below). The time axis of the resulting
    /// compound descriptor honours this name, which is what
    /// <see cref="RangeRetrievalResult.TryGetTimestampTicks(CompoundValue, string)"/>
    /// uses when looking up a candidate's sample comparison time.
    /// </summary>
    private const string ScalarRangeAxisField = "Timestamp";
    private const string ScalarRangeValueField = "Value";

    /// <summary>
    /// Synthetic compound-type URI used by the scalar-wrap path. Distinct
    /// from any real schema URI.
    /// </summary>
    private const string ScalarRangeCompoundUri = "urn:atlas:synthetic:calculated-scalar-range";

    public CalculatedRangeResolver(
        World world,
        IFunctionRegistry functionRegistry,
        IPropertyRetrievalService retrieval)
    {
        _world = world;
        _functionRegistry = functionRegistry;
        _retrieval = retrieval;
    }

    public async ValueTask<RangeRetrievalResult> ResolveAsync(
        int entityId,
        Archetype strategyArchetype,
        int strategyRow,
        int outputComponentId,
        PushdownRequest request,
        HashSet<(int entityId, int componentId)> visitedDeps,
        CancellationToken ct,
        long? forceAnchor = null)
    {
        Archetype outputArchetype = _world.GetEntityArchetype(entityId);

        if (!_world.Components.TryGetId("@strategy:functionUri", out int functionUriCompId))
            return Empty();
        string? functionUri =
            strategyArchetype.GetColumnUntyped(functionUriCompId)?.GetBoxed(strategyRow) as string;
        if (functionUri is null) return Empty();

        Func<Dictionary<string, object>, object?>? fn =
            _functionRegistry.TryGetDelegate(functionUri);
        if (fn is null) return Empty();

        if (!_world.TryGetFieldProvenance(out FieldProvenanceIndex index))
        {
            return Empty();
        }

        FunctionMode mode = index.GetFunctionMode(functionUri);
        IReadOnlyList<StrategyArgument> args =
            ReadStrategyArguments(strategyArchetype, strategyRow);

        // Outer-request rewriting (per-input):
        //
        //   1) Build edge-map per parameter: (paramName -> outputField -> inputField).
        //   2) For each driving PropRef argument, rewrite the outer request
        //      against that parameter's edge-map so per-input pushdown can
        //      prune. The residual filter narrows further afterwards.
        //   3) Per-parameter recursive retrieval lets the inner query push
        //      down across nested strategy chains.
        //   4) Cycle detection is shared across all per-parameter resolves
        //      so a true mutual recursion still throws; sibling parameters
        //      do NOT falsely collide because each `Add` is paired with a
        //      `Remove` once the per-parameter resolves complete.

        // Pre-pass, partition PropRef arguments into:
        //   (a) scalar inputs — values we'll sample once at
        //       SamplingTime, no per-input retrieval;
        //   (b) recursive inputs — compound outputs or strategy
        //       outputs that need their own per-input retrieval.
        var perInputResults = new Dictionary<string, RangeRetrievalResult>();
        var perInputArgs    = new Dictionary<string, StrategyArgument>();
        var resolverTasks   = new List<Task<(string paramName, RangeRetrievalResult result)>>();
        var visitedThisCall = new List<(int, int)>();
        var scalarInputs    = new Dictionary<string, (int entityId, int componentId)>();

        foreach (StrategyArgument arg in args)
        {
            perInputArgs[arg.ParameterName] = arg;
            if (arg.Source is not PropRefArgSource propRef) continue;

            if (!_world.Components.TryGetId(propRef.PropertyUri, out int inputCompId))
                continue;
            int inputEntityId = entityId;
            if (propRef.InstanceUri is not null &&
                !_world.UriToEntityIndex.TryGetValue(propRef.InstanceUri, out inputEntityId))
                continue;

            // Tier (a): scalar source — sample once at SamplingTime,
            // no per-input retrieval.
            if (!_world.IsCompoundPropertyUri(inputCompId) &&
                _world.TryGetScalarPropertyRange(_world.GetEntityArchetype(inputEntityId), inputCompId) is not null)
            {
                scalarInputs[arg.ParameterName] = (inputEntityId, inputCompId);
                continue;
            }

            // Tier (b): recursive.
            var key = (entityId: inputEntityId, componentId: inputCompId);
            // Add returns false when this (entity, component) is already being resolved further up
            // the recursion, so revisiting it here means the chain loops back on itself.
            // A sibling parameter that already added this key in this call is not a cycle.
            if (!visitedThisCall.Contains(key) && !visitedDeps.Add(key))
            {
                throw new InvalidOperationException(
                    $"Circular calculated-range dependency detected resolving " +
                    $"'{propRef.PropertyUri}' on entity {inputEntityId}.");
            }
            // Only keys this call added are recorded, so the finally block below removes exactly
            // these and leaves entries owned by outer callers in place.
            visitedThisCall.Add(key);

            // Per-parameter request rewriting: driving inputs get the outer
            // request rewritten against their edge-map so the recursive
            // retrieval can prune; all other inputs get no request.
            ParameterMode parameterMode = index.ClassifyParameter(functionUri, arg.ParameterName);
            // Non-driving (combining) inputs receive the whole input list, so narrowing their
            // retrieval by the outer filter would change what the function sees.
            PushdownRequest perParamRequest = parameterMode == ParameterMode.PointAligned
                ? RewriteRequestForParameter(functionUri, arg.ParameterName, request, index)
                : PushdownRequest.Empty;

            resolverTasks.Add(ResolvePerInputAsync(
                arg.ParameterName, inputEntityId, inputCompId, perParamRequest, ct));
        }

        try
        {
            (string paramName, RangeRetrievalResult result)[] resolved =
                await Task.WhenAll(resolverTasks);
            foreach ((string paramName, RangeRetrievalResult result) in resolved)
                perInputResults[paramName] = result;
        }
        finally
        {
            // Removal runs even when a per-input resolve throws or is cancelled, so a failed
            // branch never leaves stale keys that would make a later sibling look circular.
            foreach ((int, int) key in visitedThisCall)
                visitedDeps.Remove(key);
        }

        // Compute the normalization-anchor timeline:
        //
        //   * WholeHistory: union of anchor-contributing input candidate
        //     times, plus the forced anchor when one is given.
        //   * SingleRow: the single sampling time derived from the request.
        //
        // The residual downstream (Filter / Sort / Limit / Skip) keeps
        // enforcing the user's predicate after the materialised output set
        // is built.
        long[] normalizationAnchors;
        if (mode == FunctionMode.MultiRow)
        {
            // Only PropRef parameters with an edge flagged as contributing to the normalization
            // anchor add times, and only inputs that were actually retrieved (scalar inputs are
            // never in perInputResults).
            IEnumerable<long> inputAnchors = args
                .Where(a => a.Source is PropRefArgSource)
                .Where(a => HasContributingEdge(index, functionUri, a.ParameterName))
                .Select(a => a.ParameterName)
                .Where(p => perInputResults.ContainsKey(p))
                .SelectMany(p => perInputResults[p].Values
                    .Select(v => RangeRetrievalResult.TryGetTimestampTicks(v, perInputResults[p].TimeAxisField, out long t) ? (long?)t : null)
                    .Where(t => t is not null)
                    .Select(t => t!.Value));

            if (forceAnchor is { } forced)
                inputAnchors = inputAnchors.Append(forced);

            // Distinct and ascending order give one evaluation per timestamp in time order; for
            // example input times {5, 3, 5} plus a forced anchor 4 give anchors [3, 4, 5].
            normalizationAnchors = inputAnchors.Distinct().OrderBy(t => t).ToArray();
        }
        else
        {
            // SingleRow mode evaluates the function exactly once, at the request's sampling time.
            normalizationAnchors = new[] { ResolveSingleRowSamplingT(request) };
        }

        // Tier (a) pre-pass — sample-and-hold each scalar input ONCE at
        // SamplingTime. The resolved value is bound into per-anchor
        // `inputParams` in the scalar branch below.
        var scalarValues = new Dictionary<string, object?>(scalarInputs.Count);
        if (scalarInputs.Count > 0)
        {
            // Scalar inputs are sampled at the SingleRow sampling time even in WholeHistory mode,
            // so every anchor sees the same held value.
            long samplingT = ResolveSingleRowSamplingT(request);
            foreach (var kv in scalarInputs)
            {
                (string paramName, (int scalarEntityId, int scalarCompId)) = kv;
                scalarValues[paramName] = await _retrieval.ResolveAtAsync(scalarEntityId, scalarCompId, samplingT, ct);
            }
        }

        // Per-anchor function evaluation.
        var results = new List<CompoundValue>(normalizationAnchors.Length);
        foreach (long t in normalizationAnchors)
        {
            ct.ThrowIfCancellationRequested();

            // Capacity allows one extra slot for the anchor parameter added in WholeHistory mode.
            var inputParams = new Dictionary<string, object?>(perInputArgs.Count + 1);
            if (mode == FunctionMode.MultiRow)
            {
                // The anchor is passed under a name derived from the function URI, so it cannot
                // collide with a declared parameter name unless one is spelled the same way.
                string anchorParamName = functionUri + "/param/anchor";
                inputParams[anchorParamName] = t;
            }

            foreach (StrategyArgument arg in args)
            {
                switch (arg.Source)
                {
                    case LiteralArgSource lit:
                        inputParams[arg.ParameterName] = lit.Value;
                        break;

                    case PropRefArgSource:
                        // Tier (a): scalar — already sampled; just bind.
                        if (scalarValues.TryGetValue(arg.ParameterName, out object? scalarValue))
                        {
                            inputParams[arg.ParameterName] = scalarValue;
                            break;
                        }

                        ParameterMode paramMode = index.ClassifyParameter(functionUri, arg.ParameterName);
                        RangeRetrievalResult? perInput =
                            perInputResults.GetValueOrDefault(arg.ParameterName);
                        if (paramMode == ParameterMode.PointAligned)
                        {
                            // Sample-and-hold against this anchor.
                            inputParams[arg.ParameterName] = perInput?.SampleAt(t);
                        }
                        else
                        {
                            // Combining — pass the full input list.
                            inputParams[arg.ParameterName] = perInput?.Values
                                                           ?? (object?)Array.Empty<CompoundValue>();
                        }
                        break;
                }
            }

            // A null return drops this anchor from the output, so the result can hold fewer
            // samples than there are anchors.
            object? raw = fn(inputParams);
            if (raw is CompoundValue cv)
            {
                // Function output already packaged as CompoundValue. Use as-is.
                results.Add(cv);
            }
            else if (raw is not null)
            {
                // Non-CompoundValue output. Try compound-wrap first, then fall
                // back to the scalar-as-Timestamp+Value wrap.
                CompoundValue? wrapped = TryWrapAsCompoundValue(raw, outputArchetype, outputComponentId)
                    ?? WrapScalarAsDatedPoint(raw, outputArchetype, outputComponentId, t);
                if (wrapped is not null)
                    results.Add(wrapped);
            }
        }

        // Compute the residual (un-covered predicate fragment) for the
        // downstream filter. SortKeys / Limit / Skip stay whole on the
        // residual: those are evaluated on the OUTPUT row set (after
        // Filter), so they cannot be safely narrowed at the input side.
        // Predicate is the one fragment that can be split.
        PushdownResidual residual = BuildResidual(request, functionUri, index);

        string? outputTimeAxisField = _world.GetCompoundPropertyType(
            outputArchetype, outputComponentId)?.TimeAxisFieldName;
        // Scalar-wrap produces synthetic points — fall back to the same
        // axis name the wrap helper uses on the descriptor.
        outputTimeAxisField ??= results.Count > 0 ? ScalarRangeAxisField : null;

        return new RangeRetrievalResult(results, residual, outputTimeAxisField);
    }

    private async Task<(string paramName, RangeRetrievalResult result)> ResolvePerInputAsync(
        string paramName,
        int inputEntityId,
        int inputCompId,
        PushdownRequest request,
        CancellationToken ct)
    {
        RangeRetrievalResult result =
            await _retrieval.ResolveRangeAsync(inputEntityId, inputCompId, request, ct);
        return (paramName, result);
    }

    private static RangeRetrievalResult Empty() =>
        new(Array.Empty<CompoundValue>(), PushdownResidual.Empty, null);

    private IReadOnlyList<StrategyArgument> ReadStrategyArguments(
        Archetype strategyArchetype, int strategyRow)
    {
        if (!_world.Components.TryGetId("@strategy:arguments", out int argsCompId))
            return Array.Empty<StrategyArgument>();
        return strategyArchetype.GetColumnUntyped(argsCompId)?.GetBoxed(strategyRow)
             as IReadOnlyList<StrategyArgument>
            ?? Array.Empty<StrategyArgument>();
    }

    /// <summary>
    /// Rewrites the user's outer <paramref name="outerRequest"/> against the
    /// edge-map of the named parameter.
    /// </summary>
    /// <remarks>
    /// The user's outer <c>WHERE / ORDER BY</c> fragment was written against
    /// the strategy's <em>output</em> fields. The inner retriever must see it
    /// in terms of the <em>input</em>'s fields.
    ///
    /// The rewrite uses <see cref="FieldProvenanceIndex"/>: for each
    /// outer-output reference <c>Position.x</c>, the index says
    /// "<c>Position.x</c> ← <c>PositionHistory.x</c>". We rewrite to
    /// <c>PositionHistory.x</c> before recursing.
    ///
    /// References to output fields with no edge for this parameter are
    /// dropped. Dotted references keep their tail intact: the first segment
    /// is mapped to the input's field path and the rest of the chain is
    /// appended. Limit and Skip are not forwarded.
    /// </remarks>
    private static PushdownRequest RewriteRequestForParameter(
        string functionUri,
        string parameterName,
        PushdownRequest outerRequest,
        FieldProvenanceIndex index)
    {
        // Build the per-parameter output→input path map. A later edge for
        // the same output field replaces an earlier one.
        var pathMap = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        // The edge list is scanned for every parameter rewrite, so the cost grows with the total
        // number of edges across all functions.
        foreach ((string fn, string outField, FieldProvenanceEdge edge) in index.AllEdges())
        {
            if (fn != functionUri) continue;
            if (edge.ParameterName != parameterName) continue;
            // Path is stored dot-joined; split for easier merging.
            pathMap[outField] = SplitPath(edge.InputFieldPath);
        }

        // No edges for this parameter → nothing to push down.
        if (pathMap.Count == 0) return PushdownRequest.Empty;

        PushdownPredicate? rewrittenPred = outerRequest.Predicate is null
            ? null
            : RewritePredicate(outerRequest.Predicate, pathMap);

        var rewrittenSort = new List<PushdownSortKey>(outerRequest.SortKeys.Count);
        foreach (PushdownSortKey key in outerRequest.SortKeys)
        {
            if (TryRewriteFieldRef(key.Field, pathMap, out FieldRefExpr? newField))
                rewrittenSort.Add(new PushdownSortKey(newField!, key.Direction));
            // Sort key referencing a non-surviving field is dropped.
        }

        // Limit and Skip count output rows, and an input row does not correspond one-to-one with
        // an output row, so forwarding them could cut away inputs that an output needs.
        return new PushdownRequest(rewrittenPred, rewrittenSort, Limit: null, Skip: null);
    }

    private static PushdownPredicate? RewritePredicate(
        PushdownPredicate predicate,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathMap) =>
        predicate switch
        {
            AndPredicate and =>
                CollectAndRewrite(and.Children, pathMap, includeAnd: true),
            // OR groups: if ANY child fails to rewrite, the entire OR
            // group is dropped.
            OrPredicate @or when @or.Children.Count > 0 =>
                CollectOrRewrite(@or.Children, pathMap),
            NotPredicate not when not.Child is not null && IsFullyRewritable(not.Child, pathMap) =>
                RewritePredicate(not.Child, pathMap) is { } r
                    ? new NotPredicate(r)
                    : null,
            ComparePredicate cmp =>
                RewriteCompare(cmp, pathMap),
            _ => null,
        };

    private static bool IsFullyRewritable(
        PushdownPredicate predicate,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathMap) =>
        predicate switch
        {
            AndPredicate and => and.Children.All(c => IsFullyRewritable(c, pathMap)),
            OrPredicate @or => @or.Children.Count > 0 && @or.Children.All(c => IsFullyRewritable(c, pathMap)),
            NotPredicate not => not.Child is not null && IsFullyRewritable(not.Child, pathMap),
            ComparePredicate cmp => RewriteCompare(cmp, pathMap) is not null,
            _ => false,
        };

    private static PushdownPredicate? CollectAndRewrite(
        IReadOnlyList<PushdownPredicate> children,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathMap,
        bool includeAnd)
    {
        var rewritten = new List<PushdownPredicate>(children.Count);
        foreach (PushdownPredicate child in children)
        {
            PushdownPredicate? r = RewritePredicate(child, pathMap);
            if (r is not null) rewritten.Add(r);
        }
        // With includeAnd false, two or more surviving children return null, so only a single
        // child could be kept.
        return rewritten.Count switch
        {
            0 => null,
            1 => rewritten[0],
            _ when includeAnd => new AndPredicate(rewritten),
            _ => null,
        };
    }

    private static PushdownPredicate? CollectOrRewrite(
        IReadOnlyList<PushdownPredicate> children,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathMap)
    {
        // OR semantics: any child we drop means the disjunction no longer
        // covers the original; we must drop the whole OR so recursion
        // through the input doesn't silently exclude rows the user
        // expected to see.
        var rewritten = new List<PushdownPredicate>(children.Count);
        foreach (PushdownPredicate child in children)
        {
            PushdownPredicate? r = RewritePredicate(child, pathMap);
            // Returning null on the first failure also ends the loop early.
            if (r is null) return null;
            rewritten.Add(r);
        }
        return rewritten.Count switch
        {
            0 => null,
            1 => rewritten[0],
            _ => new OrPredicate(rewritten),
        };
    }

    private static PushdownPredicate? RewriteCompare(
        ComparePredicate cmp,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathMap)
    {
        PushdownExpr? left = RewriteExpr(cmp.Left, pathMap);
        PushdownExpr? right = RewriteExpr(cmp.Right, pathMap);
        return left is null || right is null
            ? null
            : new ComparePredicate(cmp.Op, left, right);
    }

    private static PushdownExpr? RewriteExpr(
        PushdownExpr expr,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathMap) =>
        expr switch
        {
            FieldRefExpr field => TryRewriteFieldRef(field, pathMap, out FieldRefExpr? r) ? r : null,
            _ => expr,
        };

    private static bool TryRewriteFieldRef(
        FieldRefExpr field,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathMap,
        out FieldRefExpr rewritten)
    {
        rewritten = field;
        // An empty path has no head to map and is treated as unrewritable.
        if (field.Path.Count == 0) return false;
        string head = field.Path[0];
        if (!pathMap.TryGetValue(head, out IReadOnlyList<string>? mappedHead)) return false;

        if (field.Path.Count == 1)
        {
            rewritten = new FieldRefExpr(mappedHead);
            return true;
        }

        // Compound access — map the head and keep the tail intact.
        var combined = new List<string>(mappedHead.Count + field.Path.Count - 1);
        combined.AddRange(mappedHead);
        for (int i = 1; i < field.Path.Count; i++) combined.Add(field.Path[i]);
        rewritten = new FieldRefExpr(combined);
        return true;
    }

    private static IReadOnlyList<string> SplitPath(string dottedPath)
    {
        if (string.IsNullOrEmpty(dottedPath)) return Array.Empty<string>();
        // RemoveEmptyEntries makes "a..b" map to [a, b], and an all-dots path maps to an empty
        // path.
        return dottedPath.Split('.', StringSplitOptions.RemoveEmptyEntries);
    }

    private static bool HasContributingEdge(
        FieldProvenanceIndex index, string functionUri, string parameterName)
    {
        foreach ((string fn, _, FieldProvenanceEdge edge) in index.AllEdges())
        {
            if (fn != functionUri) continue;
            if (edge.ParameterName != parameterName) continue;
            if (edge.ContributesToNormalizationAnchor) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the sampling timestamp (in UTC ticks) for the SingleRow
    /// path: the most restrictive upper bound on <c>Timestamp</c> found
    /// in the request's predicate, or the current time when the request
    /// has no predicate or no such upper bound.
    /// </summary>
    private static long ResolveSingleRowSamplingT(PushdownRequest request)
    {
        if (request.Predicate is null) return DateTime.UtcNow.Ticks;
        return TryFindUpperBoundTicks(request.Predicate, out long ticks)
            ? ticks
            : DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// Walks a <see cref="PushdownPredicate"/> tree to find the most
    /// restrictive upper-bound on the <c>Timestamp</c> field
    /// (i.e. the largest T such that any row matching the
    /// predicate has Timestamp ≤ T). Returns <c>false</c> when the
    /// predicate has no upper-bound.
    /// </summary>
    /// <remarks>
    /// Recognises the four leaf shapes <c>{field op literal}</c>
    /// with <c>op ∈ { LessThanOrEqual, LessThan }</c> (sets the
    /// upper bound to the literal verbatim) and
    /// <c>{literal op field}</c> with <c>op ∈
    /// { GreaterThanOrEqual, GreaterThan }</c> (sets the upper
    /// bound to the literal verbatim, by symmetry). Compound
    /// <see cref="AndPredicate"/> chains recurse over children;
    /// takes the minimum (most restrictive) match across children.
    /// <see cref="OrPredicate"/> / <see cref="NotPredicate"/> are
    /// NOT recursed — they don't preserve upper-bound semantics
    /// (OR creates a union; NOT inverts).
    /// </remarks>
    private static bool TryFindUpperBoundTicks(
        PushdownPredicate predicate,
        out long ticks)
    {
        ticks = 0L;
        switch (predicate)
        {
            case AndPredicate and:
                // The starting value is never returned; found guards it, so an AND with no bounded
                // child reports no bound.
                long min = long.MinValue;
                bool found = false;
                foreach (PushdownPredicate child in and.Children)
                {
                    if (TryFindUpperBoundTicks(child, out long childTicks))
                    {
                        if (!found || childTicks < min)
                        {
                            min = childTicks;
                            found = true;
                        }
                    }
                }
                if (found) { ticks = min; return true; }
                return false;

            case ComparePredicate { Op: PushdownCompareOp.Lte or PushdownCompareOp.Lt } cmp
                when cmp.Left is FieldRefExpr f
                  && f.Path.Count == 1
                  && string.Equals(f.Path[0], ScalarRangeAxisField, StringComparison.Ordinal):
                return TryExtractTicks(cmp.Right, out ticks);

            case ComparePredicate { Op: PushdownCompareOp.Gte or PushdownCompareOp.Gt } cmp
                when cmp.Right is FieldRefExpr f
                  && f.Path.Count == 1
                  && string.Equals(f.Path[0], ScalarRangeAxisField, StringComparison.Ordinal):
                return TryExtractTicks(cmp.Left, out ticks);

            default:
                return false;
        }
    }

    private static bool TryExtractTicks(PushdownExpr expr, out long ticks)
    {
        ticks = 0L;
        switch (expr)
        {
            case DateTimeLiteralExpr dt:
                ticks = dt.Ticks;
                return true;
            // A long literal is taken directly as ticks, with no unit conversion.
            case LongLiteralExpr lg:
                ticks = lg.Value;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Wraps a function delegate output as a <see cref="CompoundValue"/>
    /// using the output strategy's
    /// <see cref="CompoundTypeDescriptor"/>. Two delegate-return shapes
    /// are supported:
    /// <list type="bullet">
    ///   <item><description>
    ///     A dictionary keyed by field name, mapped positionally against
    ///     the descriptor's field layout.
    ///   </description></item>
    ///   <item><description>
    ///     An instance of the descriptor's
    ///     <see cref="CompoundTypeDescriptor.GeneratedClrType"/>; we
    ///     read its named properties using the descriptor's
    ///     <see cref="CompoundTypeDescriptor.FieldGetters"/> table.
    ///   </description></item>
    /// </list>
    /// Returns <c>null</c> when the output is not a registered compound or
    /// has neither shape; <see cref="ResolveAsync"/> then falls back to
    /// <see cref="WrapScalarAsDatedPoint"/>.
    /// </summary>
    private CompoundValue? TryWrapAsCompoundValue(
        object output,
        Archetype outputArchetype,
        int outputComponentId)
    {
        CompoundTypeDescriptor? descriptor =
            _world.GetCompoundPropertyType(outputArchetype, outputComponentId);
        if (descriptor is null)
        {
            // Output isn't registered as a compound — can't wrap into CompoundValue.
            return null;
        }

        if (output is System.Collections.IDictionary dict)
        {
            var fieldValues = new object?[descriptor.Fields.Length];
            for (int i = 0; i < descriptor.Fields.Length; i++)
                fieldValues[i] = dict.Contains(descriptor.Fields[i].Name)
                    ? dict[descriptor.Fields[i].Name]
                    : null;
            return new CompoundValue(descriptor, fieldValues);
        }

        if (descriptor.FieldGetters is not null &&
            descriptor.GeneratedClrType is not null &&
            descriptor.GeneratedClrType.IsInstanceOfType(output))
        {
            // Read each named field via the pre-compiled getter; the getter
            // table is keyed by field name.
            var fieldValues = new object?[descriptor.Fields.Length];
            for (int i = 0; i < descriptor.Fields.Length; i++)
            {
                string fieldName = descriptor.Fields[i].Name;
                // Fields without a getter are set to null rather than failing.
                fieldValues[i] = descriptor.FieldGetters.TryGetValue(fieldName, out Func<object, object?>? getter)
                    ? getter(output)
                    : null;
            }
            return new CompoundValue(descriptor, fieldValues);
        }

        return null;
    }

    /// <summary>
    /// Wraps a scalar (non-compound) output value as a
    /// synthetic (Timestamp, Value) compound so downstream consumers
    /// see a time-tagged sample stream instead of raw scalars.
    /// </summary>
    private CompoundValue? WrapScalarAsDatedPoint(
        object output,
        Archetype outputArchetype,
        int outputComponentId,
        long anchorTicks)
    {
        // If the output is declared as a compound, don't wrap it as a
        // scalar point.
        if (_world.GetCompoundPropertyType(outputArchetype, outputComponentId) is not null)
            return null;

        // Drive the value-type URI off the source output's RDFS.range when
        // present; otherwise infer from the CLR runtime type.
        string valueTypeUri = _world.TryGetScalarPropertyRange(
                outputArchetype, outputComponentId)
            ?? XsdUriForClrLiteral(output);
        // When the range URI has no known CLR type, the output's runtime type is declared as the
        // value field type.
        Type valueRuntimeType = XsdTypes.GetPublicClrType(valueTypeUri) ?? output.GetType();

        const string compoundUri = ScalarRangeCompoundUri;
        var descriptor = new CompoundTypeDescriptor(
            compoundUri,
            new[]
            {
                new CompoundFieldDescriptor(
                    ScalarRangeAxisField, typeof(long),
                    "http://www.w3.org/2001/XMLSchema#long",
                    null, true),
                new CompoundFieldDescriptor(
                    ScalarRangeValueField, valueRuntimeType,
                    valueTypeUri,
                    null, false),
            });
        // The timestamp is the anchor the function ran at, not a time taken from any input.
        return new CompoundValue(descriptor, new object?[] { anchorTicks, output });
    }

    /// <summary>
    /// Picks an XSD scalar URI from the runtime CLR type of a strategy
    /// output, used when the strategy has no declared
    /// <c>RDFS.range</c>. Falls back to <c>xsd:string</c> for unknown
    /// types.
    /// </summary>
    private static string XsdUriForClrLiteral(object value) =>
        value switch
        {
            double   => "http://www.w3.org/2001/XMLSchema#double",
            float    => "http://www.w3.org/2001/XMLSchema#float",
            int      => "http://www.w3.org/2001/XMLSchema#int",
            long     => "http://www.w3.org/2001/XMLSchema#long",
            bool     => "http://www.w3.org/2001/XMLSchema#boolean",
            DateTime => "http://www.w3.org/2001/XMLSchema#dateTime",
            _        => "http://www.w3.org/2001/XMLSchema#string",
        };

    /// <summary>
    /// Computes the post-pushdown residual for this strategy execution.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The shape of the user's outer request is in terms of the
    /// strategy's <b>output</b> fields. The residual carries the
    /// <i>uncovered</i> remainder: the fragment whose references don't
    /// all map to an output field that has a provenance edge for this
    /// function. The downstream materializer applies it as a final
    /// Filter / Sort / Limit / Skip over the output sample set.
    /// </para>
    /// <list type="bullet">
    ///   <item><description>
    ///     Output <c>{ x, y, z }</c> ← Position.{ x, y, z }.
    ///   </description></item>
    ///   <item><description>
    ///     User predicate <c>Velocity.x ≥ 0 AND Velocity.y ≥ 0 AND
    ///     Velocity.z ≥ 0 OR Timestamp &gt;= T</c>: the Timestamp leaf
    ///     references an uncovered output field, so the whole OR group
    ///     stays uncovered. Residual = full predicate.
    ///   </description></item>
    ///   <item><description>
    ///     User predicate <c>Velocity.x &gt;= 0 AND Velocity.y &gt;= 0
    ///     AND Velocity.z &gt;= 0</c>: every leaf is covered. Residual
    ///     Predicate = null. Outer Sort/Limit/Skip stay whole because they
    ///     reference output rows which we cannot prune at the input side.
    ///   </description></item>
    /// </list>
    /// </remarks>
    private static PushdownResidual BuildResidual(
        PushdownRequest outerRequest,
        string functionUri,
        FieldProvenanceIndex index)
    {
        // An empty request has no predicate, sort keys, limit or skip, so there is nothing left
        // over.
        if (outerRequest.IsEmpty) return PushdownResidual.Empty;

        var coveredOutputFields = new HashSet<string>(StringComparer.Ordinal);
        // Only driving (point-aligned) parameters receive a rewritten request, so a field counts as covered
        // when any driving parameter has an edge for it.
        foreach ((string fn, string outField, FieldProvenanceEdge edge) in index.AllEdges())
        {
            if (!string.Equals(fn, functionUri, StringComparison.Ordinal)) continue;
            if (index.ClassifyParameter(functionUri, edge.ParameterName) != ParameterMode.PointAligned) continue;
            coveredOutputFields.Add(outField);
        }

        PushdownPredicate? uncovered = outerRequest.Predicate is null
            ? null
            : ExtractUncoveredPredicate(outerRequest.Predicate, coveredOutputFields);

        // Sort, Limit and Skip are always passed through as they are, since they apply to output
        // rows.
        return new PushdownResidual(uncovered, outerRequest.SortKeys,
            outerRequest.Limit, outerRequest.Skip);
    }

    private static PushdownPredicate? ExtractUncoveredPredicate(
        PushdownPredicate predicate,
        IReadOnlySet<string> coveredOutputFields) =>
        predicate switch
        {
            // AND: keep only children that fail to be fully covered.
            AndPredicate and =>
                CollectUncovered(and.Children, coveredOutputFields),

            // OR: all-or-nothing — if any child is uncovered, the whole OR
            // group is uncovered.
            OrPredicate or =>
                CollectOrUncovered(or, coveredOutputFields),

            // NOT: pass through iff its child is uncovered.
            NotPredicate not =>
                not.Child is not null &&
                ExtractUncoveredPredicate(not.Child, coveredOutputFields) is not null
                    ? not
                    : null,

            // Compare: covered if BOTH operands reference only covered
            // output fields (literals are trivially covered).
            ComparePredicate cmp =>
                !IsCovered(cmp.Left, coveredOutputFields) ||
                !IsCovered(cmp.Right, coveredOutputFields)
                    ? cmp
                    : null,

            // Other leaves are un-interpretable; keep them un-pushed.
            _ => predicate,
        };

    // Drop the entire group when every child is covered.
    private static PushdownPredicate? CollectUncovered(
        IReadOnlyList<PushdownPredicate> children,
        IReadOnlySet<string> coveredOutputFields)
    {
        var keep = new List<PushdownPredicate>(children.Count);
        foreach (PushdownPredicate child in children)
        {
            PushdownPredicate? result = ExtractUncoveredPredicate(child, coveredOutputFields);
            if (result is not null) keep.Add(result);
        }
        return keep.Count switch
        {
            0 => null,
            1 => keep[0],
            _ => new AndPredicate(keep),
        };
    }

    private static PushdownPredicate? CollectOrUncovered(
        OrPredicate group,
        IReadOnlySet<string> coveredOutputFields)
    {
        // Returning the original group, and not its uncovered children, keeps the OR's meaning
        // whole.
        foreach (PushdownPredicate child in group.Children)
        {
            if (ExtractUncoveredPredicate(child, coveredOutputFields) is not null)
                return group;
        }
        return null;
    }

    private static bool IsCovered(
        PushdownExpr expr,
        IReadOnlySet<string> coveredOutputFields) =>
        // Non-FieldRef expressions (literals, NowExpr) are trivially
        // covered; they have no output-field reference to track.
        // FieldRefExpr must name a non-empty path AND the head must be
        // in the coveredOutputFields set.
        expr is not FieldRefExpr fr ||
        (fr.Path.Count > 0 && coveredOutputFields.Contains(fr.Path[0]));
}
