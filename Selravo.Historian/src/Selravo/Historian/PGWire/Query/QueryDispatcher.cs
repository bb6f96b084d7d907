/*
 * Answers one SQL statement arriving over the PostgreSQL wire protocol, either through
 * CatalogHandler or by building one of five fixed virtual tables from MediatR queries.
 * DescribeColumns and DispatchAsync run the same checks in the same order: multi-statement
 * batches, catalog lookup, parse, then statement, select and WHERE validation. Because of this, a
 * statement advertised with a RowDescription is one that Execute accepts. DispatchAsync then has a
 * per-table method fetch every matching row as invariant-culture text cells. It then either counts
 * those rows for count(*) or sorts, offsets, limits and finally projects them. The static column
 * arrays fix the cell order for each table's rows and the types Describe reports.
 */
using System.Globalization;
using MediatR;
using Selravo.Historian.Application.Data;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Application.Licensing;
using Selravo.Historian.Application.Tags;
using Selravo.Historian.PGWire.Protocol;
using PostgresOids = Selravo.Historian.PGWire.Protocol.PgOids;
using Selravo.Historian.Shared;

namespace Selravo.Historian.PGWire.Query;

/// <summary>
/// Runs one PG query against the historian. Catalog queries are answered by
/// the catalog handler; everything else must target one of the built-in
/// tables, which are served through MediatR.
/// </summary>
internal static class QueryDispatcher
{
    /// <summary>
    /// Cell order for datasets rows as built by DatasetsAsync; DescribeColumns returns this very
    /// array for SELECT *, so its order is also the advertised column order.
    /// </summary>
    internal static readonly PgColumn[] DatasetsColumns =
    [
        new PgColumn("name", PostgresOids.Text),
        new PgColumn("size_gb", PostgresOids.Float8),
        new PgColumn("tag_count", PostgresOids.Int8),
        new PgColumn("age_days", PostgresOids.Float8),
    ];

    /// <summary>
    /// Cell order for tags rows; tag_type is filled from the group key of the GetTagsQuery
    /// response, not from the tag itself.
    /// </summary>
    internal static readonly PgColumn[] TagsColumns =
    [
        new PgColumn("dataset", PostgresOids.Text),
        new PgColumn("name", PostgresOids.Text),
        new PgColumn("description", PostgresOids.Text),
        new PgColumn("data_type", PostgresOids.Text),
        new PgColumn("tag_type", PostgresOids.Text),
    ];

    /// <summary>
    /// Cell order for tag_fields rows, one row per key/value pair in a tag's Fields.
    /// </summary>
    internal static readonly PgColumn[] TagFieldsColumns =
    [
        new PgColumn("dataset", PostgresOids.Text),
        new PgColumn("tag", PostgresOids.Text),
        new PgColumn("key", PostgresOids.Text),
        new PgColumn("value", PostgresOids.Text),
    ];

    /// <summary>
    /// Cell order for tag_uom rows; key is advertised as Int4 while the cell holds its text form.
    /// </summary>
    internal static readonly PgColumn[] TagUomColumns =
    [
        new PgColumn("dataset", PostgresOids.Text),
        new PgColumn("tag", PostgresOids.Text),
        new PgColumn("key", PostgresOids.Int4),
        new PgColumn("unit", PostgresOids.Text),
    ];

    /// <summary>
    /// Cell order for data rows; timestamp and value cells are text produced by PgValueCodec, and
    /// quality is the invariant-culture integer.
    /// </summary>
    internal static readonly PgColumn[] DataColumns =
    [
        new PgColumn("dataset", PostgresOids.Text),
        new PgColumn("tag", PostgresOids.Text),
        new PgColumn("timestamp", PostgresOids.TimestampTz),
        new PgColumn("value", PostgresOids.Float8),
        new PgColumn("quality", PostgresOids.Int4),
    ];

    /// <summary>Error text for an unknown table, mirroring the PG relation error.</summary>
    internal static string UnknownTableMessage => $"Unknown table. Available tables: {string.Join(", ", CatalogHandler.TableNames)}";

