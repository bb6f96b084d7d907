using Selravo.Core.Query.Parsing;

namespace Selravo.Core.Query.Execution;

/// <summary>
/// Result of a filter execution.
/// </summary>
public class QueryFilterResult<T>
{
    /// <summary>
    /// The filtered items.
    /// </summary>
    public required IReadOnlyList<T> Items { get; init; }
    
    /// <summary>
    /// Total count before skip/limit (-1 if not counted).
    /// </summary>
    public int TotalCount { get; init; } = -1;
    
    /// <summary>
    /// Number of items skipped before this page.
    /// </summary>
    public int Skip { get; init; }
    
    /// <summary>
    /// Whether there are more items after this page.
    /// </summary>
    public bool HasMore => TotalCount >= 0 && TotalCount > Skip + Items.Count;
}

/// <summary>
/// Options for filter execution.
/// </summary>
public class QueryFilterOptions
{
    /// <summary>
    /// Sortings are cached and cleared when Sort changes; setting SortDescending afterwards does
    /// not invalidate a cache already built.
    /// </summary>
    private string? _sortString;
    private List<QuerySorting>? _sortings;
    
    /// <summary>
    /// Maximum number of items to return. Null means no limit.
    /// </summary>
    public int? Limit { get; set; }
    
    /// <summary>
    /// Number of items to skip before returning results.
    /// </summary>
    public int Skip { get; set; }
    
    /// <summary>
    /// Sort expression string e.g. "name:asc value:desc", or short-form "name" combined with SortDescending.
    /// </summary>
    public string? Sort
    {
        get => _sortString;
        set
        {
            _sortString = value;
            _sortings = null; // invalidate cache
        }
    }
    
    /// <summary>
    /// If Sort is a short-form field name without a colon, apply descending sort.
    /// </summary>
    public bool SortDescending { get; set; }
    
    /// <summary>
    /// Parsed sort directives. Computed lazily from Sort and SortDescending.
    /// </summary>
    public IReadOnlyList<QuerySorting> Sortings => _sortings ??= ParseSortings();
    
    private List<QuerySorting> ParseSortings()
    {
        var parsed = QuerySortParser.Parse(Sort);
        // Short-form: Sort="name" with SortDescending=true → apply descending
        if (parsed.Count == 1 && Sort != null && !Sort.Contains(' ') && SortDescending)
        {
            return [new QuerySorting { FieldName = parsed[0].FieldName, DictionaryKey = parsed[0].DictionaryKey, Descending = true }];
        }
        return parsed;
    }
    
    /// <summary>
    /// Whether to count total matching items (requires full enumeration).
    /// </summary>
    public bool CountTotal { get; set; }
}
