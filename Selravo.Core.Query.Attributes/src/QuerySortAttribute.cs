using System;

namespace Selravo.Core.Query.Attributes;

/// <summary>
/// Defines the default sort order for a query when results are flattened.
/// Applied to the query class to specify sort field and direction.
///
/// Example:
/// [QuerySort("data_index")]  // Ascending by default
/// public class ModelDatabaseQuery { ... }
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class QuerySortAttribute : Attribute
{
    /// <summary>
    /// The field name to sort by (must exist in the query class).
    /// </summary>
    public string Field { get; }

    /// <summary>
    /// True for descending order, false for ascending (default: false)
    /// </summary>
    public bool Descending { get; }

    /// <summary>
    /// Omitting descending gives ascending order; the field name is not checked here, so a name
    /// missing from the query class is accepted.
    /// </summary>
    public QuerySortAttribute(string field, bool descending = false)
    {
        Field = field;
        Descending = descending;
    }
}
