/*
 * Filters, sorts and pages in-memory compound values against a pushdown predicate tree. Apply
 * builds a deferred LINQ chain in the order filter, sort, skip, take, and runs it only when
 * ToArray materializes the result. Evaluate walks And, Or and Not nodes recursively down to
 * comparisons, whose operands are literals or field paths resolved through ResolveFieldPath.
 * Predicate comparisons and sorting both go through CompareValues, so nulls and mixed numeric
 * types order the same way in both.
 */
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine.Pushdown;

/// <summary>
/// Evaluates a <see cref="PushdownPredicate"/> against retrieved field values,
/// then applies optional sort keys, skip and limit. Admitted values keep
/// their input order unless sort keys are supplied.
/// </summary>
public static class PushdownEvaluator
{
    public static IReadOnlyList<CompoundValue> Apply(
        IReadOnlyList<CompoundValue> values,
        PushdownPredicate? predicate,
        IReadOnlyList<PushdownSortKey> sortKeys,
        int? limit,
        int? skip)
    {
        // The chain stays deferred, and its order matters: skip and limit page over the filtered,
        // sorted sequence, so moving them earlier would page over unfiltered or unsorted values.
        IEnumerable<CompoundValue> query = values;
        if (predicate != null)
        {
            query = query.Where(v => Evaluate(predicate, v));
        }

        if (sortKeys.Count > 0)
        {
            query = ApplySort(query, sortKeys);
        }

        // A skip of zero or less is ignored, while a limit of zero or less reaches Take and yields
        // an empty result.
        if (skip.HasValue && skip.Value > 0)
        {
            query = query.Skip(skip.Value);
        }

        if (limit.HasValue)
        {
            query = query.Take(limit.Value);
        }

        return query.ToArray();
    }

    /// <summary>
    /// Evaluates a predicate tree against a candidate value. Recursive but
    /// stack-safe: depth is bounded by query complexity, not input size.
    /// </summary>
    public static bool Evaluate(PushdownPredicate? predicate, CompoundValue value)
    {
        if (predicate == null)
        {
            // A missing predicate matches everything.
            return true;
        }

        switch (predicate)
        {
            case AndPredicate and:
                // This stops at the first false child, and an And with no children returns true.
                for (int i = 0; i < and.Children.Count; i++)
                {
                    if (!Evaluate(and.Children[i], value))
                    {
                        return false;
                    }
                }
                return true;
            case OrPredicate or:
                for (int i = 0; i < or.Children.Count; i++)
                {
                    if (Evaluate(or.Children[i], value))
                    {
                        return true;
                    }
                }
                // A non-empty Or with no matching child returns false, while an Or with no
                // children returns true, the same as an empty And.
                return or.Children.Count == 0;
            case NotPredicate not:
                return !Evaluate(not.Child, value);
            case ComparePredicate cmp:
                return EvaluateCompare(cmp, value);
            default:
                throw new NotSupportedException(
                    $"Pushdown predicate type '{predicate.GetType().Name}' is not supported by the evaluator.");
        }
    }

    private static bool EvaluateCompare(ComparePredicate cmp, CompoundValue value)
    {
        // Because CompareValues treats two nulls as equal, Eq against a null literal is true only
        // when the field resolves to null, and Lt against null is never true for a non-null field.
        object? left = EvaluateExpr(cmp.Left, value);
        object? right = EvaluateExpr(cmp.Right, value);
        int cmpResult = CompareValues(left, right);
        return cmp.Op switch
        {
            PushdownCompareOp.Eq => cmpResult == 0,
            PushdownCompareOp.Neq => cmpResult != 0,
            PushdownCompareOp.Lt => cmpResult < 0,
            PushdownCompareOp.Lte => cmpResult <= 0,
            PushdownCompareOp.Gt => cmpResult > 0,
            PushdownCompareOp.Gte => cmpResult >= 0,
            _ => throw new NotSupportedException($"Compare op '{cmp.Op}' is not supported."),
        };
    }

