/*
 * Defines the asynchronous, cancellable read contract of an InfoHub client and the enums its calls
 * use. Calls chain through integer ids: top-level folders first, then child folders by parent id,
 * metrics and event schemes by folder id, and measures by metric or event scheme id. Values are
 * then read by measure, tag or event scheme id over a start–end range. Every call returns a
 * read-only list, and the client is disposed asynchronously.
 */
namespace Selravo.Connect.InfoHub.Client;

/// <summary>
/// Because the contract extends IAsyncDisposable, callers release a client with await using or an
/// awaited DisposeAsync rather than a synchronous Dispose.
/// </summary>
public interface IInfoHubClient : IAsyncDisposable
{
    Task<IReadOnlyList<InfoHubFolder>> GetTopLevelFoldersAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubFolder>> GetChildFoldersAsync(int parentId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubMetric>> GetMetricsAsync(int folderId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubEventScheme>> GetEventSchemesAsync(int folderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both filter collections default to null, so a caller passing only metricId and a token must
    /// name the token argument.
    /// </summary>
    Task<IReadOnlyList<InfoHubMeasure>> GetMetricMeasuresAsync(
        int metricId,
        IReadOnlyCollection<InfoHubIntervalType>? intervalTypes = null,
        IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubMeasure>> GetEventSchemeMeasuresAsync(
        int eventSchemeId,
        IReadOnlyCollection<InfoHubIntervalType>? intervalTypes = null,
        IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubTagValue>> GetTagDataAsync(
        int tagId,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Start and end are DateTimeOffset values, so each bound carries its own UTC offset; the
    /// options argument may be left null.
    /// </summary>
    Task<IReadOnlyList<InfoHubMeasureValue>> GetMeasureDataAsync(
        int measureId,
        InfoHubMeasureDataScope scope,
        DateTimeOffset start,
        DateTimeOffset end,
        InfoHubDataOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubEventOccurrence>> GetEventOccurrencesAsync(
        int eventSchemeId,
        DateTimeOffset start,
        DateTimeOffset end,
        InfoHubDataOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// These parameterless calls take only a cancellation token and return whole catalogues not
    /// tied to any folder id.
    /// </summary>
    Task<IReadOnlyList<InfoHubEnumerationGroup>> GetEnumerationGroupsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubEnumeration>> GetEnumerationsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubTimeScheme>> GetTimeSchemesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubChart>> GetChartsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubDashboard>> GetDashboardsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubInformationFolder>> GetInformationFoldersAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubTemplateFolder>> GetTemplateFoldersAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubTemplateMetric>> GetTemplateMetricsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubTemplateMeasure>> GetTemplateMeasuresAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InfoHubTemplateEventScheme>> GetTemplateEventSchemesAsync(CancellationToken cancellationToken = default);
}

public enum InfoHubEntityKind
{
    Folder,
    Metric,
    Event,
    Tag,
    Measure
}

public enum InfoHubIntervalType
{
    /// <summary>
    /// Members number from Timestamp = 0 to Yearly = 8, so default(InfoHubIntervalType) is
    /// Timestamp.
    /// </summary>
    Timestamp,
    Minutely,
    Hourly,
    Shiftly,
    Daily,
    Weekly,
    Monthly,
    Quarterly,
    Yearly
}

public enum InfoHubRetrievalType
{
    /// <summary>
    /// Numbering starts at 1, so Retrieved is 2 and Replicated 5, and
    /// default(InfoHubRetrievalType), which is 0, matches no named member.
    /// </summary>
    Manual = 1,
    Retrieved,
    Aggregated,
    Calculated,
    Replicated
}

public enum InfoHubSearchObjectType
{
    Folder,
    TemplateFolder,
    Metric,
    TemplateMetric,
    Event,
    TemplateEvent,
    Measure,
    TemplateMeasure,
    InformationFolder,
    Chart,
    Form,
    Dashboard,
    DashboardLoop
}
