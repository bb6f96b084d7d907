namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Client for one PI Web API server; callers dispose it asynchronously, so any open connections are
/// released without blocking.
/// </summary>
public interface IPiWebApiClient : IAsyncDisposable
{
    /// <summary>
    /// Reads details of the connected server.
    /// </summary>
    Task<PiWebApiServerInfo> GetServerInfoAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns points whose names match nameFilter; the filter syntax is left to the
    /// implementation.
    /// </summary>
    Task<IReadOnlyList<PiTag>> BrowsePointsAsync(string nameFilter, CancellationToken cancellationToken);

    /// Reads the recorded window of a single PI point identified by <paramref name="path"/>.
    Task<IReadOnlyList<PiTvq>> GetRecordedAsync(string path, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken);

    /// Registers a stream-updates subscription on a single point and returns its
    /// <c>WebId</c>.
    Task<PiWebId> RegisterStreamUpdatesAsync(string path, CancellationToken cancellationToken);

    /// Performs one stream-updates poll pass against <paramref name="marker"/> and returns the
    /// resulting page.
    Task<PiStreamUpdatesPage> PollStreamUpdatesAsync(string marker, CancellationToken cancellationToken);
}
