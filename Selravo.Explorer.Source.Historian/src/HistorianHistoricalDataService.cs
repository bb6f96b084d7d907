/*
 * Reads raw history from the historian client and reduces each tag's samples to one summary point
 * per occupied time bucket. GetDataAsync groups the requested references by dataset, issues one
 * read per dataset over a single shared client, and waits for all of them. It then passes each
 * returned tag's samples to Aggregate, using a bucket width of (end - start) / points. Aggregate
 * walks the samples once, in the order given, as a timeline. Each time a later sample arrives, it
 * closes the buckets that sample has passed.
 */
using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Historian.Client;
using Selravo.Historian.Shared;
using TVQ = Selravo.Explorer.Shared.TVQ;

namespace Selravo.Explorer.Source.Historian;

internal sealed class HistorianHistoricalDataService(
    string sourceId,
    HistorianSourceProvider sourceProvider,
    ILogger<HistorianHistoricalDataService> logger) : ICanReadHistorical
{
    public async Task<Result<IList<ItemReferenceTVQList>>> GetDataAsync(
        IList<ItemReference> references,
        DateTime start,
        DateTime end,
        int points,
        CancellationToken ct)
    {
        // Width of each output bucket; for example, a one-hour range with 60 points gives
        // one-minute buckets.
        var pointResolution = (end - start) / points;
        var client = sourceProvider.GetClient();
        // Reads are made per dataset rather than per item. The requests start when Task.WhenAll
        // enumerates this projection, and they run concurrently.
        var tasks = references
            .GroupBy(r => HistorianBindings.From(r).Dataset)
            .ToList()
            .Select(async group =>
            {
                var dataset = group.Key;
                var items = group.ToList();
                try
                {
                    var response = await client.GetDataAsync(
                        dataset,
                        items.Select(i => HistorianBindings.From(i).Item).ToList(),
                        start,
                        end);

                    return (items, dataset, response);
                }
                catch (Exception exception)
                {
                    // The exception is logged with its dataset and rethrown, so one failed dataset
                    // faults Task.WhenAll and the whole call throws instead of returning a Result.
                    logger.LogWarning(exception, "Failed to read historical data for dataset '{Dataset}'.", dataset);
                    throw;
                }
            });

        var results = await Task.WhenAll(tasks);

        var output = new List<ItemReferenceTVQList>();
        foreach (var (items, dataset, response) in results)
        {
            foreach (var tag in response.Tags)
            {
                // The output reference is built from the dataset and the tag name the server
                // returned, not taken from the caller's list.
                var reference = new ItemReference(sourceId, HistorianBindings.ToElement(new HistorianBinding(dataset, tag.TagInfo.Name)));
                var aggregated = Aggregate(tag.Data, start, end, points, pointResolution);
                output.Add(new ItemReferenceTVQList(reference, aggregated));
            }
        }

        return Result.Success<IList<ItemReferenceTVQList>>(output);
    }

    /// <summary>
    /// Buckets are half-open, [pointStart, pointEnd), and empty ones emit nothing. A bucket holding
    /// text emits its first string at that string's own timestamp. A bucket whose numeric min
    /// equals its max emits a plain value at the last sample time. Otherwise the bucket emits,
    /// stamped at its start, the last value, min, max and a time-weighted average. Quality is the
    /// lowest sample quality in the bucket, starting from 255.
    /// </summary>
    private static List<TVQ> Aggregate(List<Selravo.Historian.Shared.TVQ> rawData, DateTime start, DateTime end, int points, TimeSpan pointResolution)
    {
        var result = new List<TVQ>();
        if (rawData.Count == 0)
            return result;

        // Starts at the last sample before start, so that sample's value carries into the first
        // bucket. If there is none, processing begins at the first sample.
        var startIndex = rawData.FindLastIndex(tvq => tvq.Timestamp < start);
        startIndex = startIndex < 0 ? 0 : startIndex;

        var pointStart = start;
        var pointIndex = 0;
        var pointEnd = start.Add(pointResolution);
        var previousValueTimestamp = pointStart;
        // Timestamp of the last processed sample. NextPoint never resets it, and after the loop it
        // also serves as the "any sample seen" flag.
        DateTime? previousValueBeforePointStart = null;
        double? specificValue = null;
        // Denominator of the average: the bucket length minus any spans where the held value was
        // non-numeric.
        var timeWeightedAverageTimespan = pointEnd - pointStart;
        byte quality = 255;
        double? yMax = null;
        double? yMin = null;
        double? weightedValueSum = null;
        DateTime? otherTimestamp = null;
        string? other = null;

        void NextPoint()
        {
            pointIndex++;
            pointStart = start.Add(pointResolution * pointIndex);
            pointEnd = start.Add(pointResolution * (pointIndex + 1));
            previousValueTimestamp = pointStart;
            timeWeightedAverageTimespan = pointEnd - pointStart;
            yMax = null;
            yMin = null;
            other = null;
            otherTimestamp = null;
            quality = 255;
            weightedValueSum = null;
        }

        // Null when nothing was weighted. Example: a 0–10 s bucket with value 2 at 0 s and value 4
        // at 5 s gives 2·5 + 4·5 = 30, so 30 / 10 = 3.
        double? TimeWeightedAverage() => weightedValueSum / timeWeightedAverageTimespan.TotalSeconds;

        for (var rawDataIndex = startIndex; rawDataIndex < rawData.Count; rawDataIndex++)
        {
            var tvq = rawData[rawDataIndex];
            // A sample at or past the bucket end first closes that bucket and any later empty
            // ones, so its quality and value land in the bucket that contains it.
            while (pointEnd <= tvq.Timestamp)
            {
                if ((previousValueBeforePointStart >= pointStart && previousValueBeforePointStart < pointEnd) || yMax != null || other != null)
                {
                    if (other != null)
                        result.Add(new TVQ(otherTimestamp!.Value, null, other, null, null, null, quality));
                    else if (yMax == yMin)
                        result.Add(new TVQ(previousValueBeforePointStart!.Value, specificValue, null, null, null, null, quality));
                    else
                    {
                        if (specificValue != null)
                        {
                            weightedValueSum ??= 0;
                            // Holds the last value until the bucket end to complete the weighting.
                            weightedValueSum += specificValue.Value * (pointEnd - previousValueTimestamp).TotalSeconds;
                        }

                        result.Add(new TVQ(pointStart, specificValue, null, yMin, yMax, TimeWeightedAverage(), quality));
                    }
                }

                NextPoint();
            }

            if (tvq.Quality < quality)
                quality = tvq.Quality;

            var asDouble = tvq.Value is double value ? value : (double?)null;
            if (asDouble != null)
            {
                // The first processed sample has no predecessor whose value could be weighted.
                if (rawDataIndex > startIndex)
                {
                    if (specificValue == null)
                    {
                        // don't include last time in time weighted average timespan
                        timeWeightedAverageTimespan -= tvq.Timestamp - previousValueTimestamp;
                    }
                    else
                    {
                        weightedValueSum ??= 0;
                        weightedValueSum += specificValue.Value * (tvq.Timestamp - previousValueTimestamp).TotalSeconds;
                    }
                }

                if (yMax == null || asDouble > yMax)
                    yMax = asDouble;
                if (yMin == null || asDouble < yMin)
                    yMin = asDouble;
            }
            else if (other == null)
            {
                // Only the first string per bucket is kept. Values that are neither double nor
                // string are not recorded, though they still lower quality and clear the held
                // value.
                if (tvq.Value is string text)
                {
                    otherTimestamp = tvq.Timestamp;
                    other = text;
                }
            }

            specificValue = asDouble;
            previousValueBeforePointStart = tvq.Timestamp;
            // Clamped to pointStart, so time before start is never weighted.
            previousValueTimestamp = tvq.Timestamp < pointStart ? pointStart : tvq.Timestamp;
        }

        // The open bucket is emitted whenever any sample was processed, without the occupancy
        // check used inside the loop, and any text is passed alongside the numeric fields.
        if (previousValueBeforePointStart != null)
        {
            if (yMax == yMin)
                result.Add(new TVQ(previousValueTimestamp, specificValue, other, null, null, null, quality));
            else
            {
                if (specificValue != null)
                {
                    weightedValueSum ??= 0;
                    weightedValueSum += specificValue.Value * (pointEnd - previousValueTimestamp).TotalSeconds;
                }

                result.Add(new TVQ(pointStart, specificValue, other, yMin, yMax, TimeWeightedAverage(), quality));
            }
        }

        return result;
    }
}
