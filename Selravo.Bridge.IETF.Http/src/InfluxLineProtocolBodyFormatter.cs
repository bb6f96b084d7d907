using System.Text;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// InfluxDB line protocol: one point per row, <c>measurement,tags fields timestamp</c>.
/// The measurement is resolved per row from the configured template (default <c>selravo</c>).
/// Tags are the subscription's tag properties, plus the instance URI when a tag key is configured;
/// every other present column is a field, optionally limited to the configured field properties.
/// Text-valued columns become quoted-string fields.
/// </summary>
public sealed class InfluxLineProtocolBodyFormatter : IHttpBodyFormatter
{
    public string ContentType => "text/plain; charset=utf-8";

    private static readonly EgressSegmentRules MeasurementRules = EgressSegmentRules.InfluxMeasurement;

    private readonly Action<EgressSubscription, string, string, string>? _onUnresolved;
    private readonly Action<EgressSubscription, string, IReadOnlyList<EgressSanitisedSegment>>? _onSanitised;

    public InfluxLineProtocolBodyFormatter(
        Action<EgressSubscription, string, string, string>? onUnresolved = null,
        Action<EgressSubscription, string, IReadOnlyList<EgressSanitisedSegment>>? onSanitised = null)
    {
        _onUnresolved = onUnresolved;
        _onSanitised = onSanitised;
    }

