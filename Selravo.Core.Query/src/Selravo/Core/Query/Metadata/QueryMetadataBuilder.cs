/*
 * Turns the public properties of T into query metadata once and reuses the result. Build returns a
 * cached instance, and only on the first call does it take a lock and check again, so concurrent
 * first callers share one build. BuildInternal reads type attributes for examples and the default
 * sort. It then turns each property carrying QueryFieldAttribute into field metadata, stored by
 * lowercased name in a case-insensitive map and also added to the contains and sortable lists.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Selravo.Core.Query.Attributes;

namespace Selravo.Core.Query.Metadata;

/// <summary>
/// Builds and caches query metadata for a type using reflection and attributes.
/// </summary>
public static class QueryMetadataBuilder<T>
{
    /// <summary>
    /// Static fields of a generic class exist once per closed type, so each T keeps its own cache,
    /// and nothing ever clears it.
    /// </summary>
    private static QueryTypeMetadata<T>? _cachedMetadata;
    private static readonly object _lock = new();
    
    public static QueryTypeMetadata<T> Build()
    {
        if (_cachedMetadata != null)
            return _cachedMetadata;
        
        lock (_lock)
        {
            // This is checked again under the lock because another thread may have finished the
            // build while this one waited.
            if (_cachedMetadata != null)
                return _cachedMetadata;
            
            _cachedMetadata = BuildInternal();
            return _cachedMetadata;
        }
    }
    
    private static QueryTypeMetadata<T> BuildInternal()
    {
        var type = typeof(T);
        var fields = new Dictionary<string, QueryFieldMetadata>(StringComparer.OrdinalIgnoreCase);
        var containsFields = new List<QueryFieldMetadata>();
        var sortableFields = new List<QueryFieldMetadata>();
        
        // Get type examples
        var examples = new List<QueryExampleMetadata>();
        foreach (var exampleAttr in type.GetCustomAttributes<QueryExampleAttribute>())
        {
            examples.Add(new QueryExampleMetadata
            {
                Query = exampleAttr.Query,
                Description = exampleAttr.Description
            });
        }
        
        // Get type-level sort attribute or infer from Name/Id
        string? defaultSortField = null;
        bool defaultSortDescending = false;
        var sortAttr = type.GetCustomAttribute<QuerySortAttribute>();
        if (sortAttr != null)
        {
            // An explicit QuerySort attribute wins, and its field name is lowercased to match the
            // keys in the field map.
            defaultSortField = sortAttr.Field.ToLowerInvariant();
            defaultSortDescending = sortAttr.Descending;
        }
        else
        {
            // Inference: prefer Name, fall back to Id
            var hasName = type.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance) != null;
            // Inference only checks that a public Name or Id property exists, not that it is a
            // query field. Name wins when both exist, the inferred sort is ascending, and with
            // neither the default stays null.
            var hasId = type.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance) != null;
            if (hasName)
                defaultSortField = "name";
            else if (hasId)
                defaultSortField = "id";
        }
        
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var fieldAttr = property.GetCustomAttribute<QueryFieldAttribute>();
            // Properties without QueryFieldAttribute are skipped even if they carry other query
            // attributes.
            if (fieldAttr == null)
                continue;
            
            var displayAttr = property.GetCustomAttribute<DisplayAttribute>();
            var containsAttr = property.GetCustomAttribute<QueryContainsAttribute>();
            var dictAttr = property.GetCustomAttribute<QueryDictionaryAttribute>();
            
            // Check if this is a dictionary type
            bool isDictionary = false;
            Type? dictKeyType = null;
            Type? dictValueType = null;
            
            // Dictionary key access needs both the attribute and a dictionary type; the attribute
            // on any other type leaves IsDictionary false.
            if (dictAttr != null)
            {
                isDictionary = TryGetDictionaryTypes(property.PropertyType, out dictKeyType, out dictValueType);
            }
            
            // Alias keywords are lowercased so GetAlias and the help text see one form, while
            // alias values are kept as given.
            var aliases = property.GetCustomAttributes<QueryAliasAttribute>()
                .Select(a => new QueryAliasMetadata
                {
                    Alias = a.Alias.ToLowerInvariant(),
                    Value = a.Value
                })
                .ToList();
            
            // Check if type is orderable using framework interfaces
            var isOrderable = IsOrderableType(property.PropertyType);
            
            var fieldMeta = new QueryFieldMetadata
            {
                FieldName = fieldAttr.FieldName.ToLowerInvariant(),
                PropertyName = property.Name,
                PropertyType = property.PropertyType,
                PropertyInfo = property,
                DisplayName = displayAttr?.Name,
                Description = displayAttr?.Description,
                IsContainsSearchable = containsAttr != null,
                IsOrderable = isOrderable,
                Aliases = aliases,
                IsDictionary = isDictionary,
                DictionaryKeyType = dictKeyType,
                DictionaryValueType = dictValueType
            };
            
            // This assigns rather than adds, so a second property with the same field name in any
            // case replaces the first in the map, while both stay in the contains and sortable
            // lists.
            fields[fieldMeta.FieldName] = fieldMeta;
            
            if (fieldMeta.IsContainsSearchable)
                containsFields.Add(fieldMeta);
            
            if (fieldMeta.IsOrderable)
                sortableFields.Add(fieldMeta);
        }
        
        return new QueryTypeMetadata<T>
        {
            Fields = fields,
            ContainsSearchableFields = containsFields,
            SortableFields = sortableFields,
            Examples = examples,
            DefaultSortField = defaultSortField,
            DefaultSortDescending = defaultSortDescending
        };
    }
    
    /// <summary>
    /// Nullable wrappers are unwrapped first, so int? counts as orderable through int's
    /// IComparable. A type that implements only the generic IComparable of itself is caught by the
    /// second check.
    /// </summary>
    private static bool IsOrderableType(Type type)
    {
        // Handle nullable types
        var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
        
        // Check for non-generic IComparable
        if (typeof(IComparable).IsAssignableFrom(underlyingType))
            return true;
        
        // Check for IComparable<T> interface
        var comparableInterface = typeof(IComparable<>).MakeGenericType(underlyingType);
        if (comparableInterface.IsAssignableFrom(underlyingType))
            return true;
        
        return false;
    }
    
    private static bool TryGetDictionaryTypes(Type type, out Type? keyType, out Type? valueType)
    {
        keyType = null;
        valueType = null;
        
        // Only constructed generic types are examined.
        if (!type.IsGenericType)
            return false;
        
        var genericDef = type.GetGenericTypeDefinition();
        
        // Check for Dictionary<K,V> or IDictionary<K,V>
        if (genericDef == typeof(Dictionary<,>) || genericDef == typeof(IDictionary<,>))
        {
            // IDictionary<,> is matched here by definition because an interface type does not list
            // itself among its own GetInterfaces results.
            var args = type.GetGenericArguments();
            keyType = args[0];
            valueType = args[1];
            return true;
        }
        
        // Check interfaces
        foreach (var iface in type.GetInterfaces())
        {
            // Other generic types, such as SortedDictionary<string,double>, are recognized through
            // their IDictionary<,> interface, and the first such interface found supplies the key
            // and value types.
            if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IDictionary<,>))
            {
                var args = iface.GetGenericArguments();
                keyType = args[0];
                valueType = args[1];
                return true;
            }
        }
        
        return false;
    }
}
