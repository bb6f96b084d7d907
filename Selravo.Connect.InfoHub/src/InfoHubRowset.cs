/*
 * Turns InfoHub measures, event schemes and tag values into column-oriented CompoundRowSets: a
 * catalogue table shared by measures and event schemes, and a Timestamp/Value/Quality series. Each
 * builder fills one array per column, indexed by row. It allocates a column's null-flag array only
 * when the first null cell appears, so a column with no nulls passes null as its mask. Empty
 * inputs return zero-row sets with the same column names and types, so consumers always see the
 * same shape. JoinIds and AssignNullable are the helpers that turn absent or empty text into a
 * flagged null cell.
 */
using System.Text.Json;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Connect.InfoHub.Client;

namespace Selravo.Connect.InfoHub;

/// <summary>Builds the Atlas row sets the plugin publishes: the catalogue of measures and event schemes,
/// and Timestamp/Value/Quality series.</summary>
internal static class InfoHubRowset
{
    /// <summary>
    /// Zero-row catalogue with the same eleven columns, in the same order, as BuildCatalogRowset
    /// builds; a column added there must be added here too.
    /// </summary>
    public static CompoundRowSet EmptySchema() => new(0, new Column[]
    {
        new IntColumn("id", null, Array.Empty<int>()),
        new StringColumn("name", null, Array.Empty<string>()),
        new StringColumn("unit", null, Array.Empty<string>()),
        new StringColumn("intervalType", null, Array.Empty<string>()),
        new StringColumn("retrievalType", null, Array.Empty<string>()),
        new StringColumn("kind", null, Array.Empty<string>()),
        new StringColumn("calendars", null, Array.Empty<string>()),
        new StringColumn("eventSchemes", null, Array.Empty<string>()),
        new StringColumn("description", null, Array.Empty<string>()),
        new StringColumn("fields", null, Array.Empty<string>()),
        new StringColumn("attributes", null, Array.Empty<string>()),
    });

    /// <summary>One row per measure, then one row per event scheme (kind Event). Columns that do not
    /// apply to a row are marked null.</summary>
    public static CompoundRowSet BuildCatalogRowset(IReadOnlyList<InfoHubMeasure> rows, IReadOnlyList<InfoHubEventScheme>? schemes = null)
    {
        // A null scheme list counts as empty, so callers with only measures can omit it.
        schemes ??= Array.Empty<InfoHubEventScheme>();
        int measureCount = rows.Count;
        int total = measureCount + schemes.Count;
        // Only when both lists are empty does the empty schema come back.
        if (total == 0)
            return EmptySchema();

        var ids = new int[total];
        var names = new string[total];
        var units = new string[total];
        var intervalTypes = new string[total];
        var retrievalTypes = new string[total];
        var kinds = new string[total];
        var calendars = new string[total];
        var eventSchemes = new string[total];
        var descriptions = new string[total];
        var fields = new string[total];
        var attributes = new string[total];
        bool[]? unitNulls = null;
        bool[]? intervalTypeNulls = null;
        bool[]? retrievalTypeNulls = null;
        bool[]? calendarNulls = null;
        bool[]? eventSchemeNulls = null;
        bool[]? descriptionNulls = null;
        bool[]? fieldNulls = null;
        bool[]? attributeNulls = null;

        // Measures fill rows 0 to measureCount-1 and schemes follow at measureCount+s; with 3
        // measures and 2 schemes, total is 5 and the schemes land in rows 3 and 4.
        for (int i = 0; i < measureCount; i++)
        {
            var measure = rows[i];
            ids[i] = measure.Id;
            // Name has no null mask, so a missing name becomes an empty string rather than a null
            // cell.
            names[i] = measure.Name ?? string.Empty;
            intervalTypes[i] = measure.IntervalType.ToString();
            retrievalTypes[i] = measure.RetrievalType.ToString();
            kinds[i] = measure.Kind.ToString();
            (units[i], unitNulls) = AssignNullable(measure.Unit, i, total, unitNulls);
            (calendars[i], calendarNulls) = AssignNullable(JoinIds(measure.Calendars), i, total, calendarNulls);
            (eventSchemes[i], eventSchemeNulls) = AssignNullable(JoinIds(measure.EventSchemes), i, total, eventSchemeNulls);
            (descriptions[i], descriptionNulls) = AssignNullable(measure.Description, i, total, descriptionNulls);
            // Only a null Fields value is flagged; a non-null but empty one is still serialized to
            // JSON, unlike the text columns that AssignNullable handles.
            if (measure.Fields is null)
            {
                fieldNulls ??= new bool[total];
                fieldNulls[i] = true;
                fields[i] = string.Empty;
            }
            else
            {
                fields[i] = JsonSerializer.Serialize(measure.Fields);
            }
            // Attributes belong to event schemes only.
            attributeNulls ??= new bool[total];
            // Every measure row is flagged null here, so the attributes mask always exists once
            // there is at least one measure.
            attributeNulls[i] = true;
            attributes[i] = string.Empty;
        }

        for (int s = 0; s < schemes.Count; s++)
        {
            var scheme = schemes[s];
            int row = measureCount + s;
            ids[row] = scheme.Id;
            names[row] = scheme.Name ?? string.Empty;
            // Scheme rows are always kind Event; each measure-only column is set to null through
            // AssignNullable, which allocates that column's mask if no measure row needed one.
            kinds[row] = InfoHubEntityKind.Event.ToString();
            (units[row], unitNulls) = AssignNullable(null, row, total, unitNulls);
            (intervalTypes[row], intervalTypeNulls) = AssignNullable(null, row, total, intervalTypeNulls);
            (retrievalTypes[row], retrievalTypeNulls) = AssignNullable(null, row, total, retrievalTypeNulls);
            (calendars[row], calendarNulls) = AssignNullable(null, row, total, calendarNulls);
            (eventSchemes[row], eventSchemeNulls) = AssignNullable(null, row, total, eventSchemeNulls);
            (descriptions[row], descriptionNulls) = AssignNullable(null, row, total, descriptionNulls);
            (fields[row], fieldNulls) = AssignNullable(null, row, total, fieldNulls);
            if (scheme.Attributes is null)
            {
                attributeNulls ??= new bool[total];
                attributeNulls[row] = true;
                attributes[row] = string.Empty;
            }
            else
            {
                // Only each attribute's Id and Name are serialized, as anonymous objects, giving
                // for example [{"Id":1,"Name":"Shift"}].
                attributes[row] = JsonSerializer.Serialize(scheme.Attributes.Select(a => new { a.Id, a.Name }));
            }
        }

        // Any mask still null here means that column has no null cells.
        return new CompoundRowSet(total, new Column[]
        {
            new IntColumn("id", null, ids),
            new StringColumn("name", null, names),
            new StringColumn("unit", unitNulls, units),
            new StringColumn("intervalType", intervalTypeNulls, intervalTypes),
            new StringColumn("retrievalType", retrievalTypeNulls, retrievalTypes),
            new StringColumn("kind", null, kinds),
            new StringColumn("calendars", calendarNulls, calendars),
            new StringColumn("eventSchemes", eventSchemeNulls, eventSchemes),
            new StringColumn("description", descriptionNulls, descriptions),
            new StringColumn("fields", fieldNulls, fields),
            new StringColumn("attributes", attributeNulls, attributes),
        });
    }

