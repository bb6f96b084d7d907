/*
 * Carries a source search: a query, key/value metadata filters each with an operator, and an
 * optional paging cursor and page size.
 */
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

[WireContract]
public record SourceSearchRequest(
    string Query,
    IReadOnlyList<MetadataFilter> MetadataFilters,
    string? Cursor,
    int? PageSize);

[WireContract]
public record MetadataFilter(
    string Key,
    string Value,
    MetadataFilterOperator Operator);
