namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Helper functions for Cypher arithmetic operators.
/// Handles null propagation, type coercion (int/long/double), and string concatenation for <c>+</c>.
/// </summary>
public static class ArithmeticHelper
{
    /// <summary>
    /// decimal, float and double are not integral, so any of them on either side sends the result
    /// to double.
    /// </summary>
    private static bool IsIntegral(object? v) => v is sbyte or byte or short or ushort or int or uint or long or ulong;

    /// <summary>
    /// Cypher <c>+</c>. Numeric addition when both operands are numeric; otherwise
    /// string concatenation via the operand's <see cref="object.ToString"/>. If either
    /// operand is a string the result is the concatenation rendered with the non-string
    /// operand on whichever side it appears.
    /// </summary>
    public static object? Add(object? a, object? b)
    {
        // String concatenation: if either side is a string, concat.
        if (a is string || b is string)
            return (a?.ToString() ?? string.Empty) + (b?.ToString() ?? string.Empty);
        // This null check comes after the string test, so "a" + null gives "a" rather than null.
        if (a == null || b == null) return null;

        // Numeric addition. Keep integral types integral; promote to double otherwise.
        if (IsIntegral(a) && IsIntegral(b))
            return Convert.ToInt64(a) + Convert.ToInt64(b);

        if (!ComparisonHelper.IsNumeric(a) || !ComparisonHelper.IsNumeric(b))
            return a.ToString() + b.ToString();

        return Convert.ToDouble(a) + Convert.ToDouble(b);
    }

    public static object? Subtract(object? a, object? b)
    {
        if (a == null || b == null) return null;
        if (IsIntegral(a) && IsIntegral(b))
            return Convert.ToInt64(a) - Convert.ToInt64(b);
        return Convert.ToDouble(a) - Convert.ToDouble(b);
    }

    public static object? Multiply(object? a, object? b)
    {
        if (a == null || b == null) return null;
        if (IsIntegral(a) && IsIntegral(b))
            return Convert.ToInt64(a) * Convert.ToInt64(b);
        return Convert.ToDouble(a) * Convert.ToDouble(b);
    }

    /// <summary>
    /// Cypher division returns null on divide-by-zero rather than throwing.
    /// </summary>
    public static object? Divide(object? a, object? b)
    {
        if (a == null || b == null) return null;
        if (IsIntegral(a) && IsIntegral(b))
        {
            var rhsInt = Convert.ToInt64(b);
            // The zero check guards against DivideByZeroException; integer division truncates
            // toward zero, so 7 / 2 gives 3.
            if (rhsInt == 0) return null;
            return Convert.ToInt64(a) / rhsInt;
        }
        var rhs = Convert.ToDouble(b);
        // A float zero divisor also yields null rather than Infinity or NaN.
        if (rhs == 0) return null;
        return Convert.ToDouble(a) / rhs;
    }

    public static object? Modulo(object? a, object? b)
    {
        if (a == null || b == null) return null;
        if (IsIntegral(a) && IsIntegral(b))
        {
            var rhsInt = Convert.ToInt64(b);
            if (rhsInt == 0) return null;
            // The sign follows the dividend: -7 % 3 gives -1.
            return Convert.ToInt64(a) % rhsInt;
        }
        var rhs = Convert.ToDouble(b);
        if (rhs == 0) return null;
        return Convert.ToDouble(a) % rhs;
    }

    public static object? Negate(object? a)
    {
        if (a == null) return null;
        if (IsIntegral(a))
            return -Convert.ToInt64(a);
        return -Convert.ToDouble(a);
    }
}
