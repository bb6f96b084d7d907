namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Cypher math functions (#195). Return double, except <c>sign</c> which returns a long.
/// </summary>
public static class MathFunctions
{
    public static object? Abs(object? value)
        => value is null ? null : Math.Abs(Convert.ToDouble(value));

    public static object? Ceil(object? value)
        => value is null ? null : Math.Ceiling(Convert.ToDouble(value));

    public static object? Floor(object? value)
        => value is null ? null : Math.Floor(Convert.ToDouble(value));

    /// <summary>
    /// Halves round away from zero, so 2.5 gives 3 and -2.5 gives -3 rather than the banker's
    /// rounding that is Math.Round's default.
    /// </summary>
    public static object? Round(object? value)
        => value is null ? null : Math.Round(Convert.ToDouble(value), MidpointRounding.AwayFromZero);

    public static object? Sign(object? value)
        => value is null ? null : (object)(long)Math.Sign(Convert.ToDouble(value));

    public static object? Rand() => Random.Shared.NextDouble();
}
