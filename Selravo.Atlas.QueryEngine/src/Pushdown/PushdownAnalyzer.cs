namespace Selravo.Atlas.QueryEngine.Pushdown;

using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.QueryEngine.Planning;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Phase G.2 AST analyzer — walks a freshly-planned <see cref="CypherQuery"/> and
/// lifts recognized WHERE / WITH-WHERE / ORDER BY / LIMIT / SKIP predicates into a
/// <see cref="PushdownRequest"/> attached to the <see cref="UnwindClause"/> for the
/// node-kind alias the pushdown applies to. Returns a new query with the lifted
/// clauses removed from the pipeline; providers read the pushdown off the
/// UNWIND clause and enforce it natively.
/// </summary>
public static class PushdownAnalyzer
{
    /// <summary>
    /// Apply the analyzer to a query. Always returns a new query object; clauses
    /// outside any range UNWIND window are copied unchanged. <paramref name="parameters"/> is
    /// consulted for parameter-bound predicates and limit/skip.
    /// </summary>
    public static CypherQuery Apply(CypherQuery query,
        IReadOnlyDictionary<string, object?>? parameters = null)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Find UnwindClauses with RangeInfo, then their alias, then walk
        // subsequent WHERE / WITH-WHERE / ORDER BY / LIMIT / SKIP clauses in scope.
        var rewritten = new List<CypherClause>(query.Clauses.Count);

        for (int i = 0; i < query.Clauses.Count; i++)
        {
            if (query.Clauses[i] is UnwindClause unwind && unwind.RangeInfo is { } info)
            {
                // Determine pushdown window: from i+1 through the last clause before
                // one that breaks alias scope.
                int windowEnd = FindWindowEnd(query.Clauses, i + 1, unwind.Variable);
                // Take(windowEnd - i) yields windowEnd - i clauses, i+1 through windowEnd; for an
                // empty window windowEnd is i, so Take(0) gives an empty array.
                var subclauses = query.Clauses.Skip(i + 1).Take(windowEnd - i).ToArray();

                var ext = new PushdownExtractor(unwind.Variable, info.CompoundType, parameters);
                ext.Extract(subclauses);

                // The unwind is rebuilt even when nothing was lifted; the request then has a null
                // root, no sort keys and null limit and skip.
                var newRange = info with { Pushdown = ext.BuildRequest() };
                var newUnwind = unwind with { RangeInfo = newRange };

                rewritten.Add(newUnwind);

                // Re-emit the cleared subclauses.
                foreach (var c in ext.RewrittenClauses)
                    rewritten.Add(c);

                // windowEnd is the last clause consumed, and the loop's i++ then lands on the
                // first clause after the window. With an empty window this sets i back to itself,
                // so nothing is skipped.
                i = windowEnd; // skip past the window
                continue;
            }

            // Recurse into sub-queries (CALL { ... }) so nested patterns also benefit.
            if (query.Clauses[i] is CallSubqueryClause cs)
            {
                // The same parameter dictionary flows into nested sub-queries, so parameter-bound
                // predicates inside CALL blocks lift the same way.
                var innerRewritten = Apply(cs.InnerQuery, parameters);
                rewritten.Add(cs with { InnerQuery = innerRewritten });
                continue;
            }

            rewritten.Add(query.Clauses[i]);
        }

