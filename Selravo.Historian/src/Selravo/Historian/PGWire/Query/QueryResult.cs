/*
 * Holds a query's result as PgColumn descriptions, rows of string values and an optional command
 * tag.
 */
using Selravo.Historian.PGWire.Protocol;

namespace Selravo.Historian.PGWire.Query;

internal sealed class QueryResult
{
    internal List<PgColumn> Columns { get; } = new();
    internal List<string[]> Rows { get; } = new();
    internal string? CommandTag { get; init; }
}
