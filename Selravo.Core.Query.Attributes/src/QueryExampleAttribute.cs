using System;

namespace Selravo.Core.Query.Attributes;

/// <summary>
/// Provides an example query for a query class.
/// Useful for documenting supported queries and helping users understand the syntax.
///
/// Example usage:
/// [QueryExample("child:PARENT123", "Find all objects that are children of PARENT123")]
/// public class ObjectOutputQuery { ... }
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class QueryExampleAttribute : Attribute
{
    /// <summary>The example query string (e.g., "child:PARENT123")</summary>
    public string Query { get; }

    /// <summary>Description of what the query does</summary>
    public string Description { get; }

    /// <summary>
    /// Both strings are stored unchecked, so an empty or malformed query is kept as is;
    /// AllowMultiple lets one class list several examples.
    /// </summary>
    public QueryExampleAttribute(string query, string description)
    {
        Query = query;
        Description = description;
    }
}
