using System;
using System.Linq;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Min/max/mean folding over a numeric metric across a stepped hold of a
/// visible range.
/// </summary>
public static class RangeStatistics
{
    /// <summary>
    /// Folds <paramref name="samples"/> into visible-range min/max/mean/count.
    ///
    /// Stepped hold: each sample's value holds over [itsTimestamp, nextTimestamp),
    /// and the last sample's value holds across [lastTimestamp, end). PRE-WINDOW
    /// CARRY-IN: the latest sample STRICTLY BEFORE <paramref name="start"/> seeds the
    /// held value at the left edge (held from <paramref name="start"/> until the first
    /// in-window sample); a range with no sample before it holds nothing until the
    /// first sample. Non-finite values are skipped so they cannot poison the average.
    /// Min/Avg/Max are returned RAW (unrounded).
    /// </summary>
    public static (double? Min, double? Max, double? Avg, long Count) Compute(
        System.Collections.Generic.IEnumerable<(System.DateTime Timestamp, double? Value)> samples,
        System.DateTime start,
        System.DateTime end)
    {
        ArgumentNullException.ThrowIfNull(samples);

        double? min = null, max = null;
        long count = 0;

        // weightedSum / weightedSeconds over the stepped hold.
        double weightedSum = 0, weightedSeconds = 0;
        double? held = null;
        var cursor = start;

        void CloseSegment(System.DateTime hi)
        {
            // Zero-length or backward spans add nothing, so two samples with the same timestamp
            // leave no weight for the earlier one.
            if (hi <= cursor) return;
            // A null held value (a gap or non-finite sample) adds no weight, so gaps are excluded
            // from the average rather than counted as zero.
            if (held is { } value)
            {
                var seconds = (hi - cursor).TotalSeconds;
                weightedSum += value * seconds;
                weightedSeconds += seconds;
            }
            cursor = hi;
        }

        // Samples are folded in timestamp order.
        foreach (var sample in samples.OrderBy(static s => s.Timestamp))
        {
            // NaN and infinities become null, so they end the previous hold like a gap.
            var value = sample.Value is { } v && double.IsFinite(v) ? v : (double?)null;

            // The latest sample before the window seeds the held value at its
            // left edge; the first in-window sample closes that segment.
            if (sample.Timestamp < start) { held = value; continue; }
            // Samples at or after end are dropped; the hold of the last in-window sample is cut at
            // end.
            if (sample.Timestamp >= end) continue;

            CloseSegment(sample.Timestamp);
            held = value;

            // Only finite in-window samples count toward min, max and count; carried-in values
            // only weight the average.
            if (value is not { } rawValue) continue;
            min = min is { } observedMin && observedMin < rawValue ? observedMin : rawValue;
            max = max is { } observedMax && observedMax > rawValue ? observedMax : rawValue;
            count++;
        }

        // The final held value extends to the window end.
        CloseSegment(end);

        // Avg needs at least one in-window sample: a window with only a carried-in value yields
        // null even though weightedSeconds is positive. Example: value 2 for 10 s then 4 for 30 s
        // gives (20+120)/40 = 3.5.
        double? avg = count > 0 && weightedSeconds > 0
            ? weightedSum / weightedSeconds
            : null;
        return (min, max, avg, count);
    }
}
