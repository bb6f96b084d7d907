namespace Selravo.Historian.Infrastructure.Licensing;

/// <summary>
/// The instrument names the historian reports under.
/// </summary>
/// <remarks>
/// Reserving them is what keeps the inventory page and the limit panel agreeing about which instrument is the deadline: both sides read what the code
/// declared rather than guessing at a string, so renaming one of these cannot silently orphan a gauge or a configured limit.
/// The planetary gauges (<c>Datasets</c>, <c>Tags</c>, <c>StoreSize</c>) and the windowed totals (<see cref="Reads"/>, <see cref="Writes"/>) are all
/// registered against; the per-dataset names are declared so what the meter already emits is nameable, and are what the dataset-detail page reads back.
/// </remarks>
public static class HistorianUsageMetrics
{
    /// <summary>
    /// Only the names listed in All are checked against the license server's inventory. The
    /// per-second totals, LateWrites and the per-dataset names are not in it.
    /// </summary>
    public const string Datasets = "Datasets";
    public const string Tags = "Tags";
    public const string Collectors = "Collectors";
    /// <summary>
    /// These two strings reappear, with a colon, as ReadsPrefix and WritesPrefix. Changing one
    /// without the other splits the bare name from its per-dataset names.
    /// </summary>
    public const string Reads = "Reads per second";
    public const string Writes = "Writes per second";
    /// <summary>
    /// A per-dataset name is its prefix followed by the dataset name unchanged, so
    /// WritesIn("Line1") gives "Writes per second:Line1". Dataset names are not escaped.
    /// </summary>
    public const string TagsPrefix = "Tags:";
    public const string ReadsPrefix = "Reads per second:";
    public const string WritesPrefix = "Writes per second:";
    public const string DatasetSizePrefix = "DatasetSize:";
    public const string DatasetAgePrefix = "DatasetAge:";
    public const string LateWrites = "LateWrites";
    public const string DroppedWritesPrefix = "DroppedWrites:";

    /// <summary>
    /// Both reconcile two totals as one number over an honest window - the older dataset's age for the first, the dataset's own span for the second - and so
    /// are the unsafe kind for the within-time-window legs of
    /// <see cref="Selravo.Core.Metrics.Instrumentation.LimitAttribute.BreachRetention"/>.
    /// No limit is configured against either yet; that arrives with the countable-kind work.
    /// </summary>
    public const string StoreSize = "StoreSize";

    public const string StoreAge = "StoreAge";
    public const string DriveSpaceAvailable = "DriveSpaceAvailable";
    public const string DriveSpaceTotal = "DriveSpaceTotal";

    /// <summary>
    /// Why a write was rejected outright - reported as a plain, unlabeled gauge rather than the windowed-total instrument, because a count of already
    /// rejected writes is not deferred work awaiting a deadline (see [Selravo.Core.Metrics.Instrumentation.LimitAttribute.Report]).
    /// </summary>
    /// <remarks>
    /// One gauge per reason rather than one carrying a <c>reason</c> label, because the panel a limit is configured against identifies an instrument by
    /// exact name alone ([Selravo.Core.Licensing.FuncitionalLimitConfig.MatchedBy]) - an unlabeled reading has no answer for "reading this per reason"
    /// yet, and a labeled one would be invisible to every named limit until it does. Exposing each already-known reason as its own name keeps every
    /// reason individually configurable from day one without needing that resolver work to exist first.
    /// </remarks>
    public const string DropReasonClockSkew = "ClockSkew";

    /// <summary>
    /// A new reason must also be added to DropReasons, or code enumerating that list will not
    /// report it.
    /// </summary>
    public const string DropReasonPastPurgePoint = "PastPurgePoint";
    public const string DropReasonPastLateDataAge = "PastLateDataAge";

    /// <summary>
    /// Every reason a write is dropped for, one gauge each.
    /// </summary>
    public static readonly IReadOnlyList<string> DropReasons =
    [
        DropReasonClockSkew,
        DropReasonPastPurgePoint,
        DropReasonPastLateDataAge,
    ];

    /// <summary>
    /// Every planetary instrument the historian names - what the license server's instrument inventory is checked against, so the two sides
    /// cannot drift apart.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Datasets,
        Tags,
        StoreSize,
        StoreAge,
        DriveSpaceAvailable,
        DriveSpaceTotal,
    ];

    /// <summary>
    /// Plain concatenation. A null argument gives the bare prefix, and two datasets whose names
    /// differ only by case get distinct instruments.
    /// </summary>
    public static string TagsIn(string dataset) => TagsPrefix + dataset;

    public static string ReadsIn(string dataset) => ReadsPrefix + dataset;

    public static string WritesIn(string dataset) => WritesPrefix + dataset;

    public static string SizeOf(string dataset) => DatasetSizePrefix + dataset;

    public static string AgeOf(string dataset) => DatasetAgePrefix + dataset;

    /// <summary>
    /// Accepts any string, not only a member of DropReasons.
    /// </summary>
    public static string DroppedWritesBecause(string reason) => DroppedWritesPrefix + reason;
}
