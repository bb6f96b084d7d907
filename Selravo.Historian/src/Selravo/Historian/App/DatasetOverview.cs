using System.Collections.Generic;

namespace Selravo.Historian.App;

/// <summary>
/// Overview of a single dataset: its stats, the size and age purge
/// headroom, a summary of its configuration and the system tags
/// (<see cref="DatasetSystemTag"/>) observed for it.
/// </summary>
public sealed record DatasetOverview(
    string Name,
    DatasetStats Stats,
    PurgeHeadroom SizeHeadroom,
    PurgeHeadroom AgeHeadroom,
    DatasetConfigSummary Config,
    IReadOnlyList<DatasetSystemTag> SystemTags);
