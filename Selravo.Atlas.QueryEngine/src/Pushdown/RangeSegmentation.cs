using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine.Pushdown;

/// <summary>
/// Helpers for time-bounded queries and per-segment pushdown narrowing.
///
/// The "axis" is the dense ascending time field that the storage layer splits
/// segments on (e.g. <c>{valid_at}</c>, <c>{VALID_Hours}</c>). This module
/// extracts the per-axis window bounds the segment loop should intersect with
/// each segment's [Start, End) range, plus the per-query upper bound.
/// </summary>
internal static class RangeSegmentation
{
    /// <summary>
    /// Walks the predicate tree and pulls out [from, to] ticks constraints on
    /// the named axis field. Multiple axis predicates are intersected (the
    /// tightest range wins). Returns false when no lower bound on the axis is
    /// present anywhere in the tree; an open upper bound becomes
    /// <paramref name="nowTicks"/>.
    /// </summary>
    public static bool TryGetWindowBounds(
        PushdownPredicate? predicate,
        string axisField,
        long nowTicks,
        out long from,
        out long to)
    {
        // Sentinels mean "unbounded"; a real bound at long.MinValue is read as no lower bound and
        // makes this return false.
        long min = long.MinValue;
        long max = long.MaxValue;
        if (predicate is not null)
            Walk(predicate, axisField, ref min, ref max);

        if (min == long.MinValue)
        {
            from = default;
            to = default;
            return false;
        }

        from = min;
        // An open upper bound becomes nowTicks, so a query with only a lower bound scans up to the
        // present.
        to = max == long.MaxValue ? nowTicks : max;
        return true;
    }

    /// <summary>
    /// Extracts the raw query upper-bound axis ticks from the predicate. Unlike
    /// <see cref="TryGetWindowBounds"/> this leaves an open-ended query open, so
    /// planning can distinguish "show history up to now" from a segment's
    /// physical append horizon.
    /// </summary>
    public static bool TryGetUpperBoundTicks(
        PushdownPredicate? predicate,
        string axisField,
        out long ticks)
    {
        long min = long.MinValue;
        long max = long.MaxValue;
        if (predicate is not null)
            Walk(predicate, axisField, ref min, ref max);

        // Left as long.MaxValue when open, so callers can tell "no upper bound" apart from a bound
        // that was clipped to now.
        ticks = max;
        return max != long.MaxValue;
    }

    /// <summary>
    /// Narrows a request to one segment: the axis comparisons of the original
    /// predicate are replaced by <c>{axis} &gt;= segStart AND {axis} &lt; segEnd</c>,
    /// the remaining predicate and the sort keys are kept, paging is dropped.
    /// </summary>
    public static PushdownRequest ClipRequestToSegment(
        PushdownRequest request,
        string axisField,
        long segStart,
        long segEnd)
    {
        // The segment's own bounds replace the query's axis comparisons, so only non-axis filters
        // survive into the residual.
        var residual = StripAxisComparisons(request.Predicate, axisField);
        var axis = new FieldRefExpr(new[] { axisField });
        var conjuncts = new List<PushdownPredicate>(3)
        {
            new ComparePredicate(PushdownCompareOp.Gte, axis, new DateTimeLiteralExpr(segStart)),
            new ComparePredicate(PushdownCompareOp.Lt, axis, new DateTimeLiteralExpr(segEnd)),
        };
        if (residual is not null)
            conjuncts.Add(residual);

        // Paging is dropped because a per-segment limit or offset would cut rows before segments
        // are merged.
        return new PushdownRequest(
            conjuncts.Count == 1 ? conjuncts[0] : new AndPredicate(conjuncts),
            request.SortKeys,
            null,
            null);
    }

