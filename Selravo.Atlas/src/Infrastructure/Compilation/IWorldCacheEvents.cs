namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Cache change feed for the world-built / world-invalidated SignalR pushes
/// (model-foundation-plan §4.6).
/// </summary>
public interface IWorldCacheEvents
{
    /// <summary>Publish a world-stored notification.</summary>
    void OnStored(CachedWorld cached);

    /// <summary>Publish a world-invalidated notification.</summary>
    void OnInvalidated(string branch, string domain);

    /// <summary>
    /// Raised for each OnStored call; handlers run on the publisher's thread.
    /// </summary>
    event Action<WorldStored>? WorldStored;

    /// <summary>
    /// Raised for each OnInvalidated call, carrying the branch and domain.
    /// </summary>
    event Action<WorldInvalidated>? WorldInvalidated;
}
