/*
 * Turns Timestamp comparisons in a pushdown predicate into an inclusive tick range, and removes
 * them to leave a residual predicate for later filtering. Only comparisons between the
 * single-segment field Timestamp and a DateTime literal are used. They count at the top level or
 * inside nested AND nodes, and each is normalised so the field is on the left. Anything else,
 * including OR branches, sets no bound, so the range can be wider than what the predicate allows.
 */
using System;
using System.Collections.Generic;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Connect.Abstractions
{
    public static class TimestampBounds
    {
        private const string TimestampField = "Timestamp";

        /// <summary>
        /// With no predicate the range spans all long values. Example: Timestamp &gt;= 100 AND 500
        /// &gt; Timestamp gives (100, 499). Contradictory terms such as Timestamp = 5 AND Timestamp
        /// &gt; 10 give a min of 11, above the max of 5.
        /// </summary>
        public static (long MinTicks, long MaxTicks) Extract(PushdownPredicate? predicate)
        {
            long min = long.MinValue;
            long max = long.MaxValue;
            if (predicate is not null)
            {
                Walk(predicate, ref min, ref max);
            }

            return (min, max);
        }

        /// <summary>
        /// Sort keys, limit and skip pass through unchanged. For the example above with Name = 'x'
        /// added, the residual is just Name = 'x'.
        /// </summary>
        public static PushdownResidual StripTimestampComparisons(PushdownRequest request)
        {
            if (request.Predicate is null)
            {
                return new PushdownResidual(null, request.SortKeys, request.Limit, request.Skip);
            }

            PushdownPredicate? residual = Strip(request.Predicate);
            return new PushdownResidual(residual, request.SortKeys, request.Limit, request.Skip);
        }

        private static void Walk(PushdownPredicate pred, ref long min, ref long max)
        {
            switch (pred)
            {
                case AndPredicate and:
                    foreach (PushdownPredicate child in and.Children)
                    {
                        Walk(child, ref min, ref max);
                    }
                    break;

                // A Neq comparison matches here, but ApplyBound sets no bound for it.
                case ComparePredicate cmp when TryNormalize(cmp, out PushdownCompareOp op, out long t):
                    ApplyBound(op, t, ref min, ref max);
                    break;
            }
        }

        private static PushdownPredicate? Strip(PushdownPredicate pred)
        {
            switch (pred)
            {
                case AndPredicate and:
                {
                    var kept = new List<PushdownPredicate>(and.Children.Count);
                    foreach (PushdownPredicate child in and.Children)
                    {
                        PushdownPredicate? s = Strip(child);
                        if (s is not null)
                        {
                            kept.Add(s);
                        }
                    }

                    // An AND whose children were all stripped disappears, and an AND with a single
                    // surviving child is replaced by that child.
                    return kept.Count switch
                    {
                        0 => null,
                        1 => kept[0],
                        _ => new AndPredicate(kept)
                    };
                }

                case ComparePredicate cmp when TryNormalize(cmp, out PushdownCompareOp op, out long _):
                    // Neq is kept because the range cannot express it; the other normalised
                    // comparisons are dropped.
                    return op != PushdownCompareOp.Neq ? null : pred;

                default:
                    return pred;
            }
        }

        private static bool TryNormalize(ComparePredicate cmp, out PushdownCompareOp op, out long thresholdTicks)
        {
            if (cmp.Left is FieldRefExpr lhs && IsTimestamp(lhs) &&
                cmp.Right is DateTimeLiteralExpr rhsLit)
            {
                op = cmp.Op;
                thresholdTicks = rhsLit.Ticks;
                return true;
            }

            if (cmp.Right is FieldRefExpr rhsField && IsTimestamp(rhsField) &&
                cmp.Left is DateTimeLiteralExpr lhsLit)
            {
                op = Flip(cmp.Op);
                thresholdTicks = lhsLit.Ticks;
                return true;
            }

            op = PushdownCompareOp.Eq;
            thresholdTicks = 0;
            return false;
        }

        private static bool IsTimestamp(FieldRefExpr fr)
        {
            // The match is ordinal and exact, so "timestamp" in lower case or a nested path does
            // not count as the field.
            return fr.Path.Count == 1 && string.Equals(fr.Path[0], TimestampField, StringComparison.Ordinal);
        }

        private static PushdownCompareOp Flip(PushdownCompareOp op)
        {
            // Rewrites literal-op-field as field-op-literal; for example, 500 > Timestamp becomes
            // Timestamp < 500. Eq and Neq read the same either way.
            return op switch
            {
                PushdownCompareOp.Gt => PushdownCompareOp.Lt,
                PushdownCompareOp.Gte => PushdownCompareOp.Lte,
                PushdownCompareOp.Lt => PushdownCompareOp.Gt,
                PushdownCompareOp.Lte => PushdownCompareOp.Gte,
                _ => op
            };
        }

        private static void ApplyBound(PushdownCompareOp op, long threshold, ref long min, ref long max)
        {
            // Each bound can only tighten min or max. Gt and Lt become inclusive by shifting one
            // tick, and the shift is skipped at the long limits to avoid overflow.
            switch (op)
            {
                case PushdownCompareOp.Eq:
                    if (threshold > min) min = threshold;
                    if (threshold < max) max = threshold;
                    break;
                case PushdownCompareOp.Gte:
                    if (threshold > min) min = threshold;
                    break;
                case PushdownCompareOp.Gt:
                    if (threshold < long.MaxValue && threshold + 1 > min) min = threshold + 1;
                    break;
                case PushdownCompareOp.Lte:
                    if (threshold < max) max = threshold;
                    break;
                case PushdownCompareOp.Lt:
                    if (threshold > long.MinValue && threshold - 1 < max) max = threshold - 1;
                    break;
            }
        }
    }
}
