using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Builds <see cref="CompoundRowSet"/> results from PI Web API reads.
/// </summary>
internal static class PiSystemRowset
{
    /// <summary>A zero-row rowset with the catalog schema, returned on a failed read.</summary>
    public static CompoundRowSet EmptySchema() => new(
        RowCount: 0,
        Columns:
        [
            new StringColumn("name", null, []),
            new StringColumn("description", null, []),
            new StringColumn("unit", null, []),
        ]);

    /// <summary>Builds the catalog rowset; an empty input yields a zero-row, schema-correct rowset.</summary>
    public static CompoundRowSet BuildCatalogRowset(IReadOnlyList<PiTag> tags)
    {
        // Zero tags return the shared empty schema, so a topic with no matching points still
        // yields the three catalog columns.
        var count = tags.Count;
        if (count == 0) return EmptySchema();

        var names = new string[count];
        var descriptions = new string[count];
        var units = new string[count];

        // The null masks stay null until a tag lacks a description or unit; a catalog where every
        // tag has both carries no mask at all.
        bool[]? descriptionNulls = null;
        bool[]? unitNulls = null;
        for (var i = 0; i < count; i++)
        {
            var tag = tags[i];
            // A missing path becomes empty text but is not masked, so the name column never has a
            // null mask.
            names[i] = tag.Path ?? string.Empty;
            (descriptions[i], descriptionNulls) = AssignNullable(tag.Description, i, count, descriptionNulls);
            (units[i], unitNulls) = AssignNullable(tag.EngineeringUnits, i, count, unitNulls);
        }

        return new CompoundRowSet(
            RowCount: count,
            Columns:
            [
                new StringColumn("name", null, names),
                new StringColumn("description", descriptionNulls, descriptions),
                new StringColumn("unit", unitNulls, units),
            ]);
    }

    /// <summary>
    /// Returns the value for slot <paramref name="i"/>; an empty or missing source is stored as
    /// empty text and flagged in the null mask, which is created on first use.
    /// </summary>
    private static (string Value, bool[]? Nulls) AssignNullable(string? source, int i, int n, bool[]? nulls)
    {
        // Empty and null are treated alike: both are stored as empty text and flagged null, so an
        // empty description cannot be told apart from a missing one.
        if (string.IsNullOrEmpty(source))
        {
            // The mask is sized to the whole column on first use; earlier slots stay false,
            // meaning present.
            nulls ??= new bool[n];
            nulls[i] = true;
            return (string.Empty, nulls);
        }

        return (source, nulls);
    }

    /// <summary>Empty rowset with the three-column Value TVQ schema.</summary>
    public static CompoundRowSet EmptyTvqSchema()
        => new(
            RowCount: 0,
            Columns:
            [
                new DateTimeColumn("Timestamp", null, []),
                new DoubleColumn("Value", null, []),
                new IntColumn("Quality", null, []),
            ]);

    /// <summary>
    /// Builds the TVQ rowset; an empty input yields a zero-row, schema-correct rowset. The
    /// <c>Value</c> column is typed from the values actually present: <see cref="DoubleColumn"/>
    /// when all are numeric, otherwise <see cref="StringColumn"/>.
    /// </summary>
    public static CompoundRowSet BuildTvqRowset(IReadOnlyList<PiTvq> tvqs)
    {
        // Zero readings return the empty TVQ schema with a double Value column, matching the
        // all-numeric case.
        var count = tvqs.Count;
        if (count == 0) return EmptyTvqSchema();

        var timestamps = new long[count];
        var quality = new int[count];
        for (var i = 0; i < count; i++)
        {
            timestamps[i] = ParseTicks(tvqs[i].Timestamp);
            quality[i] = MapQuality(tvqs[i]);
        }

        // The value type is decided after timestamps and quality, from all rows at once, so one
        // text value turns the whole column into strings.
        var valueColumn = BuildValueColumn(tvqs);

        return new CompoundRowSet(
            RowCount: count,
            Columns:
            [
                new DateTimeColumn("Timestamp", null, timestamps),
                valueColumn,
                new IntColumn("Quality", null, quality),
            ]);
    }

    /// <summary>
    /// Parses a PI timestamp as UTC ticks; an unparseable timestamp falls back to the current time.
    /// </summary>
    private static long ParseTicks(string timestamp)
    {
        // AssumeUniversal reads a timestamp with no offset as UTC rather than local time.
        if (!DateTimeOffset.TryParse(timestamp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            // An unparseable timestamp takes the current time, so such rows sort as the newest and
            // are not marked null or dropped.
            return DateTime.UtcNow.Ticks;
        }

        return parsed.UtcDateTime.Ticks;
    }

    /// <summary>
    /// Builds the Value column: a <see cref="DoubleColumn"/> when every value is numeric, else a
    /// <see cref="StringColumn"/>. In the numeric column a system Digital State or a null is
    /// carried as a true null rather than faked as zero; in the text column only a null is, and
    /// every Digital State is written as its name.
    /// </summary>
    private static Column BuildValueColumn(IReadOnlyList<PiTvq> tvqs)
    {
        var count = tvqs.Count;
        var numeric = true;
        for (var i = 0; i < count; i++)
        {
            var value = tvqs[i].Value;
            // Nulls and system states are skipped here, so a column holding only those still comes
            // out numeric, with every row null.
            if (value is null) continue;                        // a null does not decide the type
            if (value is PiDigitalState { IsSystem: true }) continue; // PI system state
            // The scan stops at the first non-numeric value; nothing after it can switch the
            // column back to numeric.
            if (!IsNumeric(value)) { numeric = false; break; }
        }

        bool[]? nulls = null;
        if (numeric)
        {
            double[] doubles = new double[count];
            for (var i = 0; i < count; i++)
            {
                var value = tvqs[i].Value;
                if (value is null || value is PiDigitalState { IsSystem: true })
                {
                    nulls ??= new bool[count];
                    // Nulls and system states are masked, never written as zero, so they stay
                    // distinguishable from a real 0.0 reading.
                    nulls[i] = true; // not a number — leave the double slot at its default
                    continue;
                }

                doubles[i] = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            }

            return new DoubleColumn("Value", nulls, doubles);
        }

        // Digital States ride along as their names; only a null is a true null here.
        var strings = new string[count];
        for (var i = 0; i < count; i++)
        {
            var value = tvqs[i].Value;
            if (value is null)
            {
                nulls ??= new bool[count];
                nulls[i] = true;
                strings[i] = string.Empty;
                continue;
            }

            // A non-system Digital State appears here by name; a system state, which is null in
            // the numeric column, is also written by name.
            strings[i] = value switch
            {
                PiDigitalState d => d.Name,
                _ => value.ToString() ?? string.Empty,
            };
        }

        return new StringColumn("Value", nulls, strings);
    }

    private static bool IsNumeric(object value) => value is
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;

    /// <summary>
    /// Quality follows 0 / 64 / 192; a system state is 0 whatever the good flag says, and not good
    /// wins over questionable or substituted.
    /// </summary>
    private static int MapQuality(PiTvq tvq)
    {
        // System states and readings that are not good map to 0, questionable or substituted
        // readings to 64, good readings to 192.
        if (tvq.Value is PiDigitalState { IsSystem: true }) return 0;
        if (!tvq.Good) return 0;
        if (tvq.Questionable || tvq.Substituted) return 64;
        return 192;
    }
}