    /// <summary>
    /// Strips axis-field comparisons from a predicate so the caller can
    /// re-evaluate the surviving expression against sliced timeline rows.
    ///
    /// Returns null when the entire predicate consisted of axis comparisons
    /// (meaning the windowed scan already encodes the full filter), or when
    /// <paramref name="pred"/> itself is a pure axis comparison. Unrecognised
    /// shapes pass through unchanged.
    /// </summary>
    public static PushdownPredicate? StripAxisComparisons(PushdownPredicate? pred, string axisField)
    {
        switch (pred)
        {
            case null:
                return null;
            case AndPredicate and:
            {
                var survivors = new List<PushdownPredicate>(and.Children.Count);
                foreach (var child in and.Children)
                {
                    var stripped = StripAxisComparisons(child, axisField);
                    if (stripped is not null)
                        survivors.Add(stripped);
                }
                return survivors.Count switch
                {
                    0 => null,
                    1 => survivors[0],
                    _ => new AndPredicate(survivors),
                };
            }
            // Only comparisons against a literal count as axis filters; an axis compared with
            // another field passes through unchanged.
            case ComparePredicate cmp when TryNormalize(cmp, axisField, out _, out _):
                // Pure axis filter - covered by the windowed segment scan.
                return null;
            default:
                return pred;
        }
    }

    /// <summary>
    /// Applies the per-segment "floor seam" and "leak guard" rules to a slice
    /// of rows.
    ///
    /// Floor seam: the most recent state before <paramref name="validFrom"/>
    /// is still the current state at the floor, so it surfaces re-stamped to
    /// the floor unless an in-window row already sits exactly on it.
    ///
    /// Leak guard: unless this is the last segment, rows at or beyond
    /// <paramref name="segEnd"/> are dropped so they are not reported twice.
    /// </summary>
    public static IReadOnlyList<CompoundValue> ApplyLeakGuardAndSeam(
        IReadOnlyList<CompoundValue> rows,
        string axisField,
        long validFrom,
        long segEnd,
        bool isLast)
    {
        // Unparsed rows sort first as long.MinValue, so they count as the oldest pre-floor state
        // and are replaced by any later one.
        var timed = rows
            .Select(v => (v, parsed: RangeRetrievalResult.TryGetTimestampTicks(v, axisField, out var t), t))
            .OrderBy(x => x.parsed ? x.t : long.MinValue)
            .ToList();

        var result = new List<CompoundValue>(timed.Count);
        CompoundValue? ghost = null;

        foreach (var (v, parsed, ticks) in timed)
        {
            // Rows at or past segEnd are left to the next segment; the last segment has no
            // successor and keeps them.
            if (!isLast && parsed && ticks >= segEnd)
                continue;

            // Rows with no parseable axis value are treated as pre-floor.
            bool isPreFloor = !parsed || ticks < validFrom;

            if (isPreFloor)
            {
                // Track the most recent pre-floor state.
                ghost = v;
                continue;
            }

            // The ghost is the last row before the floor. If the first in-window row is later than
            // the floor, the ghost fills the gap, re-stamped to the floor; if it sits exactly on
            // the floor, it supersedes the ghost.
            if (ghost is not null)
            {
                // Re-stamp the ghost's axis to the floor so a link that was
                // open before the query's left edge still surfaces.
                if (ticks > validFrom)
                    result.Add(ReStampAxis(ghost, axisField, validFrom));
                ghost = null;
            }
            result.Add(v);
        }

        // No in-window row followed, so the pre-floor state is still current at the floor and is
        // emitted alone.
        if (ghost is not null)
            result.Add(ReStampAxis(ghost, axisField, validFrom));

        return result;
    }

    public static CompoundValue ReStampAxis(CompoundValue v, string axisField, long ticks)
    {
        var schema = v.Schema;
        var idx = schema.FieldIndex[axisField];
        var fields = new object?[v.FieldCount];
        for (var i = 0; i < fields.Length; i++) fields[i] = v.GetFieldAt(i);
        var old = fields[idx];
        // The re-stamp keeps the field's existing representation: raw ticks, an ISO-8601
        // round-trip string, or a UTC DateTime.
        fields[idx] = old switch
        {
            long => ticks,
            string => new DateTime(ticks, DateTimeKind.Utc).ToString("O"),
            _ => new DateTime(ticks, DateTimeKind.Utc),
        };
        return new CompoundValue(schema, fields);
    }

