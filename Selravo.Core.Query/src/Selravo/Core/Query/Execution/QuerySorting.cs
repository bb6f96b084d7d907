namespace Selravo.Core.Query.Execution;

/// <summary>
/// Represents a single sort field specification.
/// </summary>
public class QuerySorting
{
    /// <summary>
    /// The field name to sort by (case-insensitive).
    /// </summary>
    public required string FieldName { get; init; }

    /// <summary>
    /// The dictionary key if sorting by a dictionary value.
    /// </summary>
    public string? DictionaryKey { get; init; }

    /// <summary>
    /// Whether to sort in descending order.
    /// </summary>
    public bool Descending { get; init; }
}
