using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Data;

/// <summary>
/// Query to get the TVQs for a tag. Supports both absolute and relative time ranges.
/// </summary>
public record GetTVQsQuery(
    string Dataset,
    string[]? Tagnames,
    DateTime? Start,
    DateTime? End,
    double? UnixStart,
    double? UnixEnd,
    string? RelativeStart,
    string? RelativeEnd
) : IQuery<TVQsResponse>;
