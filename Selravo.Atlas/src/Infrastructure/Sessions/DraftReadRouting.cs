namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Ambient switch that suspends the draft read-dispatch for the current async
/// flow. Used by the read-only dry-run queries so instance iterators read the
/// committed working tree rather than the draft tree.
/// </summary>
public static class DraftReadRouting
{
    /// <summary>
    /// AsyncLocal keeps the flag per async flow, so suspending in one request never affects
    /// concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<bool> Suspended = new();

    /// <summary>Whether draft read-dispatch is currently suspended for this flow.</summary>
    public static bool IsSuspended => Suspended.Value;

    /// <summary>Suspends draft read-dispatch until the returned scope is disposed.</summary>
    public static IDisposable Suspend()
    {
        // Restoring the prior value rather than false lets nested Suspend scopes unwind correctly.
        var previous = Suspended.Value;
        Suspended.Value = true;
        return new SuspendScope(previous);
    }

    private sealed class SuspendScope : IDisposable
    {
        private readonly bool _previous;
        private bool _disposed;

        public SuspendScope(bool previous) => _previous = previous;

        public void Dispose()
        {
            // A repeat Dispose must not restore the flag again after an outer scope has changed
            // it.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Suspended.Value = _previous;
        }
    }
}
