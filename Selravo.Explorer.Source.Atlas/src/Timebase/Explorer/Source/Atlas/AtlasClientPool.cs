using System.Collections.Concurrent;

using Selravo.Atlas.Client;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Owns the lifetime of <see cref="AtlasClient"/> instances keyed by (branch, domain), enforcing
/// the SDK's one-client-per-(branch, domain) contract. Each client is created once on first use
/// and disposed with the pool. Callers always go through this pool rather than the factory directly.
/// </summary>
public sealed class AtlasClientPool : IAsyncDisposable, IDisposable
{
	private readonly AtlasClientFactory _factory;
	/// <summary>
	/// Lazy makes sure that when two threads race in GetOrAdd, only the winning entry's factory
	/// call runs, so one client exists per key.
	/// </summary>
	private readonly ConcurrentDictionary<(string Branch, string Domain), Lazy<AtlasClient>> _clients = new();
	private volatile bool _disposed;

	public AtlasClientPool(AtlasClientFactory factory)
	{
		_factory = factory;
	}

	/// <summary>Returns the shared <see cref="AtlasClient"/> for <paramref name="branch"/>/<paramref name="domain"/>, creating it on first use.</summary>
	public AtlasClient GetOrCreate(string branch, string domain)
	{
		// A call that passes this check while disposal is running can still add a client after the
		// values are enumerated, and that client is then cleared without being disposed.
		ObjectDisposedException.ThrowIf(_disposed, this);
		return _clients.GetOrAdd((branch, domain),
			key => new Lazy<AtlasClient>(() => _factory(key.Branch, key.Domain))).Value;
	}

	public async ValueTask DisposeAsync()
	{
		if (_disposed)
		{
			return;
		}

		// Set before awaiting so a second DisposeAsync returns early instead of disposing the same
		// clients twice.
		_disposed = true;
		foreach (var lazy in _clients.Values)
		{
			// Values never created are skipped so disposal does not build clients only to tear
			// them down.
			if (lazy.IsValueCreated)
			{
				await lazy.Value.DisposeAsync().ConfigureAwait(false);
			}
		}

		_clients.Clear();
	}

	/// <summary>
	/// Blocks on the async path; calling it from a context that needs the awaited continuation can
	/// deadlock.
	/// </summary>
	void IDisposable.Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
