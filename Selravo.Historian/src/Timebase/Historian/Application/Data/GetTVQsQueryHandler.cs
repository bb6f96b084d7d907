/*
 * Answers a read of points for one or more tags in a dataset. Checks run in this order: the
 * licence egress gate, a non-blank dataset name, at least one tag name, the dataset's existence,
 * and then a resolved time window that must not run backwards. Each tag is read concurrently
 * through BuildTagDataEnvelopeAsync. A missing tag surfaces as an InvalidOperationException
 * carrying the tag name in its Data, which Handle turns into a TagNotFound failure.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Application.Utilities;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Application.Licensing;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;
using Selravo.Storage;
using Selravo.Storage.Domain;
using Dataset = Selravo.Storage.Dataset;

namespace Selravo.Historian.Application.Data;

internal sealed class GetTVQsQueryHandler(IHistorian historian, IHistorianLicenseGate licenseGate)
    : IQueryHandler<GetTVQsQuery, TVQsResponse>
{
    private readonly IHistorian _historian = historian;
    private readonly IHistorianLicenseGate _licenseGate = licenseGate;

    public async Task<Result<TVQsResponse>> Handle(GetTVQsQuery request, CancellationToken cancellationToken)
    {
        // Data egress is refused once the licence has lapsed; ingest goes on.
        var egress = _licenseGate.CheckEgress();
        if (egress.IsFailure)
        {
            return Result.Failure<TVQsResponse>(egress.Error);
        }

        if (string.IsNullOrWhiteSpace(request.Dataset))
        {
            return Result.Failure<TVQsResponse>(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        if (request.Tagnames == null || !request.Tagnames.Any())
        {
            return Result.Failure<TVQsResponse>(
                new Error("Error.TagNamesNull", "Tag names are required. Please include one or more tag names in your request.", ErrorType.Validation)
            );
        }

        var dataset = await _historian.GetDatasetAsync(request.Dataset);
        if (dataset == null)
        {
            return Result.Failure<TVQsResponse>(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        // Unify end-time logic
        (DateTime dtStart, DateTime dtEnd) = GetTimeWindow(request);

        // Validate time range
        if (dtStart > dtEnd)
        {
            // Example: only a start that lies in the future is given, so the end becomes now and
            // the window is rejected here.
            return Result.Failure<TVQsResponse>(DatasetErrors.TimeRangeNotValid(dtStart, dtEnd));
        }

        try
        {
            // The reads start when Task.WhenAll enumerates this lazy Select, and the results keep
            // the request's tag order. If several tags are missing, awaiting WhenAll rethrows only
            // the first exception, so only one tag is named.
            var tagTasks = request.Tagnames.Select(tag => BuildTagDataEnvelopeAsync(dataset, tag, dtStart, dtEnd));
            var tagData = await Task.WhenAll(tagTasks);

            return Result.Success(new TVQsResponse
            {
                Start = dtStart,
                End = dtEnd,
                Tags = tagData.ToList()
            });
        }
        catch (InvalidOperationException ex) when (ex.Data.Contains("TagName"))
        {
            var errorTagName = ex.Data["TagName"]?.ToString() ?? "Unknown";
            return Result.Failure<TVQsResponse>(DatasetErrors.TagNotFound(errorTagName));
        }
    }

    private async Task<TagDataEnvelope> BuildTagDataEnvelopeAsync(Dataset dataset, string tag, DateTime dtStart, DateTime dtEnd)
    {
        TagInfo tagInfo;

        try
        {
            tagInfo = dataset.GetTagInfo(tag);
        }
        catch (Exception ex) when (ex.Message.Contains("does not contain tag"))
        {
            var errorException = new InvalidOperationException($"Tag '{tag}' not found", ex);
            errorException.Data["TagName"] = tag;
            throw errorException;
        }

        List<Shared.TVQ> tvqList = [];

        // Optimization: Single point query when start == end
        if (dtStart == dtEnd)
        {
            // For single timestamp queries, return the exact value at that timestamp
            var tvq = await dataset.GetTVQAsync(tag, dtStart);
            // The envelope then holds exactly one point, with whatever timestamp GetTVQAsync
            // returned.
            tvqList.Add(new Shared.TVQ
            {
                Timestamp = tvq.Timestamp,
                Value = tvq.Value,
                Quality = tvq.Quality
            });
        }
        else
        {
            var tvqs = await dataset.GetTVQsAsync(tag, dtStart, dtEnd);
            tvqList.AddRange(tvqs.Select(e => new Shared.TVQ
            {
                Timestamp = e.Timestamp,
                Value = e.Value,
                Quality = e.Quality
            }));
        }

        return new TagDataEnvelope
        {
            TagInfo = new Shared.Tag
            {
                Name = tagInfo.Name,
                Description = tagInfo.Description,
                Format = tagInfo.Format,
                UOM = tagInfo.UOM,
                Fields = tagInfo.Fields,
                DataType = tagInfo.DataType
            },
            Data = tvqList
        };
    }

    /// <summary>
    /// Splits the value so sub-second precision survives. For example, 12.25 becomes 12 whole
    /// seconds plus 0.25 added, with kind Utc. The cast truncates toward zero, so -1.5 gives -1 and
    /// -0.5, which still sums to -1.5.
    /// </summary>
    private static DateTime? FromUnixTime(double? unixTime)
    {
        if (!unixTime.HasValue) return null;
        var seconds = (long)unixTime.Value;
        var fractionalSeconds = unixTime.Value - seconds;
        return DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeSeconds(seconds).DateTime, DateTimeKind.Utc)
            .AddSeconds(fractionalSeconds);
    }

    /// <summary>
    /// Each bound takes its first non-null source: the DateTime, then Unix seconds, then a relative
    /// string parsed against local time. It is then converted to UTC, and a DateTime of Unspecified
    /// kind is treated as local by ToUniversalTime.
    /// </summary>
    private static (DateTime Start, DateTime End) GetTimeWindow(GetTVQsQuery request)
    {
        var now = DateTime.UtcNow;
        var localNow = now.ToLocalTime();

        // Helper: prefer ISO → Unix → Relative → null
        DateTime? start = (request.Start ??
            FromUnixTime(request.UnixStart) ??
            RelativeTimeParser.FromRelativeTime(request.RelativeStart, localNow))?.ToUniversalTime();

        DateTime? end = (request.End ??
            FromUnixTime(request.UnixEnd) ??
            RelativeTimeParser.FromRelativeTime(request.RelativeEnd, localNow))?.ToUniversalTime();

        // Normalize logic
        if (start is null && end is null)
        {
            // Default: the current moment
            start = end = now;
        }
        else if (start is not null && end is null)
        {
            // Range starting at start, until now
            end = now;
        }
        else if (start is null && end is not null)
        {
            // Single timestamp case
            start = end;
        }
        // else both are set — normal range query

        return (start!.Value, end!.Value);
    }
}
