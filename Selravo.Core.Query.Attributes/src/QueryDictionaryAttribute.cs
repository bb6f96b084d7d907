using System;

namespace Selravo.Core.Query.Attributes;

/// <summary>
/// Marks a Dictionary&lt;string, object&gt; property to be queryable by any arbitrary key.
/// This allows users to query dynamic metadata/custom fields.
///
/// Example:
/// public class ModelDatabaseQuery
/// {
///     [QueryDictionary("Metadata")]
///     public Dictionary&lt;string, object&gt; Metadata { get; set; }
/// }
///
/// Query users can then do: metadata_key:value or any_custom_key:value
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class QueryDictionaryAttribute : Attribute
{
    /// <summary>
    /// The name of the property to query against (e.g., "Metadata", "Properties", "Fields")
    /// </summary>
    public string FieldName { get; }

    /// <summary>
    /// Stores the name as given, with no null or empty check; AllowMultiple is false, so each
    /// property carries at most one dictionary field name.
    /// </summary>
    public QueryDictionaryAttribute(string fieldName)
    {
        FieldName = fieldName;
    }
}