    public byte[] Format(EgressBatch batch, IReadOnlyList<EgressRow> rows, HttpEgressSubscriptionOptions subscription)
    {
        // Capacity hint of 128 characters per row, at least one row's worth.
        var sb = new StringBuilder(128 * Math.Max(rows.Count, 1));
        var tagUris = new HashSet<string>(subscription.TagProperties, StringComparer.Ordinal);

        foreach (var row in rows)
        {
            // The measurement template resolves per row; a row whose template can't be resolved is
            // skipped rather than guessed.
            var measurement = "selravo";
            if (!string.IsNullOrWhiteSpace(subscription.Measurement))
            {
                var instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;
                if (!EgressDestinationTemplate.TryResolve(subscription.Measurement, instanceUri,
                        batch.Subscription, batch.Metadata, out var resolved, out var unresolvedToken))
                {
                    _onUnresolved?.Invoke(batch.Subscription, instanceUri, subscription.Measurement, unresolvedToken!);
                    // Row is dropped and the rest of the batch continues; the callback sees the
                    // unresolved token.
                    continue;
                }
                // Sanitise the resolved name for use as a measurement and report any change.
                measurement = MeasurementRules.Apply(resolved);
                // Reference check short-circuits the common case where Apply returned the input
                // unchanged.
                if (!ReferenceEquals(measurement, resolved) && measurement != resolved)
                    _onSanitised?.Invoke(batch.Subscription, subscription.Measurement,
                        new[] { new EgressSanitisedSegment("measurement", resolved, measurement) });
            }

            var line = FormatRow(batch, row, subscription, measurement, tagUris);
            if (line is null) continue;
            sb.Append(line).Append('\n');
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static string? FormatRow(EgressBatch batch, EgressRow row, HttpEgressSubscriptionOptions subscription,
        string measurement, HashSet<string> tagUris)
    {
        var sb = new StringBuilder(128);

        // Measurement, then tags (sorted by tag key for stable line-protocol output).
        sb.Append(measurement);
        // Sorted with ordinal comparison so the same tags always appear in the same order; a tag
        // property whose short name equals the instance tag key overwrites it.
        var tags = new SortedDictionary<string, string>(StringComparer.Ordinal);

        // The instance URI becomes a tag only when a tag key is configured.
        var instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;
        if (!string.IsNullOrWhiteSpace(subscription.InstanceTagKey) && !string.IsNullOrEmpty(instanceUri))
            tags[subscription.InstanceTagKey] = instanceUri;

        foreach (var tagUri in tagUris)
        {
            if (row.TryGetCell(tagUri, out var cell) && cell.IsPresent && !cell.IsNull)
            {
                var v = cell.Value?.ToString();
                // Tags are keyed by short name, so two tag URIs sharing a last segment keep only
                // one value.
                if (!string.IsNullOrEmpty(v)) tags[ShortName(tagUri)] = v;
            }
        }
        foreach (var (k, v) in tags) sb.Append(',').Append(EscapeTagPart(k)).Append('=').Append(EscapeTagPart(v));

        // Fields: every concrete, present column that isn't a tag.
        var fieldCount = 0;
        foreach (var cell in row.Cells)
        {
            // Tag columns are never fields, even if listed in the field properties.
            if (!cell.IsPresent || cell.IsNull || tagUris.Contains(cell.PropertyUri)) continue;
            if (subscription.FieldProperties.Count > 0 && !subscription.FieldProperties.Contains(cell.PropertyUri)) continue;
            sb.Append(fieldCount == 0 ? ' ' : ',');
            sb.Append(EscapeTagPart(ShortName(cell.PropertyUri)))
              .Append('=')
              .Append(FormatFieldValue(cell.Value));
            fieldCount++;
        }
        // Rows with no qualifying field yield no line, which can leave the whole body empty.
        if (fieldCount == 0) return null; // a point needs at least one field

        // Timestamp: the row's own time, else the batch emit time; nanoseconds.
        var ts = row.Anchor ?? batch.EmitTime;
        // Non-UTC kinds, including Unspecified, are converted through ToUniversalTime, which
        // treats them as local time.
        sb.Append(' ').Append(ToUnixNanoseconds(ts).ToString(System.Globalization.CultureInfo.InvariantCulture));

        return sb.ToString();
    }

    /// <summary>InfluxDB field values: ints get an <c>i</c> suffix, bools are t/f, strings are quoted.</summary>
    private static string FormatFieldValue(object? value)
    {
        // Integer types get the "i" suffix; decimal and unlisted numeric types fall through
        // unsuffixed or quoted, which Influx reads as float or string.
        string repr = value switch
        {
            bool b => b ? "t" : "f",
            long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture) + "i",
            int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "i",
            short s => s.ToString(System.Globalization.CultureInfo.InvariantCulture) + "i",
            byte u8 => u8.ToString(System.Globalization.CultureInfo.InvariantCulture) + "i",
            double d => double.IsFinite(d) ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "\"\"",
            float f => float.IsFinite(f) ? f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "\"\"",
            decimal m => m.ToString(System.Globalization.CultureInfo.InvariantCulture),
            null => "\"\"",
            DateTime dt => Quote(dt.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
            _ => Quote(value.ToString() ?? string.Empty)
        };
        return repr;
    }

    /// <summary>
    /// Escapes a line-protocol tag/field key or tag value: backslash, comma, equals and space.
    /// </summary>
    private static string EscapeTagPart(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace(",", "\\,", StringComparison.Ordinal)
             .Replace("=", "\\=", StringComparison.Ordinal)
             .Replace(" ", "\\ ", StringComparison.Ordinal);

    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>The last colon-segment of a property/type URI — <c>urn:mtconnect:part:Fanuc:value</c> → <c>value</c>.</summary>
    private static string ShortName(string propertyUri)
    {
        var colon = propertyUri.LastIndexOf(':');
        // A URI with no colon or ending in a colon is used whole, e.g. "temp:" stays "temp:".
        return colon < 0 || colon == propertyUri.Length - 1 ? propertyUri : propertyUri[(colon + 1)..];
    }

    private static long ToUnixNanoseconds(DateTime utc)
    {
        var unix = utc.Kind == DateTimeKind.Utc ? utc.Ticks - DateTime.UnixEpoch.Ticks : utc.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks;
        // 1 tick is 100 ns, e.g. 1 s after the epoch is 10,000,000 ticks and 1,000,000,000 ns.
        return unix * 100L; // 100 ns per tick
    }
}
