using System.Text;

namespace Selravo.Core.Query.Metadata;

/// <summary>
/// Metadata about a queryable type.
/// </summary>
public class QueryTypeMetadata<T>
{
    public Type Type { get; } = typeof(T);
    
    /// <summary>
    /// All queryable fields by field name.
    /// </summary>
    public IReadOnlyDictionary<string, QueryFieldMetadata> Fields { get; init; } = 
        new Dictionary<string, QueryFieldMetadata>(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Fields marked with [QueryContains] for default search.
    /// </summary>
    public IReadOnlyList<QueryFieldMetadata> ContainsSearchableFields { get; init; } = [];
    
    /// <summary>
    /// Fields that support ordering (IComparable or IComparable&lt;T&gt;).
    /// </summary>
    public IReadOnlyList<QueryFieldMetadata> SortableFields { get; init; } = [];
    
    /// <summary>
    /// Example queries from [QueryExample].
    /// </summary>
    public IReadOnlyList<QueryExampleMetadata> Examples { get; init; } = [];
    
    /// <summary>
    /// Default sort field name from [QuerySort] attribute, or inferred from "Name"/"Id" property.
    /// </summary>
    public string? DefaultSortField { get; init; }
    
    /// <summary>
    /// Whether the default sort is descending.
    /// </summary>
    public bool DefaultSortDescending { get; init; }
    
    /// <summary>
    /// Gets a field by name.
    /// </summary>
    public QueryFieldMetadata? GetField(string fieldName)
    {
        // Returns null for an unknown name; lookup is case-insensitive only if the supplied Fields
        // dictionary was built with that comparer.
        Fields.TryGetValue(fieldName, out var field);
        return field;
    }
    
    /// <summary>
    /// Finds an alias by its keyword, returns both the field and alias metadata.
    /// </summary>
    public (QueryFieldMetadata Field, QueryAliasMetadata Alias)? GetAlias(string alias)
    {
        // Linear scan over all fields; if two fields declare the same alias, whichever field
        // enumerates first wins.
        foreach (var field in Fields.Values)
        {
            var matchingAlias = field.Aliases.FirstOrDefault(a => 
                a.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase));
            
            if (matchingAlias != null)
                return (field, matchingAlias);
        }
        
        return null;
    }
    
    public string GetFilterHelp()
    {
        var sb = new StringBuilder();
        
        // Fields
        sb.AppendLine("FIELDS");
        foreach (var field in Fields.Values)
        {
            var displayName = field.DisplayName ?? field.FieldName;
            // Marks fields that take part in the default search for unqualified terms.
            var containsOrder = field.IsContainsSearchable ? " (default)" : "";
            
            if (field.IsDictionary)
            {
                // Dictionary fields are shown with a [key] suffix, e.g. "tags[key] - Tags".
                sb.AppendLine($"  {field.FieldName}[key] - {displayName}{containsOrder}");
            }
            else
            {
                sb.AppendLine($"  {field.FieldName} - {displayName}{containsOrder}");
            }
        }
        
        // Aliases
        var aliasedFields = Fields.Values.Where(f => f.Aliases.Count > 0).ToList();
        // The ALIASES section is omitted entirely when no field declares an alias.
        if (aliasedFields.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("ALIASES (use with is:)");
            foreach (var field in aliasedFields)
            {
                foreach (var alias in field.Aliases)
                {
                    sb.AppendLine($"  is: {alias.Alias} - {field.DisplayName ?? field.FieldName}");
                }
            }
        }
        
        // Syntax
        sb.AppendLine();
        sb.AppendLine("SYNTAX");
        sb.AppendLine("  Wildcard *, e.g. name: pump*, name: *pump");
        sb.AppendLine("  Exact \"text\", e.g. name:\"Pump 1\"");
        sb.AppendLine("  Comparators > < >= <= !=, e.g. value > 100");
        sb.AppendLine("  Exists, e.g. has: value, has: description");
        sb.AppendLine("  Negate, e.g. -name: pump*, NOT is: active");
        sb.AppendLine("  Logic, e.g. name: pump* AND is: good OR is: bad");
        sb.AppendLine("  Group, e.g. (is: good OR is: uncertain) name: pump*");
        
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
