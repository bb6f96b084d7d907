using Selravo.Core.Query.Metadata;

namespace Selravo.Core.Query.Execution;

/// <summary>
/// Interface for query filter operations.
/// </summary>
/// <typeparam name="T">The type to filter.</typeparam>
public interface IQueryFilter<T>
{
    /// <summary>
    /// Queryable field metadata for this type.
    /// </summary>
    QueryTypeMetadata<T> Metadata { get; }

    /// <summary>
    /// Filters a collection according to the query and options.
    /// </summary>
    /// <param name="source">The items to filter.</param>
    /// <param name="query">The query string (can be null or empty).</param>
    /// <param name="options">Pagination, sorting, and count options.</param>
    /// <returns>Filtered result with optional total count.</returns>
    QueryFilterResult<T> Filter(IEnumerable<T> source, string? query, QueryFilterOptions? options = null);

    /// <summary>
    /// Applies a query to filter items without pagination or sorting.
    /// </summary>
    /// <param name="source">The items to filter.</param>
    /// <param name="query">The query string.</param>
    /// <returns>Items matching the query.</returns>
    IEnumerable<T> Apply(IEnumerable<T> source, string? query);

    /// <summary>
    /// Validates a query string without throwing exceptions.
    /// </summary>
    /// <param name="query">The query string to validate.</param>
    /// <returns>True if valid, false otherwise.</returns>
    bool Validate(string? query);

    /// <summary>
    /// Validates a query string and returns the error message if invalid.
    /// </summary>
    /// <param name="query">The query string to validate.</param>
    /// <param name="errorMessage">Error message if invalid.</param>
    /// <returns>True if valid, false otherwise.</returns>
    bool TryValidate(string? query, out string? errorMessage);
}
