using System.Globalization;
using System.Text.Json;

namespace Selravo.Atlas.Infrastructure.Commissioning;

/// <summary>
/// Resolves a content-hash collision on the commissioning marker path by merging the two
/// contended marker documents into one.
/// </summary>
public static class CommissioningMarkerMerge
{
    /// <summary>
    /// Merges two contended commissioning-marker shapes into one canonical domain shape.
    /// </summary>
    /// <remarks>
    /// Policy: the two examples-imported name sets union (distinct, ordinally ordered); the
    /// completion flag is set when either side is completed; the (<c>at</c>, <c>atlasVersion</c>)
    /// pair is taken from theirs when their <c>at</c> instant is strictly later than ours, or when
    /// only theirs parses, and from ours otherwise.
    /// </remarks>
    public static string Merge(string oursJson, string theirsJson)
    {
        CommissioningState ours = Parse(oursJson), theirs = Parse(theirsJson);
        // Example: ours [b,a], theirs [a,c] gives [a,b,c].
        var imported = (ours.ImportedExamples ?? Array.Empty<string>()).Concat(theirs.ImportedExamples ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();

        // `at` is an ISO-8601 instant, so it is compared as an instant rather than as text:
        // offsets and fractional-second digit counts would otherwise misorder it. A side whose
        // `at` is missing or unparseable never wins over one whose `at` parses.
        DateTimeOffset? oursInstant = TryParseAt(ours.At), theirsInstant = TryParseAt(theirs.At);
        // Ties keep ours, so the outcome is deterministic when both instants are equal.
        bool theirsIsLater = theirsInstant.HasValue
                             && (!oursInstant.HasValue || theirsInstant.Value > oursInstant.Value);
        CommissioningState winner = theirsIsLater ? theirs : ours;
        // At and AtlasVersion both come from the same side, so they are never split across sides.
        var merged = new CommissioningState(
            ours.Completed || theirs.Completed,
            imported,
            winner.At,
            winner.AtlasVersion);
        return JsonSerializer.Serialize(merged, CommissioningService.MarkerJson);
    }

    /// <summary>
    /// A literal JSON null deserializes to null and is rejected here; malformed JSON throws from
    /// the deserializer.
    /// </summary>
    private static CommissioningState Parse(string json)
        => JsonSerializer.Deserialize<CommissioningState>(json, CommissioningService.MarkerJson)
            ?? throw new JsonException("The commissioning marker is empty.");

    /// <summary>
    /// Parses the marker's <c>at</c> ISO-8601 instant with the invariant culture.
    /// Null/empty/unparseable input returns null rather than throwing.
    /// </summary>
    private static DateTimeOffset? TryParseAt(string at)
    {
        if (!DateTimeOffset.TryParse(
            at,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTimeOffset instant))
        {
            return null;
        }

        return instant;
    }
}
