namespace Selravo.Explorer.Services;

/// <summary>
/// Usage-metric names published by Explorer. Per-source names are built from
/// a prefix and the source id; All lists the fixed names.
/// </summary>
public static class ExplorerUsageMetrics
{
    public const string SourceCount = "SourceCount";
    public const string EnabledSourceCount = "EnabledSourceCount";
    public const string TrendCount = "TrendCount";
    public const string TagsInTrendsPrefix = "TagsInTrends:";
    public const string LiveSubscriptionsPrefix = "LiveSubscriptions:";
    public const string LastReadPrefix = "LastRead:";

    /// <summary>
    /// For example, source id "s1" gives "TagsInTrends:s1"; the id is appended as is, with no
    /// escaping.
    /// </summary>
    public static string TagsInTrendsOf(string sourceId) =>
        TagsInTrendsPrefix + sourceId;

    public static string LiveSubscriptionsOf(string sourceId) =>
        LiveSubscriptionsPrefix + sourceId;

    public static string LastReadOf(string sourceId) =>
        LastReadPrefix + sourceId;

    /// <summary>
    /// Holds only the fixed names; per-source names are built on demand and are never listed here.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        SourceCount,
        EnabledSourceCount,
        TrendCount,
    ];
}
