namespace Selravo.Atlas.QueryEngine.Results;

/// <summary>
/// Output of a query. One row per matched result. Each row is an ordered list
/// of values aligned to <see cref="Columns" />.
/// </summary>
public sealed record QueryResult(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Data);
