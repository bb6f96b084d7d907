using System;

namespace Selravo.Core.Query.Attributes;

/// <summary>
/// Maps a query keyword to a specific property value.
/// Multiple QueryAlias attributes can be used on the same property.
///
/// Example:
/// public class ObjectOutputQuery
/// {
///     [QueryAlias("ref", null)]
///     [QueryAlias("r", null)]
///     public bool IsReference { get; set; }
/// }
/// // Query users: "ref:ACME123" or "r:PROD001" both work
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class QueryAliasAttribute : Attribute
{
    /// <summary>The query keyword that maps to this property</summary>
    public string Alias { get; }

    /// <summary>The value to set when this alias is used (null = just a flag)</summary>
    public object Value { get; }

    /// <summary>
    /// Omitting value leaves it null, which the property docs treat as a plain flag; the
    /// constructor stores both arguments as given, without validation, so null or duplicate aliases
    /// pass through.
    /// </summary>
    public QueryAliasAttribute(string alias, object value = null)
    {
        Alias = alias;
        Value = value;
    }
}
