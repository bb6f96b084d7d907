using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Historian.Shared;
using Selravo.Portal.Shared;

namespace Selravo.Historian.App;

/// <summary>Stats block for a dataset overview card.</summary>
public sealed record DatasetStats(double? Size, double? Age, int? TagCount);

/// <summary>
/// Headroom bar state for one purge threshold. <see cref="Disabled"/> is set when the
/// threshold is zero, i.e. switched off.
/// </summary>
public sealed record PurgeHeadroom(double Value, double Max, bool Disabled);

/// <summary>Dataset config block for a dataset overview card.</summary>
public sealed record DatasetConfigSummary(
    ushort PurgeAge,
    ushort PurgeSize,
    uint LateDataTolerance,
    ushort LateDataAge);

/// <summary>
/// Pure mapping from host domain objects to the shared dataset-overview DTO -- no I/O, no
/// collaborators. Every source value is read straight from the given <c>Dataset</c>;
/// nothing is cached or estimated here.
/// </summary>
public static class DatasetOverviewMapper
{
    /// <summary>
    /// Builds the per-dataset overview DTO. <paramref name="tags"/> (the system tags are read
    /// from its <c>"System"</c> entry) and <paramref name="samples"/> (recent samples, keyed by
    /// tag name) are both optional and default to "no system tags" when absent.
    /// </summary>
    public static DatasetOverview Map(
        Dataset dataset,
        IReadOnlyDictionary<string, System.Collections.Generic.List<Tag>>? tags = null,
        IReadOnlyDictionary<string, IReadOnlyList<TVQ>>? samples = null)
    {
        // Both headroom bars fall back to 0 when the dataset reports no size or age, so a missing
        // figure draws an empty bar rather than failing. A zero purge limit marks its bar disabled
        // instead of dividing against a zero maximum.
        return new DatasetOverview(
            dataset.Name,
            new DatasetStats(dataset.Size, dataset.Age, dataset.Count),
            // Size purge
            new PurgeHeadroom(dataset.Size.GetValueOrDefault(), dataset.PurgeSize, dataset.PurgeSize == 0),
            // Age purge
            new PurgeHeadroom(dataset.Age.GetValueOrDefault(), dataset.PurgeAge, dataset.PurgeAge == 0),
            new DatasetConfigSummary(
                dataset.PurgeAge,
                dataset.PurgeSize,
                dataset.LateDataTolerance,
                dataset.LateDataAge),
            MapSystemTags(tags, samples));
    }

    private static IReadOnlyList<DatasetSystemTag> MapSystemTags(
        IReadOnlyDictionary<string, System.Collections.Generic.List<Tag>>? tags,
        IReadOnlyDictionary<string, IReadOnlyList<TVQ>>? samples)
    {
        // A missing dictionary, a missing "System" entry or a null list all yield an empty list,
        // so the card always gets a collection, never null.
        if (tags is null || !tags.TryGetValue("System", out var systemTags) || systemTags is null)
            return System.Array.Empty<DatasetSystemTag>();

        return systemTags.Select(tag => (DatasetSystemTag)MapSystemTag(tag, samples)).ToList();
    }

    private static DatasetSystemTag MapSystemTag(
        Tag tag,
        IReadOnlyDictionary<string, IReadOnlyList<TVQ>>? samples)
    {
        // A tag without an entry in samples keeps a null series. It is then shown with no value,
        // Bad quality and an empty sample list.
        var series = samples is not null && samples.TryGetValue(tag.Name, out var s) ? s : null;
        // The last element is taken as the latest, which assumes each series is ordered oldest to
        // newest.
        var latest = series is { Count: > 0 } ? series[^1] : (TVQ?)null;

        // A blank or whitespace description becomes null so the card can tell "no description"
        // apart from an empty string.
        return new DatasetSystemTag(
            tag.Name,
            string.IsNullOrWhiteSpace(tag.Description) ? null : tag.Description,
            SingleUnit(tag.UOM),
            latest is { } s1 ? ToDouble(s1.Value) : null,
            latest is { } s2 ? ClassifyQuality(s2.Quality) : SystemTagQuality.Bad,
            series is null ? new List<DatasetSample>() :
            series.Select(s => new DatasetSample(s.Timestamp, ToDouble(s.Value))).ToList());
    }

    /// <summary>
    /// Maps the quality status (per <see cref="Selravo.Storage.Domain.Quality"/>) to the
    /// simple colour-light classification this UI card needs -- anything that is not Good or
    /// Uncertain renders as Bad.
    /// </summary>
    private static SystemTagQuality ClassifyQuality(byte quality) => new Selravo.Storage.Domain.Quality(quality).Status switch
    {
        Selravo.Storage.Domain.Quality.QualityFlag.Uncertain => SystemTagQuality.Uncertain,
        Selravo.Storage.Domain.Quality.QualityFlag.Good => SystemTagQuality.Good,
        _ => SystemTagQuality.Bad
    };

    /// <summary>
    /// A unit is shown only when exactly one is defined. Zero units or several (for example two
    /// entries keyed 0 and 1) give null, since no single label applies.
    /// </summary>
    private static string? SingleUnit(IReadOnlyDictionary<short, string>? uom)
        => uom is { Count: 1 } ? uom.Values.First() : null;

    /// <summary>
    /// Values that cannot be converted to a number, such as strings or structured payloads, become
    /// null instead of throwing. One odd sample therefore never breaks the whole card.
    /// </summary>
    private static double? ToDouble(object? value)
    {
        if (value is null)
            return null;
        try { return System.Convert.ToDouble(value); }
        catch { return null; }
    }
}
