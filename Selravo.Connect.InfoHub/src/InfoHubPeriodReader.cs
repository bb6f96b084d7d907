/*
 * Turns InfoHub Measure values and event occurrences into column-oriented CompoundRowSets, and
 * compiles the path templates used for Measure and event period reads. Each rowset method declares
 * its columns through a Builder, sets every column once per row, then has Build turn the columns
 * into the rowset in declaration order. Nested data (attributes, comments, user, limits) is
 * flattened to JSON strings through one shared serializer options instance, and becomes null when
 * absent or empty. InfoHubPeriodTemplate.Build derives both the wire form and an anchored regex
 * from the same prefix and shape. TryMatch reads the regex's Primary and Context captures, and
 * MeasureScope and DataOptions interpret them by shape.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Templates;
using Selravo.Connect.InfoHub.Client;

namespace Selravo.Connect.InfoHub;

/// <summary>
/// Builds rowsets for InfoHub period-shaped data: Metric Measure periods and event occurrences.
/// </summary>
internal static class InfoHubPeriodRowset
{
    /// <summary>
    /// Web defaults give camelCase property names, and WhenWritingNull drops null properties from
    /// the serialized comments, users and limits, which keeps the string cells shorter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A fixed-width column under construction: a native value per row plus, lazily, a null-mask
    /// allocated only on the first <see langword="null"/> (so non-nullable columns cost nothing).
    /// TIn is the value <see cref="Set"/> receives — the native type for required columns, the
    /// nullable type for optional ones.
    /// </summary>
    private sealed class Col<T, TIn>
    {
        private readonly int _n;
        /// <summary>
        /// Returns whether the input carries a value, plus the native value to store. For a missing
        /// input the stored value is only a placeholder (0, false or an empty string) that the
        /// null-mask hides.
        /// </summary>
        private readonly Func<TIn, (bool Has, T Value)> _convert;

        public Col(int n, Func<TIn, (bool Has, T Value)> convert)
        {
            _n = n;
            _convert = convert;
            Values = new T[n];
        }

        public T[] Values { get; }

        public bool[]? Nulls { get; private set; }

        /// <summary>
        /// The converted value is written even for a missing input, so every slot in Values is
        /// filled. For example, with n = 3 and only row 1 missing, Nulls ends as [false, true,
        /// false], and it stays null if no row is missing.
        /// </summary>
        public void Set(int i, TIn input)
        {
            var (has, value) = _convert(input);
            Values[i] = value;
            if (!has)
            {
                Nulls ??= new bool[_n];
                Nulls[i] = true;
            }
        }
    }

    /// <summary>
    /// Accumulates columns for a CompoundRowSet, fixing the column order to the call order and
    /// building every accepted column (null-mask included) at once.
    /// </summary>
    private sealed class Builder(int n)
    {
        /// <summary>
        /// Holds deferred factories rather than finished columns because Nulls is allocated lazily
        /// during Set. A column built at declaration time would capture a null mask and lose every
        /// later null.
        /// </summary>
        private readonly List<Func<Column>> _columns = new();

        /// <summary>
        /// Timestamps are stored as UtcTicks, so the offset is normalised away: 10:00 at +02:00
        /// stores the same ticks as 08:00 UTC.
        /// </summary>
        public Col<long, DateTimeOffset?> DateTimes(string name) =>
            Add(new Col<long, DateTimeOffset?>(n, v => v is null ? (false, 0L) : (true, v.Value.UtcTicks)),
                c => new DateTimeColumn(name, c.Nulls, c.Values));

        public Col<double, double?> Doubles(string name) =>
            Add(new Col<double, double?>(n, v => v is { } x ? (true, x) : (false, 0.0)),
                c => new DoubleColumn(name, c.Nulls, c.Values));

        public Col<int, int?> Ints(string name) =>
            Add(new Col<int, int?>(n, v => v is { } x ? (true, x) : (false, 0)),
                c => new IntColumn(name, c.Nulls, c.Values));

        public Col<long, long?> Longs(string name) =>
            Add(new Col<long, long?>(n, v => v is { } x ? (true, x) : (false, 0L)),
                c => new LongColumn(name, c.Nulls, c.Values));

        public Col<bool, bool?> Bools(string name) =>
            Add(new Col<bool, bool?>(n, v => v is { } x ? (true, x) : (false, false)),
                c => new BoolColumn(name, c.Nulls, c.Values));

        /// <summary>
        /// A null input is stored as an empty string with its mask bit set, so a reader must
        /// consult Nulls to tell null from empty.
        /// </summary>
        public Col<string?, string?> Strings(string name) =>
            Add(new Col<string?, string?>(n, v => v is not null ? (true, v) : (false, string.Empty)),
                c => new StringColumn(name, c.Nulls, c.Values));

        private Col<T, TIn> Add<T, TIn>(Col<T, TIn> col, Func<Col<T, TIn>, Column> build)
        {
            _columns.Add(() => build(col));
            return col;
        }

        /// <summary>
        /// Runs each factory in the order the columns were declared, which fixes the rowset's
        /// column order. Calling Build again yields new column objects over the same arrays.
        /// </summary>
        public CompoundRowSet Build() => new(n, _columns.Select(c => c()).ToArray());
    }

    /// <summary>
    /// Declares sixteen columns before filling them. An empty list yields a zero-row rowset that
    /// still has the full schema, which is what EmptyMeasureSchema relies on.
    /// </summary>
    public static CompoundRowSet BuildMeasureRowset(IReadOnlyList<InfoHubMeasureValue> values)
    {
        var n = values.Count;
        var b = new Builder(n);
        var ts = b.DateTimes("Timestamp");
        var periodEnd = b.DateTimes("PeriodEnd");
        var duration = b.Doubles("Duration");
        var number = b.Doubles("Value");
        var quality = b.Ints("Quality");
        var periodId = b.Longs("PeriodId");
        var valueId = b.Longs("ValueId");
        var pending = b.Bools("Pending");
        var preferred = b.Bools("Preferred");
        var version = b.Ints("Version");
        var recordedAt = b.DateTimes("RecordedAt");
        var formatted = b.Strings("Formatted");
        var attributes = b.Strings("Attributes");
        var comments = b.Strings("Comments");
        var user = b.Strings("User");
        var limits = b.Strings("Limits");

        for (var i = 0; i < n; i++)
        {
            var v = values[i];
            ts.Set(i, v.PeriodStart);
            periodEnd.Set(i, v.PeriodEnd);
            duration.Set(i, v.Duration);
            number.Set(i, v.Value);
            // Clamps quality into 0..255, so 300 becomes 255 and -1 becomes 0. The value is never
            // null here, so this column never allocates a mask.
            quality.Set(i, Math.Clamp(v.Quality, 0, 255));
            periodId.Set(i, v.PeriodId);
            valueId.Set(i, v.ValueId);
            pending.Set(i, v.Pending);
            preferred.Set(i, v.Preferred);
            version.Set(i, v.Version);
            recordedAt.Set(i, v.RecordedAt);
            // An empty formatted string is treated as missing, so the cell is masked as null
            // rather than stored as "".
            formatted.Set(i, string.IsNullOrEmpty(v.Formatted) ? null : v.Formatted);
            attributes.Set(i, AttributesJson(v.Attributes));
            comments.Set(i, CommentsJson(v.Comments));
            user.Set(i, UserJson(v.User));
            limits.Set(i, LimitsJson(v.Limits));
        }

        return b.Build();
    }

    /// <summary>
    /// Mirrors the Measure rowset in using the same names for shared columns. The occurrence Id
    /// goes into PeriodId, so both rowsets expose the period identity under one column name.
    /// </summary>
    public static CompoundRowSet BuildEventRowset(IReadOnlyList<InfoHubEventOccurrence> occurrences)
    {
        var n = occurrences.Count;
        var b = new Builder(n);
        var ts = b.DateTimes("Timestamp");
        var periodEnd = b.DateTimes("PeriodEnd");
        var duration = b.Doubles("Duration");
        var periodId = b.Longs("PeriodId");
        var index = b.Longs("Index");
        var qualityStart = b.Ints("QualityStart");
        var qualityEnd = b.Ints("QualityEnd");
        var preferred = b.Bools("Preferred");
        var version = b.Ints("Version");
        var attributes = b.Strings("Attributes");
        var comments = b.Strings("Comments");
        var user = b.Strings("User");

        for (var i = 0; i < n; i++)
        {
            var o = occurrences[i];
            ts.Set(i, o.PeriodStart);
            periodEnd.Set(i, o.PeriodEnd);
            duration.Set(i, o.Duration);
            periodId.Set(i, o.Id);
            index.Set(i, o.Index);
            qualityStart.Set(i, o.QualityStart);
            qualityEnd.Set(i, o.QualityEnd);
            preferred.Set(i, o.Preferred);
            version.Set(i, o.Version);
            attributes.Set(i, AttributesJson(o.Attributes));
            comments.Set(i, CommentsJson(o.Comments));
            user.Set(i, UserJson(o.User));
        }

        return b.Build();
    }

    /// <summary>
    /// Schema-only rowsets, built by running the normal builders over empty arrays so the column
    /// list cannot drift from the populated form.
    /// </summary>
    public static CompoundRowSet EmptyMeasureSchema() => BuildMeasureRowset(Array.Empty<InfoHubMeasureValue>());

    public static CompoundRowSet EmptyEventSchema() => BuildEventRowset(Array.Empty<InfoHubEventOccurrence>());

    internal static string? AttributesJson(IReadOnlyList<InfoHubEventAttributeValue>? attributes)
    {
        if (attributes is not { Count: > 0 })
        {
            return null;
        }

        // Flattens the list into a JSON object keyed by ordinal name. On duplicate names the last
        // one wins: two attributes named "A" with values "1" then "2" serialize as {"A":"2"}.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var attribute in attributes)
        {
            map[attribute.Name] = attribute.Value;
        }

        return JsonSerializer.Serialize(map, Json);
    }

    internal static string? CommentsJson(IReadOnlyList<InfoHubComment>? comments)
    {
        if (comments is not { Count: > 0 })
        {
            return null;
        }

        // Projects each comment to Text, At and User only. The Web defaults then emit these as
        // "text", "at" and "user".
        return JsonSerializer.Serialize(
            comments.Select(c => new { c.Text, c.At, c.User }),
            Json);
    }

    internal static string? UserJson(InfoHubUser? user)
    {
        if (user is null)
        {
            return null;
        }

        // Serializes the whole user object, with null properties omitted.
        return JsonSerializer.Serialize(user, Json);
    }

    internal static string? LimitsJson(IReadOnlyList<InfoHubLimit>? limits)
    {
        if (limits is not { Count: > 0 })
        {
            return null;
        }

        return JsonSerializer.Serialize(limits, Json);
    }
}

/// <summary>
/// A compiled Measure or event period path: reference identity, the period shape, the pushdown
/// wire form (canonical placeholders as written), and a compiled regex matching concrete
/// bindingPaths.
/// </summary>
internal sealed class InfoHubPeriodTemplate
{
    public InfoHubEntityKind Kind { get; }

    public int RootId { get; }

    public InfoHubPeriodShape Shape { get; }

    /// <summary>Query-relative template text with canonical placeholders (pushdown wire form).</summary>
    public string WireForm { get; }

    /// <summary>Matches concrete bindingPaths; named groups <c>Primary</c>/<c>Context</c> capture the bound ids.</summary>
    public Regex MatchRegex { get; }

    /// <summary>
    /// Private, so instances come only from Build, which keeps WireForm and MatchRegex derived from
    /// the same prefix and shape.
    /// </summary>
    private InfoHubPeriodTemplate(InfoHubEntityKind kind, int rootId, InfoHubPeriodShape shape,
        string wireForm, Regex matchRegex)
    {
        Kind = kind;
        RootId = rootId;
        Shape = shape;
        WireForm = wireForm;
        MatchRegex = matchRegex;
    }

    /// <summary>
    /// Every shape except EventOccurrences reads Measure data.
    /// </summary>
    public bool IsMeasure => Shape != InfoHubPeriodShape.EventOccurrences;

    /// <summary>
    /// For instanceId "plant", kind Metric, rootId 42 and MeasureCalendar, the wire form is
    /// "plant/Metric/42/[MeasureId:int]/Calendar/[CalendarId:int]". The regex has the same literal
    /// prefix, with Primary and Context groups standing in for the two placeholders.
    /// </summary>
    public static InfoHubPeriodTemplate Build(string instanceId, InfoHubEntityKind kind, int rootId,
        InfoHubPeriodShape shape)
    {
        // The same int match pattern is used for every captured id slot, so Primary and Context
        // accept the same text.
        var type = TemplateParameterTypes.MatchPattern(TemplateParameterType.Int);
        // Formats rootId with the invariant culture so its digits do not depend on the host's
        // culture. The kind contributes its enum name.
        var prefix = $"{instanceId}/{kind}/{rootId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        var (wireTail, regexTail) = shape switch
        {
            InfoHubPeriodShape.MeasureCalendar => (
                "/[MeasureId:int]/Calendar/[CalendarId:int]",
                $"/(?<Primary>{type})/Calendar/(?<Context>{type})"),
            InfoHubPeriodShape.MeasureCalendarAttributes => (
                "/[MeasureId:int]/Calendar/[CalendarId:int]/Attributes",
                $"/(?<Primary>{type})/Calendar/(?<Context>{type})/Attributes"),
            InfoHubPeriodShape.MeasureEvent => (
                "/[MeasureId:int]/Event/[EventId:int]",
                $"/(?<Primary>{type})/Event/(?<Context>{type})"),
            InfoHubPeriodShape.EventOccurrences => (
                "/Occurrences/[EventId:int]",
                "/Occurrences/(?<Primary>" + type + ")"),
            _ => throw new ArgumentOutOfRangeException(nameof(shape), shape, "Unrecognized period shape."),
        };

        var wireForm = prefix + wireTail;
        // The prefix is regex-escaped so characters such as '.' in the instance id match
        // literally. The ^ and $ anchors reject a path that carries extra leading or trailing
        // segments.
        var pattern = new StringBuilder("^").Append(Regex.Escape(prefix)).Append(regexTail).Append('$').ToString();
        return new InfoHubPeriodTemplate(kind, rootId, shape, wireForm,
            new Regex(pattern, RegexOptions.Compiled));
    }

    /// <summary>Extracts the bound identities from a concrete path; false when the path is not this template.</summary>
    public bool TryMatch(string bindingPath, out int primaryId, out int contextId)
    {
        // Both outputs are zeroed first, so contextId stays 0 for EventOccurrences, whose regex
        // has no Context group.
        primaryId = 0;
        contextId = 0;
        var match = MatchRegex.Match(bindingPath);
        // A regex match alone is not enough: if the captured Primary text does not parse as an int
        // (for example because it is too large), the path is rejected.
        if (!match.Success || !int.TryParse(match.Groups["Primary"].Value, out primaryId))
        {
            return false;
        }

        // For a regex without a Context group this group reports Success as false, so the context
        // check is skipped and the match succeeds on Primary alone.
        var context = match.Groups["Context"];
        if (context.Success && !int.TryParse(context.Value, out contextId))
        {
            return false;
        }

        return true;
    }

    /// <summary>The discriminated Measure data scope for this path's context slot.</summary>
    public InfoHubMeasureDataScope MeasureScope(int contextId) => Shape switch
    {
        InfoHubPeriodShape.MeasureCalendar or InfoHubPeriodShape.MeasureCalendarAttributes =>
            new InfoHubMeasureDataScope.Calendar(contextId),
        InfoHubPeriodShape.MeasureEvent => new InfoHubMeasureDataScope.Event(contextId),
        _ => throw new InvalidOperationException($"{Shape} does not read measure data."),
    };

    /// <summary>The shape-default optional-field request.</summary>
    public InfoHubDataOptions DataOptions => Shape switch
    {
        InfoHubPeriodShape.MeasureCalendar =>
            new InfoHubDataOptions(Attributes: false, Comments: true, Users: true, Limits: true),
        InfoHubPeriodShape.MeasureCalendarAttributes or InfoHubPeriodShape.MeasureEvent =>
            new InfoHubDataOptions(Attributes: true, Comments: true, Users: true, Limits: true),
        _ =>
            new InfoHubDataOptions(Attributes: true, Comments: true, Users: false, Limits: true),
    };
}