    /// <summary>
    /// Describes the result columns without executing — used for Describe of a
    /// named statement. Intentionally lenient: anything it cannot determine
    /// cheaply reads as no-RowDescription (<c>null</c>), and the Execute step
    /// then raises the real error.
    /// </summary>
    internal static IReadOnlyList<PgColumn>? DescribeColumns(string sql)
    {
        // Checked before the catalog lookup, so a batch is rejected even when its first statement
        // is a catalog query.
        ThrowIfMultipleStatements(sql);
        // A recognised catalog query whose out value is null yields null here, which means no
        // RowDescription.
        if (CatalogHandler.TryHandle(sql, out var catalog))
        {
            // Every supported catalog query projects a fixed column list.
            return catalog?.Columns;
        }

        var parsed = SqlParser.Parse(sql);
        ThrowIfUnsupportedStatement(parsed);
        // The table name is matched case-insensitively through ToLowerInvariant; a statement
        // without a table name gives null and falls to the default arm.
        var baseColumns = parsed.TableName?.ToLowerInvariant() switch
        {
            "datasets" => DatasetsColumns,
            "tags" => TagsColumns,
            "tag_fields" => TagFieldsColumns,
            "tag_uom" => TagUomColumns,
            "data" => DataColumns,
            _ => null,
        };
        if (baseColumns is null)
        {
            // Unknown tables get no column list here; DispatchAsync also returns null for them and
            // leaves them to its caller.
            return null;
        }

        // Validate the same clauses DispatchAsync validates so a statement that
        // Execute will reject (unknown column, unsupported WHERE, ...) is not
        // advertised with a RowDescription first — columns and WHERE checks
        // need no data access.
        ThrowIfUnsupportedSelect(parsed);
        // TableName cannot be null here, because a non-null baseColumns means one of the five
        // names matched.
        ThrowIfUnsupportedWhere(parsed, parsed.TableName!.ToLowerInvariant());

        // count(*) always describes a single Int8 column, whatever else the select list holds,
        // matching the one-column result DispatchAsync builds.
        if (parsed.CountStar)
        {
            return [CountColumn(parsed)];
        }
        // An empty SelectItems list stands for SELECT *.
        if (parsed.SelectItems.Count == 0)
        {
            return baseColumns;
        }

        // Same projection DispatchAsync applies, so Describe agrees with Execute.
        return [.. parsed.SelectItems.Select(item =>
        {
            // Case-insensitive lookup, so for SELECT Tag AS t FROM data this yields column "t"
            // with Tag's Text oid; an unknown name throws the same message ProjectSelectList uses.
            var source = System.Linq.Enumerable.FirstOrDefault(baseColumns, column => column.Name.Equals(item.Column, StringComparison.OrdinalIgnoreCase))
                         ?? throw new InvalidOperationException($"column \"{item.Column}\" does not exist");
            return new PgColumn(item.Alias ?? source.Name, source.Oid);
        })];
    }

    /// <summary>
    /// Returns null only for statements not aimed at a built-in table, so the caller can answer
    /// those; every built-in table yields a result or throws.
    /// </summary>
    internal static async Task<QueryResult?> DispatchAsync(
        string sql,
        ISender mediator,
        CancellationToken ct)
    {
        ThrowIfMultipleStatements(sql);
        // Catalog answers are returned as they are, without ORDER BY, LIMIT or projection.
        if (CatalogHandler.TryHandle(sql, out var catalog))
        {
            return catalog;
        }

        var parsed = SqlParser.Parse(sql);
        ThrowIfUnsupportedStatement(parsed);
        var table = parsed.TableName?.ToLowerInvariant();
        // Only the built-in tables are served here; anything else is left to
        // the caller.
        if (table is not ("datasets" or "tags" or "tag_fields" or "tag_uom" or "data"))
        {
            // Null tells the caller this dispatcher does not serve the table.
            return null;
        }

        // All validation runs before any mediator call, so a rejected query never touches data.
        ThrowIfUnsupportedSelect(parsed);
        // table is non-null here because the pattern above only lets the five names through.
        ThrowIfUnsupportedWhere(parsed, table!);

        // Each fetcher returns the full row set for its table, filtered only by the WHERE clause.
        QueryResult? result = table switch
        {
            "datasets" => await DatasetsAsync(parsed, mediator, ct),
            "tags" => await TagsAsync(parsed, mediator, ct),
            "tag_fields" => await TagFieldsAsync(parsed, mediator, ct),
            "tag_uom" => await TagUomAsync(parsed, mediator, ct),
            "data" => await DataAsync(parsed, mediator, ct),
            _ => null,
        };
        if (result is null)
        {
            return null;
        }

        // count(*): COUNT over the same WHERE-filtered (already tag-expanded)
        // row set; ORDER BY/LIMIT are not applied before counting.
        if (parsed.CountStar)
        {
            // For example, a tags query matching three rows yields one row whose single cell is
            // "3".
            var count = new QueryResult();
            count.Columns.Add(CountColumn(parsed));
            count.Rows.Add([result.Rows.Count.ToString(CultureInfo.InvariantCulture)]);
            return count;
        }

        // Sorting and limiting run against the unprojected rows, so ORDER BY may name a column
        // that is absent from the select list; projection must come last.
        ApplyOrderAndLimit(result, parsed);
        return ProjectSelectList(result, parsed);
    }

