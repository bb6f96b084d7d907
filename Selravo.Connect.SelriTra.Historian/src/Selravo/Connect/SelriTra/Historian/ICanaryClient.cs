namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// Operations against the historian: version, node and tag browsing,
/// raw data reads and live subscriptions.
/// </summary>
internal interface ICanaryClient : IAsyncDisposable
{
    /// <summary>
    /// Every operation takes a cancellation token; implementations may fail with the stored reason
    /// instead of contacting the server.
    /// </summary>
    Task<string> GetVersionAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> BrowseNodesAsync(string nodePath, CancellationToken cancellationToken);

    Task<IReadOnlyList<CanaryTag>> BrowseTagsAsync(string nodePath, bool includeSubNodes, CancellationToken cancellationToken);

    Task<IReadOnlyList<CanaryTvq>> GetRawDataAsync(string tag, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken);

    /// <summary>
    /// Live values arrive through onTvq; onReconnected signals a reconnect rather than carrying
    /// data.
    /// </summary>
    Task SubscribeLiveAsync(string tag, Action<CanaryTvq> onTvq, Action onReconnected, CancellationToken cancellationToken);
}
