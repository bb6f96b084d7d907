using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Reads a connector binding's Arrow schema via IExternalDataStore.GetRowsetAsync and
/// maps the connector's <c>Column</c> hierarchy to the <see cref="ColumnKind"/>
/// the static-surface check (#5102 §1c) consumes. The request asks for no rows, so the
/// schema is available even when the underlying source is empty.
///
/// <para><b>Caching.</b> Per-instance <see cref="Dictionary{TKey,TValue}"/> keyed by
/// binding path, so a property that fans out to many referenced collections over the same
/// path resolves the schema once. Negative results are not cached — an invalid path raises
/// and the caller propagates the exception so the honest error surface is preserved.</para>
///
/// <para><b>Wire shape.</b> Sync only, on top of the store's asynchronous boundary: the static
/// check has no async caller, so a binding runs the async store read to completion on the
/// validation thread (<c>GetAwaiter().GetResult()</c>) and returns a settled schema.</para>
/// </summary>
public sealed class BindingPathSchemaIntrospector
{
    private readonly IExternalDataStore _store;
    private readonly Dictionary<string, IReadOnlyList<ColumnSchema>> _cache =
        new(StringComparer.Ordinal);

    public BindingPathSchemaIntrospector(IExternalDataStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Returns the schema columns of the referenced collection table. Results are
    /// cached per instance per path. Throws the connector's native exception on an
    /// invalid path.
    /// </summary>
    public IReadOnlyList<ColumnSchema> GetSchema(string bindingPath, CancellationToken ct = default)
    {
        // Only successful reads are cached; a failed path raises from the store and is retried on
        // the next call.
        if (_cache.TryGetValue(bindingPath, out var hit)) return hit;
        // Limit 0 asks for no rows, so only the column layout comes back, even for an empty
        // source.
        var request = new PushdownRequest(Predicate: null, SortKeys: [], Limit: 0, Skip: 0);
        // Blocks on the async read because the static check has no async caller.
        var response = _store.GetRowsetAsync(bindingPath, request, ct).GetAwaiter().GetResult();
        // A response without columns yields an empty schema, which is cached like any other
        // result.
        var columns = response.Rows.Columns ?? Array.Empty<global::Selravo.Atlas.Shared.Ingestion.Column>();
        var schema = new ColumnSchema[columns.Length];
        for (var i = 0; i < columns.Length; i++) schema[i] = ToSchema(columns[i]);
        _cache[bindingPath] = schema;
        return schema;
    }

    private static ColumnSchema ToSchema(global::Selravo.Atlas.Shared.Ingestion.Column c) => c switch
    {
        DoubleColumn d => new ColumnSchema(d.Name, ColumnKind.Double),
        LongColumn l => new ColumnSchema(l.Name, ColumnKind.Long),
        StringColumn s => new ColumnSchema(s.Name, ColumnKind.String),
        BoolColumn b => new ColumnSchema(b.Name, ColumnKind.Bool),
        DateTimeColumn dt => new ColumnSchema(dt.Name, ColumnKind.DateTime),
        FloatColumn f => new ColumnSchema(f.Name, ColumnKind.Float),
        IntColumn i => new ColumnSchema(i.Name, ColumnKind.Int),
        _ => throw new InvalidOperationException("Unhandled connector column type: " + c.GetType().Name),
    };
}

/// <summary>
/// One column from a referenced collection's Arrow schema, carrying the
/// <see cref="ColumnKind"/> the static-surface check needs.
/// </summary>
public sealed record ColumnSchema(string Name, ColumnKind Kind);
