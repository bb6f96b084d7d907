using System.Reflection;

namespace Selravo.Core.Query.Metadata;

/// <summary>
/// Metadata about a queryable field.
/// </summary>
public class QueryFieldMetadata
{
    /// <summary>
    /// The query field name (lowercase).
    /// </summary>
    public required string FieldName { get; init; }
    
    /// <summary>
    /// The property name on the source type.
    /// </summary>
    public required string PropertyName { get; init; }
    
    /// <summary>
    /// The property type.
    /// </summary>
    public required Type PropertyType { get; init; }
    
    /// <summary>
    /// The property info for reflection.
    /// </summary>
    public required PropertyInfo PropertyInfo { get; init; }
    
    /// <summary>
    /// Display name from DataAnnotations, or the property name if not specified.
    /// </summary>
    public string? DisplayName { get; init; }
    
    /// <summary>
    /// Description from DataAnnotations.
    /// </summary>
    public string? Description { get; init; }
    
    /// <summary>
    /// Whether this field is marked for contains searching.
    /// </summary>
    public bool IsContainsSearchable { get; init; }
    
    /// <summary>
    /// Whether this field is orderable (implements IComparable or IComparable&lt;T&gt;).
    /// </summary>
    public bool IsOrderable { get; init; }
    
    /// <summary>
    /// Aliases that map to this field.
    /// </summary>
    public IReadOnlyList<QueryAliasMetadata> Aliases { get; init; } = [];
    
    /// <summary>
    /// Whether this is a dictionary field that supports key access.
    /// </summary>
    public bool IsDictionary { get; init; }
    
    /// <summary>
    /// The key type for dictionary fields.
    /// </summary>
    public Type? DictionaryKeyType { get; init; }
    
    /// <summary>
    /// The value type for dictionary fields.
    /// </summary>
    public Type? DictionaryValueType { get; init; }
}
