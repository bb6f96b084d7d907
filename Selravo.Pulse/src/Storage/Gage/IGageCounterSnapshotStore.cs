using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

/// <summary>
/// Daily counter snapshot store for Gage governance. Used once for the per-client
/// counters and once for the per-user counters.
/// </summary>
public interface IGageCounterSnapshotStore
{
	/// <summary>
	/// Persists a snapshot.
	/// </summary>
	/// <param name="snapshot">The snapshot to persist.</param>
	/// <returns>A task representing the async operation.</returns>
	Task SaveAsync(GageCounterSnapshot snapshot);

	/// <summary>
	/// Loads the most recent snapshot, or null when none has been persisted.
	/// </summary>
	/// <returns>A task producing the snapshot, or null if none persisted.</returns>
	Task<GageCounterSnapshot?> LoadAsync();
}
