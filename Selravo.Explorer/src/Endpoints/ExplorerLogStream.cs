namespace Selravo.Explorer.Endpoints;

/// <summary>
/// Route constants for the Pulse log streaming endpoints.
/// </summary>
public static class ExplorerLogStream
{
    /// <summary>
    /// SignalR hub route for receiving log notifications in real time.
    /// </summary>
    public const string HubRoute = "/app/logs/stream";

    /// <summary>
    /// HTTP history route for retrieving previously recorded log messages.
    /// </summary>
    public const string HistoryRoute = "/app/logs";
}
