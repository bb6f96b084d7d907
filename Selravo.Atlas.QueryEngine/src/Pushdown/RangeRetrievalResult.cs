using System.Globalization;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine.Pushdown;

/// <summary>
/// The result of a range retrieval: the admitted
/// <see cref="CompoundValue"/> instances in input order plus the residual
/// <see cref="PushdownResidual"/>.
/// </summary>
/// <remarks>
/// <c>TimeAxisField</c> names the time-bearing <see cref="CompoundValue"/>
/// field that <see cref="SampleAt"/> compares against. When it is null, no
/// value qualifies for sampling.
/// </remarks>
public sealed record RangeRetrievalResult(
    IReadOnlyList<CompoundValue> Values,
    PushdownResidual Residual,
    string? TimeAxisField = null)
{
    /// <summary>
    /// Returns the admitted value with the greatest time-axis timestamp at
    /// or before <paramref name="normalizationAnchor"/>, or <c>null</c> when
    /// no admitted value qualifies. Values are expected in chronological
    /// order on the named time axis. A null <see cref="TimeAxisField"/>
    /// qualifies none of them.
    /// </summary>
    /// <remarks>
    /// Binary search: admitted values are chronological on the named axis,
    /// so the admitted prefix with timestamp at or before the anchor is a
    /// contiguous run and the most recent qualifying one is found in
    /// O(log n) rather than a linear scan.
    /// </remarks>
    public CompoundValue? SampleAt(long normalizationAnchor)
    {
        if (Values.Count == 0 || TimeAxisField == null)
        {
            return null;
        }

        // Find the right-most index whose timestamp is <= the anchor.
        int lo = 0;
        int hi = Values.Count - 1;
        int bestIndex = -1;
        while (lo <= hi)
        {
            // This midpoint form avoids the int overflow that lo + hi could cause on very large
            // lists.
            int mid = lo + ((hi - lo) >> 1);
            // A value with no resolvable timestamp is treated as too late. Such values in the
            // middle of the list can hide earlier qualifying values to their right.
            if (TryGetTimestampTicks(Values[mid], TimeAxisField, out long midTicks) && midTicks <= normalizationAnchor)
            {
                bestIndex = mid; // mid qualifies; a more recent one may still follow to the right
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1; // mid is too late or has no resolvable timestamp; search left
            }
        }

        // -1 means every probed value was after the anchor or had no timestamp.
        return bestIndex < 0 ? null : Values[bestIndex];
    }

    /// <summary>
    /// Resolves <paramref name="value"/>'s time-axis field to a tick count
    /// when it holds ticks as a long, a <see cref="DateTime"/>, or a
    /// parseable date string. Returns <c>false</c> for unresolvable values.
    /// </summary>
    public static bool TryGetTimestampTicks(CompoundValue value, string? timeAxisField, out long ticks)
    {
        ticks = 0;
        if (timeAxisField == null)
        {
            return false;
        }

        return TryCoerceTicks(value.GetField(timeAxisField), out ticks);
    }

    /// <summary>
    /// Coerces a time-axis field value (ticks, a <see cref="DateTime"/> or a
    /// parseable date string) to a tick count. Returns <c>false</c> for
    /// unresolvable values.
    /// </summary>
    public static bool TryCoerceTicks(object? field, out long ticks)
    {
        ticks = 0;
        switch (field)
        {
            // Only long is accepted as ticks. An int or double field is unresolvable and returns
            // false.
            case long numeric:
                ticks = numeric;
                return true;
            case DateTime dateTime:
                // Kind is ignored, so local and UTC DateTimes with the same wall clock give equal
                // ticks.
                ticks = dateTime.Ticks;
                return true;
            case string s:
                // A string without an offset is assumed to be UTC. A string with an offset is
                // converted to UTC. For example, "2000-01-01T02:00+02:00" gives the same ticks as
                // midnight UTC.
                if (DateTime.TryParse(
                    s,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime parsed))
                {
                    ticks = parsed.Ticks;
                    return true;
                }
                return false;
        }
        // Null and all other types fall through to here and return false, with ticks left at 0.
        return false;
    }
}
