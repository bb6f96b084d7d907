namespace Selravo.Core.Query.Metadata;

/// <summary>
/// Represents a single-word alias that stands for a specific field value.
/// </summary>
public class QueryAliasMetadata
{
    /// <summary>
    /// Gets the single-word alias (e.g. "inc", "wo", "warn").
    /// Must be a single identifier with no spaces.
    /// </summary>
    public required string Alias { get; init; }

    /// <summary>
    /// Gets the actual value this alias represents.
    /// </summary>
    public object? Value { get; init; }
}

/// <summary>
/// Represents a query example for documentation.
/// </summary>
public class QueryExampleMetadata
{
    /// <summary>
    /// Gets or initializes the query string.
    /// </summary>
    public required string Query { get; init; }

    /// <summary>
    /// Gets or initializes the description of what the query does.
    /// </summary>
    public required string Description { get; init; }
}
