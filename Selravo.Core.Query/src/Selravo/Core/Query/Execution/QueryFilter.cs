/*
 * Turns query strings into compiled predicates, applies them to in-memory sequences, then orders
 * and pages the result. Filter runs Apply, which goes from lexer to parser to expression builder
 * to a compiled delegate. It then runs ApplyOrdering, which uses the request sortings or else the
 * metadata default, chaining OrderBy/ThenBy over cached key selectors, and finally one of two
 * paging paths chosen by CountTotal. The two concurrent caches are shared by every call on the
 * instance, and ClearCache empties both. TryValidate runs the same parse and build pipeline but
 * neither compiles nor caches, and turns parse and filter exceptions into a false result.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Selravo.Core.Query.Metadata;
using Selravo.Core.Query.Parsing;

namespace Selravo.Core.Query.Execution;

/// <summary>
/// Thread-safe query filter that applies query strings to collections.
/// Caches compiled lambda expressions for performance.
/// </summary>
/// <typeparam name="T">The type to filter.</typeparam>
public sealed class QueryFilter<T> : IQueryFilter<T>
{
    private readonly QueryTypeMetadata<T> _metadata;
    /// <summary>
    /// Keyed by the exact query text, so queries that differ only in spacing compile and cache
    /// separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<T, bool>> _predicateCache = new();
    /// <summary>
    /// Values are stored as Delegate but are always Func&lt;T, object?&gt;, cast back in
    /// GetKeySelector.
    /// </summary>
    private readonly ConcurrentDictionary<string, Delegate> _keySelectorCache = new();

    /// <inheritdoc />
    public QueryTypeMetadata<T> Metadata => _metadata;

    /// <summary>
    /// Creates a new query filter with auto-generated metadata.
    /// </summary>
    public QueryFilter()
    {
        _metadata = QueryMetadataBuilder<T>.Build();
    }

    /// <summary>
    /// Creates a new query filter with the specified metadata.
    /// </summary>
    public QueryFilter(QueryTypeMetadata<T> metadata)
    {
        _metadata = metadata;
    }

    /// <inheritdoc />
    public QueryFilterResult<T> Filter(IEnumerable<T> source, string? query, QueryFilterOptions? options = null)
    {
        options ??= new QueryFilterOptions();

        // Step 1: Filter
        var filtered = Apply(source, query);

        // Step 2: Sort
        filtered = ApplyOrdering(filtered, options);

        // Counting needs the whole filtered sequence in memory, while the uncounted path can stay
        // lazy until the final ToList.
        if (options.CountTotal)
        {
            return FilterWithCount(filtered, options);
        }

        return FilterWithoutCount(filtered, options);
    }

    private QueryFilterResult<T> FilterWithCount(IEnumerable<T> filtered, QueryFilterOptions options)
    {
        // Materializing here runs the filter and sort once, so both the count and the page come
        // from the same list.
        var materialized = filtered.ToList();
        var totalCount = materialized.Count;

        // Step 3: Paginate
        var skip = options.Skip;
        // With no limit the page runs to the end: 10 items and Skip 4 give limit 6.
        var limit = options.Limit ?? materialized.Count - skip;

        // Guards GetRange, which would throw for a start index past the end: 10 items and Skip 12
        // return no items but TotalCount 10.
        if (skip >= materialized.Count)
        {
            return new QueryFilterResult<T>
            {
                Items = [],
                TotalCount = totalCount,
                Skip = skip
            };
        }

        // Clamps a limit larger than what remains: 10 items, Skip 4 and Limit 10 become
        // GetRange(4, 6).
        limit = Math.Min(limit, materialized.Count - skip);
        var items = materialized.GetRange(skip, limit);

        return new QueryFilterResult<T>
        {
            Items = items,
            TotalCount = totalCount,
            Skip = skip
        };
    }

    private QueryFilterResult<T> FilterWithoutCount(IEnumerable<T> filtered, QueryFilterOptions options)
    {
        // Step 3: Paginate
        IEnumerable<T> paginated = filtered;

        if (options.Skip > 0)
        {
            paginated = paginated.Skip(options.Skip);
        }

        if (options.Limit.HasValue)
        {
            paginated = paginated.Take(options.Limit.Value);
        }

        // Step 4: Materialize
        var items = paginated.ToList();

        // TotalCount -1 marks that no count was computed, and Skip is left at its default here.
        return new QueryFilterResult<T>
        {
            Items = items,
            TotalCount = -1
        };
    }

    /// <inheritdoc />
    public IEnumerable<T> Apply(IEnumerable<T> source, string? query)
    {
        // Null or whitespace returns the source itself, unfiltered and not copied.
        if (string.IsNullOrWhiteSpace(query))
        {
            return source;
        }

        // Parsing and building happen now, so an invalid query throws from Apply rather than
        // during enumeration.
        var predicate = GetOrBuildPredicate(query);
        // Where is lazy, so the predicate runs only when the caller enumerates.
        return source.Where(predicate);
    }

    /// <inheritdoc />
    public bool Validate(string? query)
    {
        return TryValidate(query, out _);
    }

    /// <inheritdoc />
    public bool TryValidate(string? query, out string? errorMessage)
    {
        // Only parse and filter exceptions become false; any other exception type propagates.
        try
        {
            var lexer = new QueryLexer(query!);
            var parser = new QueryParser<T>(lexer.Tokenize(), _metadata);
            var ast = parser.Parse();

            if (ast is null)
            {
                errorMessage = null;
                return true; // Empty query is valid
            }

            // Try to build the expression (validates fields and values)
            var builder = new QueryExpressionBuilder<T>(_metadata);
            // The built expression is discarded, because building is done only for the errors it
            // raises.
            builder.Build(ast);

            errorMessage = null;
            return true;
        }
        catch (QueryParseException ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        catch (QueryFilterException ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Clears the compiled query cache.
    /// </summary>
    public void ClearCache()
    {
        _predicateCache.Clear();
        _keySelectorCache.Clear();
    }

    private Func<T, bool> GetOrBuildPredicate(string query)
    {
        // If the factory throws, ConcurrentDictionary stores nothing, so a bad query is re-parsed
        // and throws again on every call.
        return _predicateCache.GetOrAdd(query, q =>
        {
            var lexer = new QueryLexer(q);
            var parser = new QueryParser<T>(lexer.Tokenize(), _metadata);
            var ast = parser.Parse();

            if (ast is null)
            {
                // Parse returning null is treated as a match-all predicate, and that predicate is
                // cached like any other.
                return _ => true; // Empty query matches everything
            }

            var builder = new QueryExpressionBuilder<T>(_metadata);
            var expression = builder.Build(ast);

            return expression.Compile();
        });
    }

    private IEnumerable<T> ApplyOrdering(IEnumerable<T> source, QueryFilterOptions options)
    {
        // Use request sortings if provided, otherwise fall back to metadata default
        var sortings = options.Sortings;

        // An empty request list falls back to the metadata default sort, and with no default the
        // input order is kept.
        if (sortings.Count == 0)
        {
            // Fall back to metadata default sort
            if (!string.IsNullOrEmpty(_metadata.DefaultSortField))
            {
                sortings = new List<QuerySorting>
                {
                    new()
                    {
                        FieldName = _metadata.DefaultSortField,
                        Descending = _metadata.DefaultSortDescending
                    }
                };
            }
            else
            {
                return source; // No ordering
            }
        }

        IOrderedEnumerable<T>? ordered = null;

        for (var i = 0; i < sortings.Count; i++)
        {
            var sorting = sortings[i];
            var keySelector = GetKeySelector(sorting);

            // The first sorting starts the order, and each later one only breaks ties among
            // elements equal on all earlier keys.
            if (i == 0)
            {
                ordered = sorting.Descending
                    ? source.OrderByDescending(keySelector)
                    : source.OrderBy(keySelector);
            }
            else
            {
                ordered = sorting.Descending
                    ? ordered!.ThenByDescending(keySelector)
                    : ordered!.ThenBy(keySelector);
            }
        }

        return ordered ?? source;
    }

    private Func<T, object?> GetKeySelector(QuerySorting sorting)
    {
        // Property and dictionary selectors share one cache, told apart by the key suffix, for
        // example "tags" versus "tags[color]". Direction is left out of the key because the same
        // selector serves both directions.
        var cacheKey = sorting.DictionaryKey is not null
            ? $"{sorting.FieldName}[{sorting.DictionaryKey}]"
            : sorting.FieldName;

        return (Func<T, object?>)_keySelectorCache.GetOrAdd(cacheKey, _ =>
        {
            // Unknown, non-dictionary or non-sortable fields throw QueryFilterException; as with
            // predicates, failures are not cached.
            var field = _metadata.GetField(sorting.FieldName)
                        ?? throw new QueryFilterException(
                            $"Cannot sort by unknown field: '{sorting.FieldName}'",
                            sorting.FieldName);

            if (sorting.DictionaryKey is not null)
            {
                // Dictionary access sorting
                if (!field.IsDictionary)
                {
                    throw new QueryFilterException(
                        $"Field '{sorting.FieldName}' is not a dictionary",
                        sorting.FieldName);
                }

                return CreateDictionaryKeySelector(field, sorting.DictionaryKey);
            }
            else
            {
                // Regular property sorting
                if (!field.IsOrderable)
                {
                    throw new QueryFilterException(
                        $"Field '{sorting.FieldName}' is not sortable",
                        sorting.FieldName);
                }

                return CreatePropertyKeySelector(field);
            }
        });
    }

    private Func<T, object?> CreatePropertyKeySelector(QueryFieldMetadata field)
    {
        // Create x => (object)x.Property
        var param = Expression.Parameter(typeof(T), "x");
        var property = Expression.Property(param, field.PropertyName);
        // Boxing lets selectors for any property type share Func<T, object?>, and ordering then
        // compares the boxed values through the default object comparer.
        var boxed = Expression.Convert(property, typeof(object));
        var lambda = Expression.Lambda<Func<T, object?>>(boxed, param);

        return lambda.Compile();
    }

    private Func<T, object?> CreateDictionaryKeySelector(QueryFieldMetadata field, string dictKey)
    {
        // Convert the key string to the correct type
        var keyType = field.DictionaryKeyType!;
        // A key that cannot be converted, such as "abc" for an int-keyed dictionary, throws a
        // format exception here rather than a QueryFilterException.
        var convertedKey = ConvertDictionaryKey(dictKey, keyType);

        // Create x => x.Dict != null && x.Dict.ContainsKey(key) ? (object)x.Dict[key] : null
        var param = Expression.Parameter(typeof(T), "x");
        var dictProperty = Expression.Property(param, field.PropertyName);

        // The constant is typed as the key type so that it matches the ContainsKey and indexer
        // parameters.
        var keyConstant = Expression.Constant(convertedKey, keyType);

        // Build: x.Dict != null && x.Dict.ContainsKey(key)
        var dictType = dictProperty.Type;
        var notNull = Expression.NotEqual(dictProperty, Expression.Constant(null, dictType));

        var containsKeyMethod = dictType.GetMethod("ContainsKey")!;
        var containsKey = Expression.Call(dictProperty, containsKeyMethod, keyConstant);

        // AndAlso short-circuits, so ContainsKey is never called on a null dictionary.
        var condition = Expression.AndAlso(notNull, containsKey);

        // Build: x.Dict[key]
        var indexerProperty = dictType.GetProperty("Item")!;
        var indexAccess = Expression.Property(dictProperty, indexerProperty, keyConstant);
        var boxedValue = Expression.Convert(indexAccess, typeof(object));

        // Build: condition ? (object)x.Dict[key] : null
        var nullConstant = Expression.Constant(null, typeof(object));
        // A null dictionary or a missing key yields null, which the default comparer places before
        // all values when ascending.
        var conditional = Expression.Condition(condition, boxedValue, nullConstant);

        var lambda = Expression.Lambda<Func<T, object?>>(conditional, param);

        return lambda.Compile();
    }

    private static object ConvertDictionaryKey(string key, Type keyType)
    {
        if (keyType == typeof(string))
            return key;
        // short and int are parsed with the current culture, so "300000" overflows for a short
        // key.
        if (keyType == typeof(short))
            return short.Parse(key);
        if (keyType == typeof(int))
            return int.Parse(key);

        // Any other key type goes through Convert.ChangeType, which throws if the string cannot be
        // converted.
        return Convert.ChangeType(key, keyType);
    }
}
