namespace Selravo.Pulse.Services.Portal;

/// <summary>
/// Read-only Portal sync status.
/// </summary>
public interface IPortalSyncStatus
{
	/// <summary>
	/// When the last sync with the Portal took place, or null if none has yet.
	/// </summary>
	DateTime? LastSyncAt { get; }
}
