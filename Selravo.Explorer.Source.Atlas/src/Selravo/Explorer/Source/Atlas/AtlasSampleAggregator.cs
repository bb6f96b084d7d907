using Selravo.Atlas.Client;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Min/max-bucket aggregation of an Atlas time-series range. When the requested range holds
/// more samples than the widget can render, the whole range is folded down to the requested
/// point count here. Each of the N output buckets spans an equal slice of [start, end).
/// Within a bucket it tracks the extremes of the value domain (Min/Max), the time-weighted
/// average, the quality floor and any string sample. The bucket is then emitted in one of two
/// shapes. It is a single point (`Timestamp` + `Value`/`StringValue` + `Quality`), or, when
/// Min and Max diverge, an extrema point (Min + Max + `AggregatedValue` = the time-weighted
/// average). An empty range emits nothing.
/// </summary>
public static class AtlasSampleAggregator
{
    /// <summary>
    /// One sample with its timestamp as a single tick count. This is the type the buckets are
    /// built on.
    /// </summary>
    /// <remarks>
    /// The value slot is nullable: a row that carried no value decodes to an
    /// <see cref="AtlasSample"/> whose <see cref="AtlasSample.Value"/> is <see langword="null"/>.
    /// Forcing a <c>0</c> into that slot would fabricate a phantom minimum. A
    /// <see langword="null"/> value still carries a quality that the bucket must consider. It
    /// keeps its quality and any string payload intact and simply contributes no bound or weight.
    /// </remarks>
    private readonly record struct TimedSample(long TimestampTicks, double? Value, string? StringValue, Int32 Quality);

    /// <summary>
    /// Folds samples into at most one point per slice of [start, end). An empty input, a
    /// non-positive point count or a range too short to split returns an empty list.
    /// </summary>
    public static IList<TVQ> Bucket(
        IReadOnlyList<AtlasSample> samples,
        DateTime start,
        DateTime end,
        Int32 points)
    {
        ArgumentNullException.ThrowIfNull(samples);

        var buckets = new List<TVQ>();
        if (samples.Count == 0 || points <= 0)
        {
            return buckets;
        }

        var ordered = Place(samples, start).OrderBy(static s => s.TimestampTicks).ToList();
        var pointResolution = (end - start) / points;
        if (pointResolution <= TimeSpan.Zero)
        {
            return buckets;
        }

        // Starts at the last sample before the range, so its value can be carried into the first
        // bucket's weighting. With none earlier, the walk starts at index 0.
        var firstInWindow = ordered.FindLastIndex(s => new DateTime(s.TimestampTicks, DateTimeKind.Utc) < start);
        firstInWindow = firstInWindow < 0 ? 0 : firstInWindow;
        var bucketIndex = 0;
        var pointStart = start.Add(pointResolution * bucketIndex);
        var pointEnd = start.Add(pointResolution * (bucketIndex + 1));
        double? previousValue = null;
        DateTime? previousTimestamp = null;
        var previousValueTimestamp = pointStart;
        var timeWeightedSpan = pointEnd - pointStart;
        double? weightedSum = null;
        double? yMin = null;
        double? yMax = null;
        Byte quality = Byte.MaxValue;
        DateTime? stringTimestamp = null;
        String? stringValue = null;

        for (int index = firstInWindow; index < ordered.Count; index++)
        {
            var sample = ordered[index];
            var sampleTimestamp = new DateTime(sample.TimestampTicks, DateTimeKind.Utc);
            if (sampleTimestamp >= end)
            {
                break;
            }
            // Closes every bucket that ends at or before this sample. A bucket is emitted only if
            // it saw a timestamp, a numeric bound or a string, so empty slices produce no point.
            while (pointEnd <= sampleTimestamp)
            {
                if ((previousTimestamp is not null &&
                     previousTimestamp >= pointStart &&
                     previousTimestamp < pointEnd) ||
                    yMax is not null ||
                    stringValue is not null)
                {
                    buckets.Add(EmitBucket());
                }
                bucketIndex++;
                pointStart = start.Add(pointResolution * bucketIndex);
                pointEnd = start.Add(pointResolution * (bucketIndex + 1));
                previousValueTimestamp = pointStart;
                timeWeightedSpan = pointEnd - pointStart;
                yMin = null;
                yMax = null;
                quality = Byte.MaxValue;
                weightedSum = null;
                stringTimestamp = null;
                stringValue = null;
            }

            if (sampleTimestamp >= start && sample.Quality < quality)
            {
                // Quality is kept as the lowest seen in the bucket. The clamp keeps the cast to
                // Byte from wrapping on values outside 0..255.
                quality = (Byte)Math.Clamp(sample.Quality, 0, Byte.MaxValue);
            }

            if (sample.Value is double value)
            {
                // While the earlier reading had no value, the time since it is removed from the
                // averaging span rather than weighted as zero. For example, a 10 s bucket with 4 s
                // of null averages over 6 s.
                if (previousValue is null && (index > firstInWindow || sampleTimestamp > previousValueTimestamp))
                {
                    timeWeightedSpan -= sampleTimestamp - previousValueTimestamp;
                }
                else if (index > firstInWindow)
                {
                    weightedSum ??= 0d;
                    // Weights the previous value by how long it held. For example, 5.0 held for 2
                    // s adds 10 to the sum.
                    weightedSum += previousValue * (sampleTimestamp - previousValueTimestamp).TotalSeconds;
                }

                if (sampleTimestamp >= start && (yMax is null || value > yMax))
                {
                    yMax = value;
                }
                if (sampleTimestamp >= start && (yMin is null || value < yMin))
                {
                    yMin = value;
                }
            }
            else if (sampleTimestamp >= start && stringValue is null && sample.StringValue is not null)
            {
                stringTimestamp = sampleTimestamp;
                stringValue = sample.StringValue;
            }

            previousValue = sample.Value;
            previousTimestamp = sampleTimestamp;
            // A carried-in sample from before the range is clamped to the bucket start, so its
            // weight counts only the time inside the bucket.
            previousValueTimestamp = sampleTimestamp < pointStart ? pointStart : sampleTimestamp;
        }

        // Flushes the last open bucket, which the loop never closes because no later sample
        // follows it.
        if (previousTimestamp is not null && (yMax is not null || stringValue is not null))
        {
            buckets.Add(EmitBucket());
        }

        return buckets;

        TVQ EmitBucket()
        {
            // A string reading takes precedence and is emitted at the string's own timestamp,
            // without extremes.
            if (stringValue is not null)
            {
                return new TVQ(
                    stringTimestamp!.Value,
                    Value: null,
                    stringValue,
                    Minimum: null,
                    Maximum: null,
                    Average: null,
                    quality);
            }

            // Equal extremes, including both null, give a single point carrying the last value and
            // its time.
            if (yMax == yMin)
            {
                return new TVQ(previousTimestamp!.Value, previousValue, null, Minimum: null, Maximum: null, Average: null, quality);
            }

            if (previousValue is not null)
            {
                weightedSum ??= 0d;
                // Extends the last value's weight to the bucket end before averaging.
                weightedSum += previousValue * (pointEnd - previousValueTimestamp).TotalSeconds;
            }

            return new TVQ(pointStart, previousValue, null, yMin, yMax, AverageValue(), quality);
        }

        // With no measurable span, the average falls back to the last value.
        double? AverageValue() =>
            timeWeightedSpan.TotalSeconds > 0
                ? weightedSum / timeWeightedSpan.TotalSeconds
                : previousValue;
    }

