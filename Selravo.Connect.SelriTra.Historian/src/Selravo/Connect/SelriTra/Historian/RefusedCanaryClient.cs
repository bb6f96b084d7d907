namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// An <see cref="ICanaryClient"/> whose every operation throws
/// <see cref="InvalidOperationException"/>, carrying the reason the
/// connection could not be established.
/// </summary>
internal sealed class RefusedCanaryClient : ICanaryClient
{
    /// <summary>
    /// Reason is stored as given; it is not checked for null or empty before being used as the
    /// exception message.
    /// </summary>
    public RefusedCanaryClient(string reason) => Reason = reason;

    /// <summary>The reason the connection could not be established.</summary>
    public string Reason { get; }

    /// <summary>
    /// A fresh exception per call, so each faulted task carries its own instance and stack rather
    /// than sharing one.
    /// </summary>
    private InvalidOperationException Refusal() => new(Reason);

    /// <summary>
    /// Failures come back as faulted tasks, not synchronous throws, so callers see the reason only
    /// when they await.
    /// </summary>
    public Task<string> GetVersionAsync(CancellationToken cancellationToken)
        => Task.FromException<string>(Refusal());

    public Task<IReadOnlyList<string>> BrowseNodesAsync(string nodePath, CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<string>>(Refusal());

    public Task<IReadOnlyList<CanaryTag>> BrowseTagsAsync(string nodePath, bool includeSubNodes, CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<CanaryTag>>(Refusal());

    public Task<IReadOnlyList<CanaryTvq>> GetRawDataAsync(string tag, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<CanaryTvq>>(Refusal());

    /// <summary>
    /// Neither callback is ever invoked; the returned task faults before any subscription exists.
    /// </summary>
    public Task SubscribeLiveAsync(string tag, Action<CanaryTvq> onTvq, Action onReconnected, CancellationToken cancellationToken)
        => Task.FromException(Refusal());

    /// <summary>
    /// Nothing was opened, so disposal has nothing to release and always completes at once.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
