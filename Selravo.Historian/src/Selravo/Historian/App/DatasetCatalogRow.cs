namespace Selravo.Historian.App;

/// <summary>
/// Catalog row for one dataset: its purge and late-data settings plus
/// optional stats.
///
/// Size, TagCount and Age are nullable because not every dataset
/// carries them.
/// </summary>
public sealed record DatasetCatalogRow(
    string Name,
    ushort PurgeAge,
    ushort PurgeSize,
    uint LateDataTolerance,
    ushort LateDataAge,
    double? Size,
    int? TagCount,
    double? Age);
