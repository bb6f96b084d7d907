using Timebase.Core.Application.Abstractions.Queries;
using Timebase.Historian.Shared;

namespace Timebase.Historian.Application.Data;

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