    /// <summary>Timestamp (UTC ticks), Value (null when absent) and Quality clamped to 0..255.</summary>
    public static CompoundRowSet BuildTvqRowset(IReadOnlyList<InfoHubTagValue> values)
    {
        int count = values.Count;
        // An empty series returns the zero-row schema instead of zero-length arrays built here.
        if (count == 0)
            return EmptyTvqSchema();

        var timestamps = new long[count];
        var numbers = new double[count];
        var qualities = new int[count];
        bool[]? valueNulls = null;
        for (int i = 0; i < count; i++)
        {
            var value = values[i];
            // Converting to UTC first means two offsets for the same instant store the same ticks.
            timestamps[i] = value.Timestamp.UtcDateTime.Ticks;
            // Out-of-range qualities are pinned to the ends, for example -5 becomes 0 and 300
            // becomes 255.
            qualities[i] = Math.Clamp(value.Quality, 0, 255);
            if (value.Value is double number)
            {
                numbers[i] = number;
            }
            else
            {
                // An absent value leaves 0 in numbers, but the row is flagged in valueNulls, so
                // that zero is not read as a reading.
                valueNulls ??= new bool[count];
                valueNulls[i] = true;
            }
        }

        return new CompoundRowSet(count, new Column[]
        {
            new DateTimeColumn("Timestamp", null, timestamps),
            new DoubleColumn("Value", valueNulls, numbers),
            new IntColumn("Quality", null, qualities),
        });
    }

    /// <summary>
    /// Zero-row series with the same three column names and types as BuildTvqRowset produces.
    /// </summary>
    public static CompoundRowSet EmptyTvqSchema() => new(0, new Column[]
    {
        new DateTimeColumn("Timestamp", null, Array.Empty<long>()),
        new DoubleColumn("Value", null, Array.Empty<double>()),
        new IntColumn("Quality", null, Array.Empty<int>()),
    });

    /// <summary>
    /// A null or empty list gives null, which AssignNullable then flags; for example [3, 7] becomes
    /// "3,7".
    /// </summary>
    private static string? JoinIds(IReadOnlyList<int>? ids)
        => ids is null || ids.Count <= 0 ? null : string.Join(",", ids);

    /// <summary>
    /// Returns the mask along with the cell because the mask may be allocated here; callers must
    /// store it back into their variable, or the allocation and the flag would be lost.
    /// </summary>
    private static (string Value, bool[]? Nulls) AssignNullable(string? source, int i, int n, bool[]? nulls)
    {
        // Empty text counts as missing, so a unit of "" is stored as a null cell, not an empty
        // string.
        if (string.IsNullOrEmpty(source))
        {
            nulls ??= new bool[n];
            nulls[i] = true;
            return (string.Empty, nulls);
        }
        return (source, nulls);
    }
}
