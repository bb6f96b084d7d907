using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Data;

/// <summary>
/// Query to get the TVQs for a tag. Supports both absolute and relative time ranges.
/// </summary>
public record GetTVQsQuery(
    string Dataset,
    string[]? Tagnames,
    DateTime? Start = null,
    DateTime? End = null,
    double? UnixStart = null,
    double? UnixEnd = null,
    string? RelativeStart = null,
    string? RelativeEnd = null
) : IQuery<TVQsResponse>;