    /// <summary>The single output column of a <c>count(*)</c> query.</summary>
    private static PgColumn CountColumn(ParsedQuery parsed) =>
        new(parsed.CountAlias ?? "count", PostgresOids.Int8);

    /// <summary>Rejects unsupported select expressions like function calls with column arguments, binary operators, and mixed count(*).</summary>
    private static void ThrowIfUnsupportedSelect(ParsedQuery parsed)
    {
        // The parser sets UnsupportedSelect; this only turns it into a client-facing error.
        if (parsed.UnsupportedSelect is not null)
        {
            throw new InvalidOperationException(
                $"unsupported select expression '{parsed.UnsupportedSelect}'. " +
                $"Supported: *, column names (with optional AS alias), and count(*)");
        }
    }

    /// <summary>Rejects statements the parser flagged as unsupported.</summary>
    private static void ThrowIfUnsupportedStatement(ParsedQuery parsed)
    {
        if (parsed.UnsupportedStatement is not null)
        {
            throw new InvalidOperationException(parsed.UnsupportedStatement);
        }
    }

    /// <summary>Rejects WHERE clauses with non-equality predicates or filters on unsupported columns for the target table.</summary>
    private static void ThrowIfUnsupportedWhere(ParsedQuery parsed, string table)
    {
        // Predicate shapes are rejected first, and key names after that.
        if (parsed.UnsupportedWhere is not null)
        {
            throw new InvalidOperationException(
                $"unsupported WHERE predicate '{parsed.UnsupportedWhere}'. " +
                $"Supported: column = '<value>', tag IN ('a','b'), " +
                $"timestamp >= / > / < / <= '<timestamp>', combined with AND");
        }
        // The indexer throws for a table missing from SupportedEqualityKeys, so every table a
        // caller passes needs an entry there.
        var allowedKeys = SupportedEqualityKeys[table];
        // Only plain equalities are checked here; the tag IN list and timestamp bounds live in
        // TagList and Start/End and are not seen by this loop.
        foreach (var key in parsed.Equalities.Keys)
        {
            if (!allowedKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                // A typo'd filter column must not silently be ignored.
                throw new InvalidOperationException(
                    $"WHERE {key} = '...' is not a supported filter for {table}. " +
                    $"Supported filters: {string.Join(", ", allowedKeys)}");
            }
        }
    }

    /// <summary>Rejects SQL strings that contain more than one statement separated by semicolons.</summary>
    private static void ThrowIfMultipleStatements(string sql)
    {
        // Each single quote flips the state, so a doubled quote inside a literal flips twice and
        // stays quoted: in 'a''b;c' the semicolon is ignored.
        var inString = false;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c == '\'')
            {
                inString = !inString;
                continue;
            }
            if (inString || c != ';')
            {
                continue;
            }