        return new CypherQuery(rewritten);
    }

    // ----- window walk -----

    /// <summary>
    /// Find the index of the last clause in the pushdown window, starting at
    /// <paramref name="startIndex"/>. The window ends just before the first clause that
    /// would break alias scope; returns <c>startIndex - 1</c> for an empty window and
    /// <c>clauses.Count - 1</c> if no clause breaks it.
    /// </summary>
    private static int FindWindowEnd(IReadOnlyList<CypherClause> clauses,
        int startIndex, string alias)
    {
        // A plain RETURN is kept inside the window, so a LIMIT or ORDER BY after it can still be
        // absorbed. A RETURN that aggregates or is DISTINCT ends the window, because its LIMIT
        // counts output rows, not scanned ones. Clauses reaching the window end are handed to the
        // extractor, which re-emits any it does not consume.
        for (int i = startIndex; i < clauses.Count; i++)
        {
            switch (clauses[i])
            {
                case WhereClause:
                case OrderByClause:
                case LimitClause:
                case SkipClause:
                    continue;
                case ReturnClause r when !r.Distinct
                    && !r.Items.Any(item => QueryPlanner.IsAggregateExpression(item.Expression)):
                    continue;
                // A WITH that drops or renames the alias ends the window, because later references
                // to the old name no longer mean the scanned node.
                case WithClause w when WithPreservesAlias(w, alias):
                    continue;
                case WithClause:
                    return i - 1;
                default:
                    return i - 1; // MATCH/etc. breaks the window
            }
        }
        return clauses.Count - 1;
    }

    private static bool WithPreservesAlias(WithClause with, string alias)
    {
        // A WITH keeps the window open only when it carries the alias through,
        // either as a bare variable or projected under the same name.
        foreach (var item in with.Items)
        {
            // An unaliased bare variable keeps its own name. An item aliased to the same name
            // keeps the window open whatever its expression is.
            if (item.Alias is null && item.Expression is VariableExpression ve && ve.Name == alias)
                return true;
            if (item.Alias is { } a && a == alias)
                return true;
        }
        return false;
    }

    // ----- per-window extractor -----

    private sealed class PushdownExtractor
    {
        private readonly string _alias;
        private readonly CompoundTypeDescriptor _compoundType;
        private readonly IReadOnlyDictionary<string, object?>? _parameters;
        private readonly List<PushdownPredicate> _predicates = [];
        private readonly List<PushdownSortKey> _sortKeys = [];
        private int? _limit;
        private int? _skip;
        /// <summary>
        /// This starts true, and any ORDER BY with a non-liftable item or any WHERE with a
        /// residual clears it for the rest of the window. From then on, every later LIMIT and
        /// SKIP stays in the pipeline.
        /// </summary>
        private bool _orderByFullyPushed = true;

        public List<CypherClause> RewrittenClauses { get; } = [];

        public PushdownExtractor(string alias, CompoundTypeDescriptor compoundType,
            IReadOnlyDictionary<string, object?>? parameters)
        {
            _alias = alias;
            _compoundType = compoundType;
            _parameters = parameters;
        }

        public void Extract(IReadOnlyList<CypherClause> clauses)
        {
            foreach (var clause in clauses)
            {
                switch (clause)
                {
                    case WhereClause where:
                        HandleWhere(where);
                        break;

                    case WithClause with:
                        HandleWith(with);
                        break;

                    case OrderByClause orderBy:
                        HandleOrderBy(orderBy);
                        break;

                    case LimitClause limit:
                        HandleLimit(limit);
                        break;

                    case SkipClause skip:
                        HandleSkip(skip);
                        break;

                    default:
                        RewrittenClauses.Add(clause);
                        break;
                }
            }
        }

        public PushdownRequest BuildRequest()
        {
            // Lifted predicates from every WHERE and WITH-WHERE in the window are combined by AND
            // into a single root.
            PushdownPredicate? root = _predicates.Count switch
            {
                0 => null,
                1 => _predicates[0],
                _ => new AndPredicate(_predicates.ToArray()),
            };
            // Limit and skip are single slots, so a later LIMIT or SKIP in the same window
            // overwrites an earlier absorbed one.
            return new PushdownRequest(root,
                _sortKeys.Count == 0 ? [] : _sortKeys.ToArray(),
                _limit, _skip);
        }

        // --- clause handlers ---

        private void HandleWhere(WhereClause where)
        {
            // A WHERE that is fully lifted disappears from the pipeline; only the non-liftable
            // conjuncts are re-emitted.
            var (pushed, residual) = SplitAnd(where.Predicate);
            foreach (var p in pushed)
                _predicates.Add(p);

            if (residual is not null)
            {
                _orderByFullyPushed = false;
                RewrittenClauses.Add(new WhereClause(residual));
            }
        }

        private void HandleWith(WithClause with)
        {
            // Only handle WHERE absorption on a WITH; the WITH itself stays in the
            // pipeline so aliasing / projection semantics are unchanged.
            if (with.Where is null)
            {
                RewrittenClauses.Add(with);
                return;
            }

            var (pushed, residual) = SplitAnd(with.Where.Predicate);
            foreach (var p in pushed)
                _predicates.Add(p);

            if (residual is not null)
                _orderByFullyPushed = false;

            // The WITH keeps its projection. Only its WHERE is replaced by the residual, or
            // removed when everything was lifted.
            RewrittenClauses.Add(with with
            {
                Where = residual is null ? null : new WhereClause(residual),
            });
        }

        private void HandleOrderBy(OrderByClause orderBy)
        {
            var pushedSorts = new List<PushdownSortKey>();
            var keep = new List<SortItem>();
            foreach (var item in orderBy.Items)
            {
                // An item is pushed only when its expression is a plain property chain on the
                // alias. Anything else, for example a function over a field, stays in the kept
                // list.
                if (TryExtractFieldRef(item.Expression, out var fr))
                    pushedSorts.Add(new PushdownSortKey(fr!,
                        item.Ascending ? SortDirection.Asc : SortDirection.Desc));
                else
                    keep.Add(item);
            }
            // Pushed keys are appended only when no item stays behind. For ORDER BY a.x, f(a)
            // the whole ORDER BY is re-sorted in the pipeline.
            if (keep.Count == 0)
                _sortKeys.AddRange(pushedSorts);

            if (keep.Count > 0)
            {
                _orderByFullyPushed = false;
                RewrittenClauses.Add(orderBy);
            }
        }

        private void HandleLimit(LimitClause limit)
        {
            // LIMIT can be absorbed only if all preceding ORDER BY fields were pushed (else
            // sort-then-truncate ordering would diverge across the push/no-push forms).
            if (_orderByFullyPushed && TryEvaluateIntConstant(limit.Count, out int n))
                _limit = n;
            else
                RewrittenClauses.Add(limit);
        }

        private void HandleSkip(SkipClause skip)
        {
            // SKIP follows the same rule as LIMIT: it is absorbed only while every earlier ORDER
            // BY item has been pushed.
            if (_orderByFullyPushed && TryEvaluateIntConstant(skip.Count, out int n))
                _skip = n;
            else
                RewrittenClauses.Add(skip);
        }

        // --- predicate split ---

        /// <summary>
        /// Recursively split an AND-tree: every leaf that is liftable becomes a
        /// <see cref="PushdownPredicate"/>; residual leaves remain as an AND-tree of
        /// non-liftable expressions for the legacy <see cref="WhereClause"/> path.
        /// </summary>
        private (IReadOnlyList<PushdownPredicate> pushed, CypherExpression? residual)
            SplitAnd(CypherExpression expr)
        {
            var pushed = new List<PushdownPredicate>();
            var residual = new List<CypherExpression>();

            void Walk(CypherExpression e)
            {
                // Only the top-level AND is split into separate conjuncts. An AND nested under OR
                // or NOT is handled whole by TryLift.
                if (e is AndExpression a)
                {
                    Walk(a.Left);
                    Walk(a.Right);
                    return;
                }
                if (TryLift(e, out var p))
                    pushed.Add(p);
                else
                    residual.Add(e);
            }

            Walk(expr);

            // Residual conjuncts are folded left, so [a, b, c] becomes (a AND b) AND c in their
            // original order.
            CypherExpression? outResidual = residual.Count switch
            {
                0 => null,
                1 => residual[0],
                _ => residual.Aggregate((a, b) => new AndExpression(a, b)),
            };
            return (pushed, outResidual);
        }

        /// <summary>
        /// Lift a single AST leaf into a <see cref="PushdownPredicate"/>. Comparisons
        /// require ≥1 side to reduce to a <see cref="FieldRefExpr"/> rooted at the
        /// pushdown alias; the other side may be a field ref, a literal, a parameter ref
        /// or a foldable constant expression.
        /// </summary>
        private bool TryLift(CypherExpression expr, out PushdownPredicate predicate)
        {
            predicate = null!;

            switch (expr)
            {
                case ComparisonExpression cmp:
                    if (!TryExtractOperand(cmp.Left, out var l)) return false;
                    if (!TryExtractOperand(cmp.Right, out var r)) return false;
                    // One side must be a field of the alias. Comparing two constants, such as 1 =
                    // 1, is not lifted and stays residual.
                    if (l is not FieldRefExpr && r is not FieldRefExpr) return false;
                    // MapOp throws for a ComparisonOp with no pushdown counterpart, rather than
                    // reporting the comparison as not liftable.
                    predicate = new ComparePredicate(MapOp(cmp.Op), l, r);
                    return true;

                case NotExpression not:
                    // NOT is lifted only when its whole operand lifts; otherwise the entire NOT
                    // stays residual.
                    if (!TryLift(not.Operand, out var inner)) return false;
                    predicate = new NotPredicate(inner);
                    return true;

                case OrExpression or:
                {
                    // OR liftable only if every leaf is itself liftable.
                    var leaves = new List<PushdownPredicate>();
                    // If any leaf of the OR fails, the whole OR stays residual, because pushing
                    // only part of a disjunction would drop matching rows.
                    if (!TryLiftOrChain(or, leaves)) return false;
                    predicate = new OrPredicate(leaves.ToArray());
                    return true;
                }

                case AndExpression and:
                {
                    // Reach here when the AND appears inside a larger expression
                    // (e.g. inside a NOT or OR). Lift the AND recursively.
                    var leaves = new List<PushdownPredicate>();
                    // Every conjunct under a nested AND must lift; a single failure leaves the
                    // enclosing NOT or OR expression in the residual.
                    if (!TryLiftAndChain(and, leaves)) return false;
                    predicate = new AndPredicate(leaves.ToArray());
                    return true;
                }

                default:
                    return false;
            }
        }

        private bool TryLiftOrChain(CypherExpression expr, List<PushdownPredicate> leaves)
        {
            if (expr is OrExpression or)
                return TryLiftOrChain(or.Left, leaves) && TryLiftOrChain(or.Right, leaves);

            if (TryLift(expr, out var p))
            {
                leaves.Add(p);
                return true;
            }
            return false;
        }

        private bool TryLiftAndChain(CypherExpression expr, List<PushdownPredicate> leaves)
        {
            if (expr is AndExpression and)
                return TryLiftAndChain(and.Left, leaves) && TryLiftAndChain(and.Right, leaves);

            if (TryLift(expr, out var p))
            {
                leaves.Add(p);
                return true;
            }
            return false;
        }

        private bool TryExtractOperand(CypherExpression expr, out PushdownExpr operand)
        {
            operand = null!;

            switch (expr)
            {
                case LiteralExpression lit:
                    if (TryLiftLiteral(lit.Value, out var lx))
                    {
                        operand = lx;
                        return true;
                    }
                    return false;

                case ParameterExpression pe:
                    // A parameter missing from the dictionary, or with no dictionary at all, is
                    // not liftable, and the predicate stays residual.
                    if (_parameters is not null && _parameters.TryGetValue(pe.Name, out var pv))
                    {
                        if (TryLiftLiteral(pv, out var px))
                        {
                            operand = px;
                            return true;
                        }
                        return false;
                    }
                    return false;

                default:
                    // Field references are tried before folding, so a property chain on the alias
                    // is never treated as a constant.
                    if (TryExtractFieldRef(expr, out var fr))
                    {
                        operand = fr!;
                        return true;
                    }

                    // Fold runtime-constant function calls (now(), datetime(),
                    // datetime("..."), relative("...", base)) at extraction so the
                    // pushdown's literal-on-one-side requirement applies. Without
                    // this, `r.timestamp > relative("-24h", now())` stays residual
                    // and runs as a Filter post-projection — defeating the range
                    // scan optimization for time-window queries.
                    if (TryFoldConstantExpression(expr, out var folded) &&
                        TryLiftLiteral(folded, out var fx))
                    {
                        operand = fx;
                        return true;
                    }

                    return false;
            }
        }

        /// <summary>
        /// Walk a subtree of the AST and, if it's statically foldable to a single
        /// literal value, return that value. Supported forms: <see cref="LiteralExpression"/>,
        /// constant-parameter <see cref="ParameterExpression"/>, unary minus over a
        /// foldable number, and <see cref="FunctionCallExpression"/> calls to runtime constants
        /// (<c>now()</c>, <c>datetime()</c>/<c>datetime(string)</c>,
        /// <c>relative(spec, base)</c>) whose arguments themselves fold.
        /// </summary>
        private bool TryFoldConstantExpression(CypherExpression expr, out object? value)
        {
            value = null;
            switch (expr)
            {
                case LiteralExpression lit:
                    value = lit.Value;
                    return true;

                case ParameterExpression pe:
                    // A parameter bound to null folds to a null value and still returns true.
                    if (_parameters is not null && _parameters.TryGetValue(pe.Name, out var pv))
                    {
                        value = pv;
                        return true;
                    }
                    return false;

                case UnaryMinusExpression minus:
                {
                    if (!TryFoldConstantExpression(minus.Operand, out var operandValue) || operandValue is null)
                        return false;
                    // Negation covers only int, long, double and float. Other numeric types fold
                    // to null and are rejected. Negating int.MinValue or long.MinValue wraps,
                    // since the code runs unchecked by default.
                    value = operandValue switch
                    {
                        int i => -i,
                        long l => -l,
                        double d => -d,
                        float f => -f,
                        _ => null,
                    };
                    return value is not null;
                }

                case FunctionCallExpression func:
                    return TryFoldFunction(func, out value);
            }
            return false;
        }

        private bool TryFoldFunction(FunctionCallExpression func, out object? value)
        {
            value = null;
            var argValues = new object?[func.Arguments.Count];
            for (int i = 0; i < argValues.Length; i++)
            {
                // Arguments are folded first, so a call with any non-constant argument, such as a
                // field reference, is not folded.
                if (!TryFoldConstantExpression(func.Arguments[i], out argValues[i]))
                    return false;
            }

            // Matching is case-insensitive, so NOW() and now() fold the same way.
            switch (func.FunctionName.ToLowerInvariant())
            {
                case "now":
                    if (argValues.Length == 0)
                    {
                        // The wall clock is read once, when the query is analyzed, so every row is
                        // compared against the same instant.
                        value = DateTime.UtcNow;
                        return true;
                    }
                    break;

                case "datetime":
                case "todatetime":
                    // datetime() — wall clock; datetime("ISO") — parse literal; otherwise
                    // not foldable and left to the runtime.
                    if (argValues.Length == 0)
                    {
                        value = DateTime.UtcNow;
                        return true;
                    }
                    // A string that does not parse falls through to the final return false, and
                    // the call is left to the runtime.
                    if (argValues.Length == 1 && argValues[0] is string iso &&
                        DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal |
                            System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
                    {
                        value = parsed;
                        return true;
                    }
                    break;

                case "relative":
                    // relative("-1h" [, <base>]) — base is a literal DateTime/long or a
                    // recursively-foldable expression (typically a now() call).
                    if (argValues.Length == 1 && argValues[0] is string spec1 &&
                        Execution.RelativeTimeParser.TryApply(DateTime.UtcNow, spec1, out var appliedNow))
                    {
                        value = appliedNow;
                        return true;
                    }
                    // In the two-argument form the base comes first and the spec second. A long
                    // base is taken as ticks, and a DateTime base is relabeled as UTC without
                    // conversion.
                    if (argValues.Length == 2 && argValues[1] is string spec2)
                    {
                        DateTime? baseDate = argValues[0] switch
                        {
                            DateTime dt => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
                            long l => new DateTime(l, DateTimeKind.Utc),
                            _ => null
                        };
                        if (baseDate is { } baseValue &&
                            Execution.RelativeTimeParser.TryApply(baseValue, spec2, out var applied))
                        {
                            value = applied;
                            return true;
                        }
                    }
                    break;
            }

            return false;
        }

        private bool TryExtractFieldRef(CypherExpression expr, out FieldRefExpr? fieldRef)
        {
            fieldRef = null;

            // Walk the PropertyAccessExpression chain back to its root.
            var segments = new List<string>();
            CypherExpression cur = expr;
            // Property names are collected from the outermost access inward, so a.b.c gathers c, b
            // and then reaches a.
            while (cur is PropertyAccessExpression pa)
            {
                segments.Add(pa.PropertyName);
                cur = pa.Object;
            }

            // A chain rooted at any other variable, or at a non-variable expression, is not a
            // field of the scanned node.
            if (cur is not VariableExpression ve || ve.Name != _alias)
                return false;

            // After the reverse, a.b.c becomes segments [b, c], with the alias itself left out.
            segments.Reverse();
            fieldRef = new FieldRefExpr(segments);
            return true;
        }

        private bool TryEvaluateIntConstant(CypherExpression expr, out int value)
        {
            value = 0;
            if (expr is LiteralExpression lit)
                return TryToInt(lit.Value, out value);
            if (expr is ParameterExpression pe && _parameters is not null
                && _parameters.TryGetValue(pe.Name, out var pv))
                return TryToInt(pv, out value);
            return false;
        }

        private static bool TryToInt(object? raw, out int value)
        {
            switch (raw)
            {
                case int i: value = i; return true;
                case long l when l >= int.MinValue && l <= int.MaxValue: value = (int)l; return true;
                // A double is truncated toward zero, so 2.9 becomes 2. A NaN fails both range
                // checks and is rejected.
                case double d when d >= int.MinValue && d <= int.MaxValue: value = (int)d; return true;
                default: value = 0; return false;
            }
        }

        private static bool TryLiftLiteral(object? value, out PushdownExpr literal)
        {
            switch (value)
            {
                case null:
                    literal = new NullLiteralExpr();
                    return true;
                case double d:
                    literal = new DoubleLiteralExpr(d);
                    return true;
                // A float widens to double; the value is held as a double literal with no rounding
                // back to float precision.
                case float f:
                    literal = new DoubleLiteralExpr(f);
                    return true;
                case long l:
                    literal = new LongLiteralExpr(l);
                    return true;
                case int i:
                    literal = new LongLiteralExpr(i);
                    return true;
                case short s:
                    literal = new LongLiteralExpr(s);
                    return true;
                case byte b:
                    literal = new LongLiteralExpr(b);
                    return true;
                case string str:
                    literal = new StringLiteralExpr(str);
                    return true;
                case bool b:
                    literal = new BoolLiteralExpr(b);
                    return true;
                case DateTime dt:
                    // Normalise to UTC ticks so byte-ordered index scans line up
                    // with on-disk encoding (which also writes UTC ticks).
                    literal = new DateTimeLiteralExpr(dt.ToUniversalTime().Ticks);
                    return true;
                default:
                    literal = null!;
                    return false;
            }
        }

        private static PushdownCompareOp MapOp(ComparisonOp op) => op switch
        {
            ComparisonOp.Equal => PushdownCompareOp.Eq,
            ComparisonOp.NotEqual => PushdownCompareOp.Neq,
            ComparisonOp.LessThan => PushdownCompareOp.Lt,
            ComparisonOp.LessOrEqual => PushdownCompareOp.Lte,
            ComparisonOp.GreaterThan => PushdownCompareOp.Gt,
            ComparisonOp.GreaterOrEqual => PushdownCompareOp.Gte,
            _ => throw new NotSupportedException($"Comparison op '{op}' is not mappable to pushdown."),
        };
    }
}