    // ---------------- internals ----------------

    private static void Walk(PushdownPredicate pred, string axisField, ref long min, ref long max)
    {
        switch (pred)
        {
            case AndPredicate and:
                foreach (var child in and.Children) Walk(child, axisField, ref min, ref max);
                break;
            case ComparePredicate cmp when TryNormalize(cmp, axisField, out var op, out var thresholdTicks):
                ApplyBound(op, thresholdTicks, ref min, ref max);
                break;
            // Skipping a branch only widens the window, which stays sound. Narrowing on one arm of
            // an Or would drop rows that match the other arm.
            default:
                // Unrecognised shape (Or, Not, In, or a comparison that is not
                // axis-shaped) - we conservatively skip this layer. Pushing `Or`
                // into a single window slice is unsound, so we do NOT descend
                // into `Or`/`Not` children.
                break;
        }
    }

    private static bool TryNormalize(
        ComparePredicate cmp,
        string axisField,
        out PushdownCompareOp op,
        out long thresholdTicks)
    {
        // Normalise so the axis lives on the left:
        //   {axis} <op> <lit>  -> (op, lit)
        //   <lit>  <op> {axis} -> (flip(op), lit)
        if (cmp.Left is FieldRefExpr fr && IsAxis(fr, axisField) && TryLiteralTicks(cmp.Right, out thresholdTicks))
        {
            op = cmp.Op;
            return true;
        }
        // A literal on the left flips the operator. For example, 100 < {axis} becomes {axis} >
        // 100.
        if (cmp.Right is FieldRefExpr fr2 && IsAxis(fr2, axisField) && TryLiteralTicks(cmp.Left, out thresholdTicks))
        {
            op = Flip(cmp.Op);
            return true;
        }
        op = default;
        thresholdTicks = default;
        return false;
    }

    private static bool TryLiteralTicks(PushdownExpr expr, out long ticks)
    {
        if (expr is DateTimeLiteralExpr dt) { ticks = dt.Ticks; return true; }
        if (expr is LongLiteralExpr lng) { ticks = lng.Value; return true; }
        ticks = default;
        return false;
    }

    private static bool IsAxis(FieldRefExpr fr, string axisField)
        => fr.Path.Count == 1 && string.Equals(fr.Path[0], axisField, StringComparison.Ordinal);

    private static PushdownCompareOp Flip(PushdownCompareOp op) => op switch
    {
        PushdownCompareOp.Gt => PushdownCompareOp.Lt,
        PushdownCompareOp.Gte => PushdownCompareOp.Lte,
        PushdownCompareOp.Lt => PushdownCompareOp.Gt,
        PushdownCompareOp.Lte => PushdownCompareOp.Gte,
        _ => op,
    };

    private static void ApplyBound(
        PushdownCompareOp op,
        long threshold,
        ref long min,
        ref long max)
    {
        switch (op)
        {
            case PushdownCompareOp.Gt:
                // Strict bounds become inclusive on integer ticks: > 100 gives min 101. The guard
                // stops overflow at long.MaxValue.
                if (threshold < long.MaxValue && threshold + 1 > min) min = threshold + 1;
                break;
            case PushdownCompareOp.Gte:
                if (threshold > min) min = threshold;
                break;
            case PushdownCompareOp.Lt:
                // Lt 100 gives max 99. The guard stops underflow at long.MinValue.
                if (threshold > long.MinValue && threshold - 1 < max) max = threshold - 1;
                break;
            case PushdownCompareOp.Lte:
                if (threshold < max) max = threshold;
                break;
            // Equality pins both ends. If an Eq falls outside an earlier range, min can end up
            // above max, and the window is empty.
            case PushdownCompareOp.Eq:
                if (threshold > min) min = threshold;
                if (threshold < max) max = threshold;
                break;
        }
    }
}