            // Only non-whitespace after the first unquoted semicolon counts as a second statement,
            // so "SELECT 1;  " passes through the return below.
            if (sql.AsSpan(i + 1).TrimStart().Length > 0)
            {
                // A batch that starts with a session or transaction-control
                // command (e.g. `SET LOCAL ...; SELECT ...`) is tolerated.
                // Anything else stays rejected.
                if (System.Text.RegularExpressions.Regex.IsMatch(sql, @"^\s*(SET\b|BEGIN\b|COMMIT\b|ROLLBACK\b)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return;
                }
                throw new InvalidOperationException("multiple statements per query are not supported; send one statement at a time");
            }
            // The loop stops at the first unquoted semicolon; any later semicolons are never
            // examined.
            return; // single statement with a trailing semicolon
        }
    }

    /// <summary>Applies the SELECT list projection: keeps only the requested columns, in the requested order, with aliases.</summary>
    private static QueryResult ProjectSelectList(QueryResult result, ParsedQuery parsed)
    {
        // SELECT * keeps every column in fetch order.
        if (parsed.SelectItems.Count == 0)
        {
            return result;
        }
        // Source indexes are resolved once per output column, so the per-row loop does only array
        // lookups; naming a column twice gives two output columns.
        var sources = new int[parsed.SelectItems.Count];
        var projected = new QueryResult();
        for (var k = 0; k < parsed.SelectItems.Count; k++)
        {
            var (column, alias) = parsed.SelectItems[k];
            // Matched against the fetched column names, so an alias is not usable as a source
            // here.
            var sourceIndex = result.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
            if (sourceIndex < 0)
            {
                throw new InvalidOperationException($"column \"{column}\" does not exist");
            }
            sources[k] = sourceIndex;
            projected.Columns.Add(new PgColumn(alias ?? result.Columns[sourceIndex].Name, result.Columns[sourceIndex].Oid));
        }
        foreach (var row in result.Rows)
        {
            var picked = new string?[sources.Length];
            for (var k = 0; k < sources.Length; k++)
            {
                // A row with fewer cells than the column list yields null in the missing positions
                // instead of throwing.
                picked[k] = sources[k] < row.Length ? row[sources[k]] : null;
            }
            projected.Rows.Add(picked);
        }
        return projected;
    }

    private static async Task<QueryResult> DatasetsAsync(ParsedQuery parsed, ISender mediator, CancellationToken ct)
    {
        // When no name filter is given this is null and every dataset is kept; a given name must
        // match exactly, case included.
        var name = parsed.Equalities.GetValueOrDefault("name");
        var result = new QueryResult();
        result.Columns.AddRange(DatasetsColumns);

        // A failed GetDatasetsQuery yields an empty table with its columns, not an error.
        var response = await mediator.Send(new GetDatasetsQuery(), ct);
        if (response.IsSuccess)
        {
            foreach (var dataset in response.Value)
            {
                if (name is not null && !string.Equals(dataset.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }
                // Absent size, count or age values become null cells; the doubles use the
                // round-trippable-enough "G" format in the invariant culture.
                result.Rows.Add(
                [
                    dataset.Name,
                    dataset.Size?.ToString("G", CultureInfo.InvariantCulture),
                    dataset.Count?.ToString(CultureInfo.InvariantCulture),
                    dataset.Age?.ToString("G", CultureInfo.InvariantCulture),
                ]);
            }
        }

        return result;
    }

    private static async Task<QueryResult> TagsAsync(ParsedQuery parsed, ISender mediator, CancellationToken ct)
    {
        // The "" default makes a missing dataset filter and dataset = '' behave the same: all
        // datasets are listed.
        var datasetFilter = parsed.Equalities.GetValueOrDefault("dataset", "");
        var result = new QueryResult();
        result.Columns.AddRange(TagsColumns);

        IEnumerable<string> datasets;
        if (string.IsNullOrEmpty(datasetFilter))
        {
            var datasetsResponse = await mediator.Send(new GetDatasetsQuery(), ct);
            // When the dataset list cannot be fetched, the loop below runs zero times and the
            // table comes back empty.
            datasets = datasetsResponse.IsSuccess
                ? datasetsResponse.Value.Select(d => d.Name)
                : [];
        }
        else
        {
            // The named dataset is queried directly; if it does not exist, its failing
            // GetTagsQuery is skipped and no rows result.
            datasets = [datasetFilter];
        }

        var nameFilter = parsed.Equalities.GetValueOrDefault("name");
        foreach (var ds in datasets)
        {
            // One GetTagsQuery per dataset, awaited in sequence, so rows come out grouped by
            // dataset in list order.
            var response = await mediator.Send(new GetTagsQuery(ds), ct);
            if (!response.IsSuccess)
            {
                continue;
            }
            // The response groups tags by tag type, and that group key becomes the tag_type cell.
            foreach (var (tagType, tags) in response.Value)
            {
                foreach (var tag in tags)
                {
                    // The name filter is applied after fetching, by exact ordinal match.
                    if (nameFilter is not null && !string.Equals(tag.Name, nameFilter, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    result.Rows.Add([ds, tag.Name, tag.Description, tag.DataType, tagType]);
                }
            }
        }

        return result;
    }

    private static async Task<QueryResult> TagFieldsAsync(ParsedQuery parsed, ISender mediator, CancellationToken ct)
    {
        // Same dataset rules as TagsAsync: missing or empty means every dataset.
        var datasetFilter = parsed.Equalities.GetValueOrDefault("dataset", "");
        var result = new QueryResult();
        result.Columns.AddRange(TagFieldsColumns);

        IEnumerable<string> datasets;
        if (string.IsNullOrEmpty(datasetFilter))
        {
            var datasetsResponse = await mediator.Send(new GetDatasetsQuery(), ct);
            datasets = datasetsResponse.IsSuccess
                ? datasetsResponse.Value.Select(d => d.Name)
                : [];
        }
        else
        {
            datasets = [datasetFilter];
        }

        var tagFilter = parsed.Equalities.GetValueOrDefault("tag");
        foreach (var ds in datasets)
        {
            // Datasets whose tag query fails contribute no rows.
            var response = await mediator.Send(new GetTagsQuery(ds), ct);
            if (!response.IsSuccess)
            {
                continue;
            }
            foreach (var (_, tags) in response.Value)
            {
                foreach (var tag in tags)
                {
                    // Tags without Fields produce no rows at all, not a row of nulls.
                    if (tag.Fields is null)
                    {
                        continue;
                    }
                    // The WHERE key is tag here, not name as in the tags table.
                    if (tagFilter is not null && !string.Equals(tag.Name, tagFilter, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    foreach (var (key, value) in tag.Fields)
                    {
                        // One row per field, so a tag with three fields yields three rows.
                        result.Rows.Add([ds, tag.Name, key, value]);
                    }
                }
            }
        }

        return result;
    }

    private static async Task<QueryResult> TagUomAsync(ParsedQuery parsed, ISender mediator, CancellationToken ct)
    {
        // Same dataset rules as TagsAsync and TagFieldsAsync.
        var datasetFilter = parsed.Equalities.GetValueOrDefault("dataset", "");
        var result = new QueryResult();
        result.Columns.AddRange(TagUomColumns);

        IEnumerable<string> datasets;
        if (string.IsNullOrEmpty(datasetFilter))
        {
            var datasetsResponse = await mediator.Send(new GetDatasetsQuery(), ct);
            datasets = datasetsResponse.IsSuccess
                ? datasetsResponse.Value.Select(d => d.Name)
                : [];
        }
        else
        {
            datasets = [datasetFilter];
        }

        var tagFilter = parsed.Equalities.GetValueOrDefault("tag");
        foreach (var ds in datasets)
        {
            var response = await mediator.Send(new GetTagsQuery(ds), ct);
            if (!response.IsSuccess)
            {
                continue;
            }
            foreach (var (_, tags) in response.Value)
            {
                foreach (var tag in tags)
                {
                    // Tags without a UOM map are skipped.
                    if (tag.UOM is null)
                    {
                        continue;
                    }
                    if (tagFilter is not null && !string.Equals(tag.Name, tagFilter, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    foreach (var (key, unit) in tag.UOM)
                    {
                        // Each unit entry becomes a row, with its key rendered as text for the
                        // Int4 column.
                        result.Rows.Add([ds, tag.Name, key.ToString(), unit]);
                    }
                }
            }
        }

        return result;
    }

    private static async Task<QueryResult> DataAsync(ParsedQuery parsed, ISender mediator, CancellationToken ct)
    {
        // Unlike the other tables, data needs an explicit dataset; the "" default makes its
        // absence fail the check below.
        var dataset = parsed.Equalities.GetValueOrDefault("dataset", "");
        // tag IN ('a','b') fetches several tags in one query.
        var tags = parsed.TagList.Count > 0
            ? parsed.TagList.ToArray()
            : parsed.Equalities.TryGetValue("tag", out var single)
                ? new[] { single }
                : Array.Empty<string>();
        // Rejected before any mediator call, so an unfiltered data query never reaches storage.
        if (string.IsNullOrEmpty(dataset) || tags.Length == 0)
        {
            throw new InvalidOperationException(
                "data queries require: WHERE dataset = '<name>' AND " +
                "(tag = '<name>' OR tag IN ('a','b'))");
        }

        var result = new QueryResult();
        result.Columns.AddRange(DataColumns);

        // Start and End are passed to the handler; only the lower bound is checked again below.
        var response = await mediator.Send(new GetTVQsQuery(dataset, tags, parsed.Start, parsed.End), ct);
        if (response.IsSuccess)
        {
            foreach (var envelope in response.Value.Tags)
            {
                foreach (var tvq in envelope.Data)
                {
                    // Values before Start are dropped, and for an exclusive
                    // lower bound also the value at Start itself.
                    if (parsed.Start is { } start
                        && (tvq.Timestamp < start
                            || (parsed.StartExclusive && tvq.Timestamp == start)))
                    {
                        continue;
                    }
                    // Rows are emitted tag by tag in the order the handler returns the envelopes.
                    result.Rows.Add(
                    [
                        dataset,
                        envelope.TagInfo.Name,
                        PgValueCodec.FormatTimestampTz(tvq.Timestamp),
                        PgValueCodec.FormatValue(tvq.Value),
                        tvq.Quality.ToString(CultureInfo.InvariantCulture),
                    ]);
                }
            }
        }
        else if (response.Error == HistorianLicenseErrors.Lapsed())
        {
            // A lapsed licence is reported to the client rather than passed off as an empty result.
            throw new InvalidOperationException(response.Error.Message);
        }

        return result;
    }

    /// <summary>Post-dispatch only: apply ORDER BY (on the raw columns; a
    /// SELECT alias resolves to its source column) and OFFSET/LIMIT.
    /// Projection happens after.</summary>
    private static void ApplyOrderAndLimit(QueryResult result, ParsedQuery parsed)
    {
        // Without ORDER BY, rows keep fetch order and only OFFSET and LIMIT apply.
        if (parsed.OrderBy is not null)
        {
            var orderColumn = parsed.OrderBy;
            // An ORDER BY naming a SELECT alias is mapped back to its source column; the first
            // matching alias wins.
            foreach (var (column, alias) in parsed.SelectItems)
            {
                if (alias is not null && alias.Equals(orderColumn, StringComparison.OrdinalIgnoreCase))
                {
                    orderColumn = column;
                    break;
                }
            }
            var colIndex = result.Columns.FindIndex(c => c.Name.Equals(orderColumn, StringComparison.OrdinalIgnoreCase));
            // An ORDER BY column that matches nothing leaves the order unchanged instead of
            // raising an error.
            if (colIndex >= 0)
            {
                // List.Sort is not stable, so rows with equal keys may change relative order.
                result.Rows.Sort((a, b) =>
                {
                    var av = colIndex < a.Length ? a[colIndex] : null;
                    var bv = colIndex < b.Length ? b[colIndex] : null;
                    int cmp;
                    if (av is null || bv is null)
                    {
                        // Nulls sort before all values ascending and after them descending.
                        cmp = av is null && bv is null ? 0 : av is null ? -1 : 1;
                    }
                    else if (double.TryParse(av, NumberStyles.Float, CultureInfo.InvariantCulture, out var ad)
                             && double.TryParse(bv, NumberStyles.Float, CultureInfo.InvariantCulture, out var bd))
                    {
                        cmp = ad.CompareTo(bd);
                    }
                    else
                    {
                        cmp = string.Compare(av, bv, StringComparison.OrdinalIgnoreCase);
                    }
                    // Descending order negates the comparison, so null placement flips with it.
                    return parsed.OrderByDesc ? -cmp : cmp;
                });
            }
        }

        // OFFSET applies first (rows before the offset are dropped), then
        // LIMIT truncates what remains.
        if (parsed.Offset is > 0)
        {
            // The offset is clamped to the row count: with 5 rows, OFFSET 8 leaves none, and
            // OFFSET 3 LIMIT 10 leaves the last two.
            result.Rows.RemoveRange(0, Math.Min(parsed.Offset.Value, result.Rows.Count));
        }
        // LIMIT 0 empties the result, and a null Limit leaves every row in place.
        if (parsed.Limit is >= 0 && result.Rows.Count > parsed.Limit)
        {
            result.Rows.RemoveRange(parsed.Limit.Value, result.Rows.Count - parsed.Limit.Value);
        }
    }

    /// <summary>WHERE equality keys each table supports.</summary>
    private static readonly Dictionary<string, string[]> SupportedEqualityKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["datasets"] = ["name"],
        ["tags"] = ["dataset", "name"],
        ["tag_fields"] = ["dataset", "tag"],
        ["tag_uom"] = ["dataset", "tag"],
        ["data"] = ["dataset", "tag"],
    };
}
