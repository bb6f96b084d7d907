namespace Selravo.Connect.InfoHub.Client;

/// <summary>
/// Describes the dataset scope (Event vs Calendar) for InfoHub measure
/// data requests.
/// </summary>
public abstract record InfoHubMeasureDataScope
{
    /// <summary>
    /// A private constructor means only the nested records can derive, so every scope is exactly
    /// Event or Calendar and switches over it stay exhaustive.
    /// </summary>
    private InfoHubMeasureDataScope() { }

    /// <summary>Event dataset scope, carrying the upstream InfoHub
    /// event id.</summary>
    public sealed record Event(int EventId) : InfoHubMeasureDataScope;

    /// <summary>Calendar dataset scope, carrying the upstream InfoHub
    /// calendar id from <c>GET /api/v2/calendars</c>.</summary>
    public sealed record Calendar(int CalendarId) : InfoHubMeasureDataScope;
}
