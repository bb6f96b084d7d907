using System;

namespace Selravo.Core.Query.Attributes;

/// <summary>
/// Marks a property in a query model to map to a database field name or dictionary key.
///
/// Example:
/// - Property name: DataID, Query field name: "data_id"
/// - Property name: MetadataField ("PartNumber"), Query field name: "partno" (queries model.Data["PartNumber"])
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class QueryFieldAttribute : Attribute
{
    /// <summary>
    /// The database field name to query against.
    /// </summary>
    public string FieldName { get; }

    /// <summary>
    /// The name is stored verbatim, so casing and spelling must match the target field; each
    /// property allows only one mapping.
    /// </summary>
    public QueryFieldAttribute(string fieldName)
    {
        FieldName = fieldName;
    }
}
