/*
 * Evaluates comparison and membership operators on boxed runtime values. Each operator handles
 * nulls itself, then reduces the pair to a sign through CoerceAndCompare: numbers as doubles, two
 * strings ordinally, otherwise IComparable and then Equals. IsNumeric is also used by
 * ArithmeticHelper.Add.
 */
namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Helper functions for expression comparison operations.
/// </summary>
public static class ComparisonHelper
{
    public static bool Equal(object? a, object? b)
    {
        // Two nulls count as equal here, so In finds a null value in a list that holds a null.
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        return CoerceAndCompare(a, b) == 0;
    }

    public static bool NotEqual(object? a, object? b) => !Equal(a, b);

    public static bool LessThan(object? a, object? b)
    {
        // A null on either side makes every ordering comparison false, whatever the other operand
        // is.
        if (a == null || b == null) return false;
        return CoerceAndCompare(a, b) < 0;
    }

    public static bool GreaterThan(object? a, object? b)
    {
        if (a == null || b == null) return false;
        return CoerceAndCompare(a, b) > 0;
    }

    public static bool LessOrEqual(object? a, object? b)
    {
        if (a == null || b == null) return false;
        return CoerceAndCompare(a, b) <= 0;
    }

    public static bool GreaterOrEqual(object? a, object? b)
    {
        if (a == null || b == null) return false;
        return CoerceAndCompare(a, b) >= 0;
    }

    public static bool In(object? value, object? list)
    {
        // A list argument that isn't enumerable, including null, gives false rather than throwing.
        if (list is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (Equal(value, item)) return true;
            }
        }
        return false;
    }

    private static int CoerceAndCompare(object a, object b)
    {
        // Numeric comparison
        if (IsNumeric(a) && IsNumeric(b))
        {
            // Mixed numeric types meet as doubles, so int 2 equals double 2.0.
            var da = Convert.ToDouble(a);
            var db = Convert.ToDouble(b);
            return da.CompareTo(db);
        }

        // String comparison
        if (a is string sa && b is string sb)
        {
            return string.Compare(sa, sb, StringComparison.Ordinal);
        }

        // Fallback: compare via IComparable if possible
        if (a is IComparable ca)
        {
            // When the two types differ and CompareTo rejects them, for example an int compared
            // with a string, the equality check below decides instead.
            try
            {
                return ca.CompareTo(b);
            }
            catch (ArgumentException)
            {
            }
        }

        // Unequal values that CompareTo can't order yield -1.
        return a.Equals(b) ? 0 : -1;
    }

    internal static bool IsNumeric(object value)
    {
        return value is int or long or float or double or decimal or
               short or byte or uint or ulong or ushort or sbyte;
    }
}
