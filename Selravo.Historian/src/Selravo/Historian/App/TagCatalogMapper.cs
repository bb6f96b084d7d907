using Selravo.Historian.Shared;
using Selravo.Storage.Domain;

namespace Selravo.Historian.App;

/// <summary>
/// Flattens the engine's tag dictionary ("User"/"System" → tags) into the flat rows the API
/// contracts expose: the user bucket first (<see cref="TagCatalogTagType.Instance"/>),
/// then the system bucket (<see cref="TagCatalogTagType.System"/>), inventory order preserved
/// within each bucket. The last value's raw quality byte and timestamp are carried, and the
/// quality is also classified as <see cref="TagQuality.Good"/>/<see cref="TagQuality.Uncertain"/>/
/// <see cref="TagQuality.Bad"/>. Every row is reported as active.
/// </summary>
public static class TagCatalogMapper
{
    private const string UserBucket = "User";
    private const string SystemBucket = "System";

    public static IReadOnlyList<TagCatalogRow> Map(
        IReadOnlyDictionary<string, List<Tag>>? tags)
    {
        // A null inventory yields an empty list rather than an error, so callers always get a
        // serializable array.
        if (tags is null)
            return Array.Empty<TagCatalogRow>();

        var rows = new List<TagCatalogRow>();
        // User rows come before System rows, whatever order the source dictionary enumerates its
        // buckets in.
        AppendBucket(rows, tags, UserBucket, TagCatalogTagType.Instance);
        AppendBucket(rows, tags, SystemBucket, TagCatalogTagType.System);
        return rows;
    }

    static void AppendBucket(
        List<TagCatalogRow> rows,
        IReadOnlyDictionary<string, List<Tag>> tags,
        string bucket,
        TagCatalogTagType type)
    {
        // The bucket lookup uses the dictionary's own comparer, so with a case-sensitive
        // dictionary a bucket named "user" is skipped entirely. Any bucket other than these two is
        // never emitted.
        if (!tags.TryGetValue(bucket, out List<Tag>? bucketTags) || bucketTags is null)
            return;

        foreach (Tag tag in bucketTags)
            rows.Add(MapTag(tag, type));
    }

    static TagCatalogRow MapTag(Tag tag, TagCatalogTagType type)
    {
        TagLastValue? last = tag.Last;

        return new TagCatalogRow(
            Name: tag.Name,
            Description: tag.Description,
            LastValue: last?.Value,
            LastValueString: last?.ValueString,
            LastQuality: last?.Quality,
            Quality: last is null ? null : ClassifyQuality(last.Value.Quality),
            LastTimestamp: last?.Timestamp,
            UOM: tag.UOM,
            Fields: tag.Fields,
            Format: tag.Format,
            DataType: tag.DataType,
            Type: type,
            State: TagState.Active);
    }

    // Good and Uncertain keep their class; every other status counts as Bad.
    static TagQuality ClassifyQuality(byte quality) => new Quality(quality).Status switch
    {
        Quality.QualityFlag.Good => TagQuality.Good,
        Quality.QualityFlag.Uncertain => TagQuality.Uncertain,
        _ => TagQuality.Bad,
    };
}
