namespace Selravo.Core.Domain.Abstractions;

/// <summary>
/// Defines a contract for tracking added, modified and deleted entities.
/// </summary>
public interface IChangeTracker<T>
{
    void TrackAdded(T entity);
    void TrackModified(T entity);
    void TrackDeleted(T entity);

    /// <summary>
    /// Each entry pairs an entity with the change state recorded for it.
    /// </summary>
    IReadOnlyList<TrackedChange<T>> GetChanges();
    void Clear();
}
