namespace Selravo.Starter.Endpoints;

/// <summary>
/// Web route constants for Starter's dynamic log stream.
/// </summary>
public static class StarterLogStream
{
    /// <summary>
    /// Live log push goes over the hub; history comes from a separate route.
    /// </summary>
    public const string HubRoute = "/app/logs/stream";
    public const string HistoryRoute = "/app/logs";
}
