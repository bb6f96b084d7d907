/*
 * Turns a query response into newest-first display rows for one tag. TvqDataMapper picks that
 * tag's envelope from the response and hands its tag info and samples to TvqRowMapper.
 * TvqRowMapper sorts the samples and builds each row from the raw value, a display string and the
 * quality byte, decoded into a text and a Good, Uncertain or Bad class. The response's start and
 * end pass through unchanged.
 */
using Selravo.Core.Query;
using Selravo.Historian.Shared;
using QualityCode = Selravo.Storage.Domain.Quality;


namespace Selravo.Historian.App;

public sealed record TvqDataResponse(
    DateTime Start,
    DateTime End,
    IReadOnlyList<TvqRow> Rows);

public sealed record TvqRow(
    DateTime Timestamp,
    object RawValue,
    string FormattedValue,
    byte Quality,
    string QualityDescription,
    TvqQuality QualityClass);

public static class TvqRowMapper
{
    public static IReadOnlyList<TvqRow> Map(
        Selravo.Historian.Shared.Tag tag,
        IEnumerable<Selravo.Historian.Shared.TVQ> samples)
    {
        // A null sequence yields an empty list instead of throwing.
        if (samples == null) return [];
        // Sorting by descending timestamp puts the latest sample in the first row.
        return samples
            .OrderByDescending(s => s.Timestamp)
            .Select(s => MapRow(tag, s))
            .ToList();
    }

    private static TvqRow MapRow(
        Selravo.Historian.Shared.Tag tag,
        Selravo.Historian.Shared.TVQ tvq)
    {
        return new TvqRow(
            Timestamp: tvq.Timestamp,
            RawValue: tvq.Value,
            FormattedValue: FormatValue(tag, tvq.Value),
            Quality: tvq.Quality,
            QualityDescription: GetQualityDescription(tvq.Quality),
            QualityClass: ClassifyQuality(tvq.Quality));
    }

    private static string FormatValue(
        Selravo.Historian.Shared.Tag tag,
        object? value)
    {
        if (value is null) return "null";

        var uom = tag.UOM;

        // Two-state tags map zero / non-zero to their UOM texts
        if (uom is { Count: 2 }
            && uom.ContainsKey(0)
            && uom.ContainsKey(1))
        {
            try
            {
                // Any non-zero number picks the text under key 1, so 2.5 gives uom[1] and 0 gives
                // uom[0]. A value that cannot convert to double throws and falls through to the
                // later steps.
                bool bValue = Convert.ToDouble(value) != 0;
                return bValue ? uom[1] : uom[0];
            }
            catch
            {
                // fallthrough
            }
        }

        // UOM lookup for integers
        if (uom is { Count: > 1 })
        {
            try
            {
                // Only maps with two or more entries reach this step. Convert.ToInt16 rounds
                // fractional values, so 3.6 looks up key 4. It throws on overflow or non-numeric
                // input, and both a throw and a missing key fall through.
                var intKey = Convert.ToInt16(value);

                if (uom.TryGetValue(intKey, out string? mapped))
                    return mapped;
            }
            catch
            {
                // fallthrough
            }
        }

        // Numeric formatting
        if (!string.IsNullOrEmpty(tag.Format)
            && value is IFormattable formattable)
        {
            try
            {
                // A null provider formats with the current culture. An invalid format string
                // throws FormatException, which falls through to plain ToString.
                return formattable.ToString(
                    tag.Format,
                    null);
            }
            catch
            {
                // fallthrough
            }
        }

        // This is the last resort: the value's own ToString, or "null" if that returns null.
        return value.ToString() ?? "null";
    }

    private static string GetQualityDescription(byte quality)
    {
        // The byte is decoded into a status. Only Good is refined further, by its LocalOverride
        // sub-flag.
        var q = new QualityCode(quality);

        string description = q.Status switch
        {
            QualityCode.QualityFlag.Bad => "Bad",
            QualityCode.QualityFlag.Uncertain => "Uncertain",
            QualityCode.QualityFlag.Good => q.Good == QualityCode.QualityGoodFlag.LocalOverride
                ? "Good (Local Override)"
                : "Good",
            _ => "Unknown"
        };

        return description;
    }

    private static TvqQuality ClassifyQuality(byte quality)
    {
        var q = new QualityCode(quality);

        // A status outside the three known ones is classed Bad, while its description reads
        // "Unknown".
        return q.Status switch
        {
            QualityCode.QualityFlag.Bad => TvqQuality.Bad,
            QualityCode.QualityFlag.Uncertain => TvqQuality.Uncertain,
            QualityCode.QualityFlag.Good => TvqQuality.Good,
            _ => TvqQuality.Bad
        };
    }
}
public static class TvqDataMapper
{
    public static TvqDataResponse Map(
        string tagName,
        TVQsResponse response)
    {
        var envelope = SelectEnvelope(tagName, response.Tags);

        // envelope.Value unwraps the nullable envelope. A null envelope produces zero rows.
        var rows = envelope is null
            ? Array.Empty<TvqRow>()
            : TvqRowMapper.Map(envelope.Value.TagInfo, envelope.Value.Data);

        return new TvqDataResponse(
            response.Start,
            response.End,
            rows);
    }

    private static TagDataEnvelope? SelectEnvelope(
        string tagName,
        List<TagDataEnvelope> tags)
    {
        // A null or empty list returns null, which Map turns into an empty row set.
        if (tags == null || tags.Count == 0) return null;
        for (int i = 0; i < tags.Count; i++)
        {
            if (string.Equals(
                tags[i].TagInfo.Name,
                tagName,
                StringComparison.Ordinal))
            {
                return tags[i];
            }
        }

        // If no name matches exactly (ordinal and case-sensitive), the first envelope is returned
        // instead of null.
        return tags[0];
    }
}
