namespace Selravo.Bridge.IETF.Http;

/// <summary>Egress-plugin-internal — only the plugin's own wiring ever depends on it or calls it.</summary>
internal interface IHttpEgressSender : IAsyncDisposable
{
    /// <summary>
    /// Sends the requests for one call on the given connection; an empty list is never passed by
    /// the writer.
    /// </summary>
    Task SendAsync(HttpEgressConnection connection, IReadOnlyList<HttpEgressRequest> requests, CancellationToken ct);
}