    public static (Double? Min, Double? Max, Double? Avg, Int64 Count) Stats(
        IReadOnlyList<AtlasSample> samples,
        DateTime start,
        DateTime end)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // Readings without a timestamp are placed at start, so they count toward the range.
        return RangeStatistics.Compute(Place(samples, start).Select(static s => (new DateTime(s.TimestampTicks, DateTimeKind.Utc), s.Value)), start, end);
    }

    public static IEnumerable<TVQBase> Raw(IReadOnlyList<AtlasSample> samples, DateTime start, DateTime end)
    {
        ArgumentNullException.ThrowIfNull(samples);

        var ordered = Place(samples, start).OrderBy(static s => s.TimestampTicks).ToList();
        // When no row lands exactly at the range start, the most recent prior reading is held
        // across it (LOCF) until the first in-range sample.
        var boundary = ordered.Where(s => new DateTime(s.TimestampTicks, DateTimeKind.Utc) <= start)
            .ToList();
        // Emits one point at exactly start. It is flagged as carried forward unless a reading
        // falls exactly at start.
        if (boundary.Count > 0)
        {
            var last = boundary[^1];
            var exactHit = new DateTime(last.TimestampTicks, DateTimeKind.Utc) == start;
            // The cast to Byte truncates qualities above 255 instead of clamping them.
            yield return new TVQBase(start, last.Value, last.StringValue, (Byte)last.Quality, !exactHit);
        }

        foreach (var sample in ordered)
        {
            var timestamp = new DateTime(sample.TimestampTicks, DateTimeKind.Utc);
            // Readings at or before start were already covered by the boundary point. The range
            // end is inclusive.
            if (timestamp <= start || timestamp > end)
            {
                continue;
            }
            yield return new TVQBase(timestamp, sample.Value, sample.StringValue, (Byte)sample.Quality, false);
        }
    }

    /// <summary>
    /// Converts each reading to a <see cref="TimedSample"/>. A reading without a timestamp falls
    /// back to the range <paramref name="start"/>. <see cref="AtlasSample.Value"/> is forwarded
    /// as the decoder produced it.
    /// </summary>
    private static List<TimedSample> Place(IReadOnlyList<AtlasSample> samples, DateTime start)
    {
        var placed = new List<TimedSample>(samples.Count);
        foreach (var sample in samples)
        {
            placed.Add(new TimedSample(sample.TimestampTicks ?? start.Ticks, sample.Value, sample.StringValue, sample.Quality));
        }
        return placed;
    }
}