    private static object? EvaluateExpr(PushdownExpr expr, CompoundValue value)
    {
        switch (expr)
        {
            case DoubleLiteralExpr d:
                return d.Value;
            case LongLiteralExpr l:
                return l.Value;
            case StringLiteralExpr s:
                return s.Value;
            case BoolLiteralExpr b:
                return b.Value;
            case DateTimeLiteralExpr d:
                // Literal ticks become a UTC DateTime, so they compare directly with DateTime
                // field values, which share the type.
                return new DateTime(d.Ticks, DateTimeKind.Utc);
            case NullLiteralExpr:
                return null;
            case FieldRefExpr f:
                return ResolveFieldPath(value, f.Path);
            default:
                throw new NotSupportedException(
                    $"Pushdown expr '{expr.GetType().Name}' is not supported.");
        }
    }

    /// <summary>
    /// Resolves a dot-navigated field path against a compound value. Returns
    /// null when a step along the path is not a compound value.
    /// </summary>
    internal static object? ResolveFieldPath(CompoundValue root, IReadOnlyList<string> path)
    {
        // For path ["a","b"], GetField("a") must return a compound value before "b" is read; if it
        // returns a long, the next step returns null. An empty path returns the root itself.
        object? current = root;
        for (int i = 0; i < path.Count; i++)
        {
            if (current is not CompoundValue cv)
            {
                return null;
            }
            current = cv.GetField(path[i]);
        }
        return current;
    }

    private static IEnumerable<CompoundValue> ApplySort(IEnumerable<CompoundValue> source, IReadOnlyList<PushdownSortKey> sortKeys)
    {
        // The first key uses OrderBy and later keys use ThenBy, so earlier keys take priority;
        // LINQ ordering is stable, so ties keep input order. Each lambda captures its own
        // loop-scoped key.
        IOrderedEnumerable<CompoundValue>? ordered = null;
        for (int i = 0; i < sortKeys.Count; i++)
        {
            PushdownSortKey key = sortKeys[i];
            Func<CompoundValue, object?> selector = v => ResolveFieldPath(v, key.Field.Path);
            if (ordered == null)
            {
                ordered = key.Direction == SortDirection.Asc
                    ? source.OrderBy(selector, NullAwareComparer.Instance)
                    : source.OrderByDescending(selector, NullAwareComparer.Instance);
            }
            else
            {
                ordered = key.Direction == SortDirection.Asc
                    ? ordered.ThenBy(selector, NullAwareComparer.Instance)
                    : ordered.ThenByDescending(selector, NullAwareComparer.Instance);
            }
        }
        // With no sort keys, the source is returned unordered, although Apply already skips this
        // call in that case.
        return ordered ?? source;
    }

    /// <summary>
    /// Variable-type aware comparison for <see cref="CompoundValue"/> field
    /// values. Nulls sort before any non-null value; numbers of differing
    /// types are compared as doubles.
    /// </summary>
    private static int CompareValues(object? left, object? right)
    {
        if (left == null && right == null)
        {
            return 0;
        }
        if (left == null)
        {
            return -1;
        }
        if (right == null)
        {
            return 1;
        }

        // Values of the same comparable type compare directly. Otherwise numbers are widened, so
        // long 3 against double 2.5 becomes 3.0 against 2.5 and gives 1. A string against a long
        // throws here, and the exception surfaces from Apply's ToArray.
        if (left is IComparable cmp && left.GetType() == right.GetType())
        {
            return cmp.CompareTo(right);
        }

        // Numeric cross-type comparison: compare as doubles when both sides
        // are numbers (long vs double vs decimal).
        if (TryToDouble(left, out double ld) && TryToDouble(right, out double rd))
        {
            return ld.CompareTo(rd);
        }

        throw new InvalidOperationException(
            $"Cannot compare values of types {left.GetType().Name} and {right.GetType().Name}.");
    }

    private static bool TryToDouble(object value, out double result)
    {
        switch (value)
        {
            case double d: result = d; return true;
            case float f: result = f; return true;
            case int i: result = i; return true;
            case long l: result = l; return true;
            case short s: result = s; return true;
            case byte b: result = b; return true;
            // Casting decimal to double can round away digits, so decimals that differ only past
            // double precision compare as equal.
            case decimal m: result = (double)m; return true;
            default: result = 0; return false;
        }
    }

    /// <summary>
    /// This adapts CompareValues for LINQ sorting, so nulls come first in ascending order and last
    /// in descending order, matching predicate semantics.
    /// </summary>
    private sealed class NullAwareComparer : IComparer<object?>
    {
        public static readonly NullAwareComparer Instance = new();

        public int Compare(object? x, object? y) => CompareValues(x, y);
    }
}
